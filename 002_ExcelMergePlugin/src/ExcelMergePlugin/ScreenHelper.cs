/*
 * Fits forms that have a border onto the screen they open on by switching them to DPI scaling and
 * manual placement. On Load and again on Shown, it shrinks any form larger than the working area
 * and centres it. Forms that start minimized or maximized are handled once they become visible in
 * Normal state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    public static class ScreenHelper
    {
        /// <summary>
        /// Null and borderless forms are ignored, and forms not in Normal state are deferred to
        /// NormalizeOnceVisible rather than adapted now.
        /// </summary>
        public static void Adapt(Form form)
        {
            if (form == null) return;
            if (form.FormBorderStyle == FormBorderStyle.None) return;
            if (form.WindowState != FormWindowState.Normal)
            {
                form.VisibleChanged += NormalizeOnceVisible;
                return;
            }

            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.StartPosition = FormStartPosition.Manual;
            form.Load  += AdaptToScreen;
            form.Shown += AdaptToScreen;
        }

        /// <summary>
        /// Stays subscribed until a VisibleChanged arrives while the form is in Normal state, then
        /// unsubscribes and runs the same setup once.
        /// </summary>
        private static void NormalizeOnceVisible(object sender, EventArgs e)
        {
            var f = sender as Form;
            if (f == null || f.IsDisposed) return;
            if (f.WindowState != FormWindowState.Normal) return;
            if (f.FormBorderStyle == FormBorderStyle.None) return;
            f.VisibleChanged -= NormalizeOnceVisible;
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.StartPosition = FormStartPosition.Manual;
            AdaptToScreen(f, EventArgs.Empty);
        }

        private static void AdaptToScreen(object sender, EventArgs e)
        {
            var f = sender as Form;
            if (f == null || f.IsDisposed) return;
            if (f.FormBorderStyle == FormBorderStyle.None) return;
            try
            {
                var screen = Screen.FromControl(f) ?? Screen.PrimaryScreen;
                Rectangle wa = screen.WorkingArea;
                // The usable size keeps a 24 by 48 pixel margin with floors of 300 by 200; on a
                // 1366 by 728 working area, a 1400 by 800 form becomes 1342 by 680, placed 12 and
                // 24 pixels in.
                int maxW = Math.Max(300, wa.Width - 24);
                int maxH = Math.Max(200, wa.Height - 48);
                bool needShrink = f.Width > maxW || f.Height > maxH;
                Size saveMin = f.MinimumSize;
                Size saveMax = f.MaximumSize;
                if (needShrink)
                {
                    // Clearing both size limits keeps the new Size from being clamped, and
                    // AutoScroll keeps content beyond the smaller client area reachable.
                    f.AutoScroll = true;
                    f.MinimumSize = Size.Empty;
                    f.MaximumSize = Size.Empty;
                    int w = Math.Min(f.Width, maxW);
                    int h = Math.Min(f.Height, maxH);
                    f.Size = new Size(w, h);
                }
                int left = wa.Left + Math.Max(0, (wa.Width  - f.Width) / 2);
                int top  = wa.Top  + Math.Max(0, (wa.Height - f.Height) / 2);
                f.Location = new Point(left, top);
                if (needShrink)
                {
                    // The saved minimum comes back capped at the usable size, so it cannot push
                    // the form past the screen again.
                    f.MinimumSize = new Size(Math.Min(saveMin.Width == 0 ? 0 : saveMin.Width, maxW),
                                             Math.Min(saveMin.Height == 0 ? 0 : saveMin.Height, maxH));
                    f.MaximumSize = saveMax;
                }
            }
            catch { }
        }
    }
}
