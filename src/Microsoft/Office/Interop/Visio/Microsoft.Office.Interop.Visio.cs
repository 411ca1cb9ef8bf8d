namespace Microsoft.Office.Interop.Visio
{
    /// <summary>
    /// Provides typed values for the Type property of Document.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("000D0C40-0000-0000-C000-000000000046")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("00021a98-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Visio.VisDocumentTypes")]
    public enum VisDocumentTypes
    {
        /// <summary>
        /// Invalid type.
        /// </summary>
        visDocTypeInval = 0,

        /// <summary>
        /// Drawing type.
        /// </summary>
        visTypeDrawing = 1,

        /// <summary>
        /// Stencil type.
        /// </summary>
        visTypeStencil = 2,

        /// <summary>
        /// Template type.
        /// </summary>
        visTypeTemplate = 3
    }

    /// <summary>
    /// Provides typed values for the AddOptions argument of ContainerProperties.AddMember.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("00021a98-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Visio.VisMemberAddOptions")]
    public enum VisMemberAddOptions
    {
        /// <summary>
        /// Add default.
        /// </summary>
        visMemberAddUseResizeSetting = 0,

        /// <summary>
        /// Add and expand container.
        /// </summary>
        visMemberAddExpandContainer = 1,

        /// <summary>
        /// Add and do not expand.
        /// </summary>
        visMemberAddDoNotExpand = 2
    }

    /// <summary>
    /// Provides typed values for the IterationMode argument of Page.CreateSelection.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("000D0C2F-0000-0000-C000-000000000046")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("00021a98-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Visio.VisSelectMode")]
    public enum VisSelectMode
    {
        /// <summary>
        /// Skip super shape.
        /// </summary>
        visSelModeSkipSuper = 256,

        /// <summary>
        /// Only super shape.
        /// </summary>
        visSelModeOnlySuper = 512,

        /// <summary>
        /// Skip sub shapes.
        /// </summary>
        visSelModeSkipSub = 1024,

        /// <summary>
        /// Only sub shapes.
        /// </summary>
        visSelModeOnlySub = 2048
    }

    /// <summary>
    /// Provides typed values for the SelType argument of Page.CreateSelection.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("000D0C41-0000-0000-C000-000000000046")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("00021a98-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Visio.VisSelectionTypes")]
    public enum VisSelectionTypes
    {
        /// <summary>
        /// No shapes selected.
        /// </summary>
        visSelTypeEmpty = 0,

        /// <summary>
        /// All shapes included.
        /// </summary>
        visSelTypeAll = 1,

        /// <summary>
        /// Single shape.
        /// </summary>
        visSelTypeSingle = 2,

        /// <summary>
        /// A layer in a shape.
        /// </summary>
        visSelTypeByLayer = 3,

        /// <summary>
        /// Shape type.
        /// </summary>
        visSelTypeByType = 4,

        /// <summary>
        /// A master shape.
        /// </summary>
        visSelTypeByMaster = 5,

        /// <summary>
        /// A data graphic.
        /// </summary>
        visSelTypeByDataGraphic = 6,

        /// <summary>
        /// Shape roles.
        /// </summary>
        visSelTypeByRole = 7
    }
}
