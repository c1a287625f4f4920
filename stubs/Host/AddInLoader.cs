// Stand-in host: loads an add-in the way its real host does.
// Excel-DNA: sets ExcelDnaUtil.Application, calls AutoOpen on each IExcelAddIn, asks the ExcelRibbon for its XML.
// Word COM add-in: creates the IDTExtensibility2 class, OnConnection, GetCustomUI, OnStartupComplete.
using System;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Extensibility;
using Microsoft.Office.Core;

public static class AddInLoader
{
    static Type[] TypesOf(string assembly)
    {
        try { return Assembly.Load(assembly).GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); }
    }

    static bool Concrete<T>(Type t) => typeof(T).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract;

    /// <summary>Returns the ribbon object and its customUI XML, or (null, null) when the add-in has no ribbon.</summary>
    public static (object Ribbon, string Xml) LoadExcelAddIn(object application)
    {
        ExcelDnaUtil.Application = application;
        var types = TypesOf("ExcelMergePlugin");
        foreach (var t in types.Where(Concrete<IExcelAddIn>))
            ((IExcelAddIn)Activator.CreateInstance(t)).AutoOpen();
        var rt = types.FirstOrDefault(Concrete<ExcelRibbon>);
        if (rt == null) return (null, null);
        var ribbon = (ExcelRibbon)Activator.CreateInstance(rt);
        return (ribbon, ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
    }

    public static (object Ribbon, string Xml) LoadWordAddIn(object application)
    {
        var t = TypesOf("AlmeRia").FirstOrDefault(Concrete<IDTExtensibility2>);
        if (t == null) return (null, null);
        var addIn = (IDTExtensibility2)Activator.CreateInstance(t);
        Array custom = new object[0];
        addIn.OnConnection(application, ext_ConnectMode.ext_cm_AfterStartup, addIn, ref custom);
        string xml = (addIn as IRibbonExtensibility)?.GetCustomUI("Microsoft.Word.Document");
        addIn.OnStartupComplete(ref custom);
        return (addIn, xml);
    }
}
