// Stand-in host: the ribbon. Builds tabs, groups and buttons from an add-in's customUI XML and
// calls its callbacks by name (onLoad with IRibbonUI, getImage, getText, onAction with IRibbonControl).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;

public class RibbonBar : TabControl, IRibbonUI
{
    class Control : IRibbonControl
    {
        public string Id { get; set; }
        public object Context { get; set; }
        public string Tag { get; set; }
    }

    readonly object _addIn;
    readonly Dictionary<string, XElement> _controls = new Dictionary<string, XElement>();
    readonly Dictionary<string, ButtonBase> _buttons = new Dictionary<string, ButtonBase>();

    /// <summary>Raised after each callback that a button ran; the host refreshes its view then.</summary>
    public event EventHandler ActionDone;
    /// <summary>The last callback error, shown in the host's status line.</summary>
    public event Action<string> Status;

    public IEnumerable<string> ButtonIds => _buttons.Keys;

    public RibbonBar(object addIn, string customUiXml)
    {
        _addIn = addIn;
        Dock = DockStyle.Top;
        Height = 150;
        if (addIn == null || string.IsNullOrEmpty(customUiXml)) return;
        var root = XElement.Parse(customUiXml);
        foreach (var tab in root.Descendants().Where(e => e.Name.LocalName == "tab"))
        {
            var page = new TabPage((string)tab.Attribute("label") ?? (string)tab.Attribute("id")) { Name = (string)tab.Attribute("id") ?? "" };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false };
            foreach (var group in tab.Elements().Where(e => e.Name.LocalName == "group"))
            {
                var box = new GroupBox { Text = (string)group.Attribute("label") ?? "", AutoSize = true, Height = 110 };
                var inner = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = true, AutoSize = true, Height = 90 };
                foreach (var c in group.Descendants()) AddControl(inner, c);
                box.Controls.Add(inner);
                flow.Controls.Add(box);
            }
            page.Controls.Add(flow);
            TabPages.Add(page);
        }
        string onLoad = (string)root.Attribute("onLoad");
        if (onLoad != null) Call(onLoad, this);
    }

    void AddControl(FlowLayoutPanel panel, XElement c)
    {
        string kind = c.Name.LocalName, id = (string)c.Attribute("id");
        // Only button, toggleButton and label elements become controls here; any other kind, such
        // as menus or galleries, is skipped, whereas Office renders them.
        if (id == null || !(kind == "button" || kind == "toggleButton" || kind == "label")) return;
        _controls[id] = c;
        string text = (string)c.Attribute("label");
        if (c.Attribute("getText") != null) text = Call((string)c.Attribute("getText"), Ctl(id)) as string;
        if (kind == "label") { panel.Controls.Add(new Label { Text = text ?? "", AutoSize = true }); return; }
        ButtonBase b = kind == "toggleButton" ? new CheckBox { Appearance = System.Windows.Forms.Appearance.Button } : (ButtonBase)new Button();
        b.Text = text ?? id;
        b.AutoSize = true;
        b.Name = id;
        b.ImageAlign = ContentAlignment.MiddleLeft;
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        new ToolTip().SetToolTip(b, (string)c.Attribute("supertip") ?? (string)c.Attribute("screentip") ?? "");
        _buttons[id] = b;
        LoadImage(id);
        b.Click += (s, e) => Invoke(id);
        panel.Controls.Add(b);
    }

    void LoadImage(string id)
    {
        var get = (string)_controls[id].Attribute("getImage");
        if (get == null || !_buttons.TryGetValue(id, out var b)) return;
        object pic = Call(get, Ctl(id));
        Image img = pic as Image ?? (pic as stdole.IPictureDisp)?.Image;
        // Every image is drawn at 16×16 here and the size attribute is ignored, whereas Office
        // shows buttons marked size="large" with 32×32 images.
        if (img != null) b.Image = new Bitmap(img, 16, 16);
    }

    static Control Ctl(string id) => new Control { Id = id };

    /// <summary>Presses the button with this id: calls its onAction as Office does.</summary>
    public void Invoke(string id)
    {
        var c = _controls[id];
        string action = (string)c.Attribute("onAction");
        if (action == null) return;
        if (c.Name.LocalName == "toggleButton") Call(action, Ctl(id), ((CheckBox)_buttons[id]).Checked);
        else Call(action, Ctl(id));
        ActionDone?.Invoke(this, EventArgs.Empty);
    }

    object Call(string method, params object[] args)
    {
        var m = _addIn.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
        if (m == null) { Status?.Invoke("回调不存在: " + method); return null; }
        try { return m.Invoke(m.IsStatic ? null : _addIn, args); }
        catch (TargetInvocationException ex) { Status?.Invoke(method + ": " + ex.InnerException?.Message); return null; }
    }

    /// <summary>
    /// Invalidate here calls only getImage again, so getText labels keep their first value, whereas
    /// Office re-queries every callback of every control.
    /// </summary>
    void IRibbonUI.Invalidate() { foreach (var id in _buttons.Keys.ToList()) LoadImage(id); }
    void IRibbonUI.InvalidateControl(string ControlID) { if (_buttons.ContainsKey(ControlID)) LoadImage(ControlID); }
    void IRibbonUI.ActivateTab(string ControlID)
    {
        var tab = TabPages.Cast<TabPage>().FirstOrDefault(p => p.Name == ControlID);
        if (tab != null) SelectedTab = tab;
    }
}
