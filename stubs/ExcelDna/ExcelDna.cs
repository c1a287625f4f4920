// Stand-in for Excel-DNA's integration assembly: the application object that the host sets,
// and the base types an add-in's start uses (IExcelAddIn, ExcelRibbon).
namespace ExcelDna.Integration
{
    public static class ExcelDnaUtil
    {
        /// <summary>The running Excel application. Set by the host program before AutoOpen.</summary>
        public static object Application { get; set; }
    }

    /// <summary>Implemented by an add-in class; the host calls AutoOpen on load and AutoClose on unload.</summary>
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }
}

namespace ExcelDna.Integration.CustomUI
{
    /// <summary>Base class of an add-in's ribbon: the host asks it for the customUI XML and calls its callbacks.</summary>
    public abstract class ExcelRibbon : Microsoft.Office.Core.IRibbonExtensibility
    {
        public virtual string GetCustomUI(string RibbonID) => null;
    }
}
