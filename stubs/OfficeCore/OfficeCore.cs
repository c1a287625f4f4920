// Stand-in for the Office core interop types (Microsoft.Office.Core), Extensibility and stdole:
// only the ribbon interfaces, add-in connection interface and enums that the add-ins name.
// The host program in stubs/Host implements IRibbonControl and IRibbonUI.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    /// <summary>The button a ribbon callback was raised for.</summary>
    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    /// <summary>The loaded ribbon, handed to the customUI onLoad callback.</summary>
    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
        void ActivateTab(string ControlID);
    }

    /// <summary>Implemented by an add-in that supplies ribbon XML.</summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateToggle = -3,
        msoTriStateMixed = -2,
    }

    public enum MsoShapeType
    {
        msoAutoShape = 1,
        msoTextEffect = 15,
        msoPicture = 13,
        msoTextBox = 17,
        msoLinkedPicture = 11,
    }

    public enum MsoPresetTextEffect
    {
        msoTextEffect1 = 0,
    }

    /// <summary>The host's command bars: ExecuteMso runs a built-in command by its id.</summary>
    public interface CommandBars
    {
        void ExecuteMso(string idMso);
    }
}

namespace Extensibility
{
    public enum ext_ConnectMode
    {
        ext_cm_AfterStartup = 0,
        ext_cm_Startup = 1,
        ext_cm_External = 2,
        ext_cm_CommandLine = 3,
    }

    public enum ext_DisconnectMode
    {
        ext_dm_HostShutdown = 0,
        ext_dm_UserClosed = 1,
    }

    /// <summary>The interface a COM add-in implements; the host calls it as it loads and unloads it.</summary>
    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}

namespace stdole
{
    /// <summary>A picture handed to the ribbon (getImage). Here it carries a System.Drawing image.</summary>
    public interface IPictureDisp
    {
        System.Drawing.Image Image { get; }
    }
}
