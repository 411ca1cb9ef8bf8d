// Stand-in for the Visio host program's enums and Application event delegates
// (Microsoft.Office.Interop.Visio). The four enums in src/Microsoft/Office/Interop/Visio are not repeated here.
namespace Microsoft.Office.Interop.Visio
{
    public enum VisWinTypes
    {
        visDrawing = 1,
        visAnchorBarAddon = 10
    }

    public enum VisWindowStates
    {
        visWSDockedRight = 4,
        visWSAnchorMerged = 1024,
        visWSVisible = 0x8000000
    }

    public enum VisSectionIndices
    {
        visSectionAction = 240,
        visSectionUser = 242,
        visSectionProp = 243,
        visSectionSmartTag = 247
    }

    public enum VisCellIndices
    {
        visUserValue = 0,
        visUserPrompt = 1,
        visCustPropsValue = 0,
        visCustPropsPrompt = 1,
        visCustPropsLabel = 2,
        visCustPropsFormat = 3,
        visCustPropsSortKey = 4,
        visCustPropsType = 5,
        visCustPropsInvis = 6,
        visCustPropsAsk = 7,
        visActionMenu = 0,
        visActionAction = 3,
        visActionChecked = 4,
        visActionDisabled = 5,
        visActionReadOnly = 6,
        visActionInvisible = 7,
        visActionBeginGroup = 8,
        visActionTagName = 14,
        visActionButtonFace = 15,
        visActionSortKey = 16,
        visSmartTagXTrigger = 0,
        visSmartTagYTrigger = 1,
        visSmartTagName = 2,
        visSmartTagXJustify = 3,
        visSmartTagYJustify = 4,
        visSmartTagDisplayMode = 5,
        visSmartTagButtonFace = 6,
        visSmartTagDisabled = 7,
        visSmartTagDescription = 15
    }

    /// <summary>
    /// Only two members are defined here; Visio also defines visDeselect as 1, visSubSelect as 3
    /// and visSelectAll as 4, and Selection.ApplySelect reads 1 as a bare number.
    /// </summary>
    public enum VisSelectArgs
    {
        visSelect = 2,
        visDeselectAll = 256
    }

    public enum VisBoundingBoxArgs
    {
        visBBoxExtents = 4,
        visBBoxDrawingCoords = 0x2000
    }

    public enum VisExistsFlags
    {
        visExistsAnywhere = 0
    }

    public enum VisGetSetArgs
    {
        visSetBlastGuards = 2,
        visSetUniversalSyntax = 8
    }

    /// <summary>
    /// This enum is empty here, unlike Visio's VisCellVals, which has members.
    /// </summary>
    public enum VisCellVals
    {
    }

    public delegate void EApplication_WindowActivatedEventHandler(Window Window);
    public delegate void EApplication_WindowChangedEventHandler(Window Window);
    public delegate void EApplication_WindowTurnedToPageEventHandler(Window Window);
    public delegate void EApplication_SelectionChangedEventHandler(Window Window);
    public delegate void EApplication_DocumentCreatedEventHandler(Document doc);
    public delegate void EApplication_DocumentOpenedEventHandler(Document doc);
    public delegate void EApplication_DocumentSavedEventHandler(Document doc);
    public delegate void EApplication_BeforeDocumentCloseEventHandler(Document doc);
    public delegate void EApplication_NoEventsPendingEventHandler(Application app);
    public delegate void EApplication_MarkerEventEventHandler(Application app, int SequenceNum, string ContextString);
}
