// Stand-in for the ribbon interfaces of Office (office.dll, namespace Microsoft.Office.Core).
namespace Microsoft.Office.Core
{
    /// <summary>
    /// Implemented by the add-in's ribbon; Office asks it for the ribbon XML.
    /// </summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>
    /// The loaded ribbon, handed to the ribbon's onLoad callback.
    /// </summary>
    public interface IRibbonUI
    {
        void InvalidateControl(string ControlID);

        void ActivateTab(string ControlID);
    }

    /// <summary>
    /// The ribbon control passed to every callback.
    /// </summary>
    public interface IRibbonControl
    {
        string Id { get; }

        object Context { get; }

        string Tag { get; }
    }
}
