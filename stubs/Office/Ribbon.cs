// Stand-in for the VSTO ribbon types (namespace Microsoft.Office.Tools.Ribbon) that the add-in's ribbon collection builds on.
namespace Microsoft.Office.Tools.Ribbon
{
    public interface RibbonFactory
    {
    }

    /// <summary>
    /// Base of the add-in's ribbon collection, made from the factory's ribbon factory.
    /// </summary>
    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory)
        {
        }
    }
}
