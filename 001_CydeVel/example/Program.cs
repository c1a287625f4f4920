using System;
using System.Drawing;
using System.Windows.Forms;
using CydeVel;

// Example: a form adapted by ScreenHelper, shown maximised to the working area, with the
// helper's measurements printed. Pass --close to close it once it has been shown.
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var form = new Form { Text = "ScreenHelper example" };
        form.Controls.Add(new Label { Text = "ScreenHelper.Adapt + MaximizeNoTaskbar", AutoSize = true, Location = new Point(12, 12) });
        ScreenHelper.Adapt(form);
        ScreenHelper.MaximizeNoTaskbar(form);
        form.Shown += (s, e) =>
        {
            Console.WriteLine("WorkingArea:    " + ScreenHelper.GetWorkingArea(form));
            Console.WriteLine("Form bounds:    " + form.Bounds + " " + form.WindowState);
            Console.WriteLine("DpiScaleFactor: " + ScreenHelper.GetDpiScaleFactor(form));
            Console.WriteLine("ScaleSize(15x15): " + ScreenHelper.ScaleSize(new Size(15, 15), form));
            Console.WriteLine("ScaleInt(15):   " + ScreenHelper.ScaleInt(15, form));
            Console.WriteLine("ScalePadding(15): " + ScreenHelper.ScalePadding(new Padding(15), form));
            if (Array.IndexOf(args, "--close") >= 0) form.BeginInvoke(new Action(form.Close));
        };
        Application.Run(form);
    }
}
