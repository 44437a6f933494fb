// Stand-in for Office's core interop assembly (Microsoft.Office.Core): the ribbon interfaces.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    // The control that the host hands to a button's onAction method; the add-in reads none of it.
    public interface IRibbonControl { }
}
