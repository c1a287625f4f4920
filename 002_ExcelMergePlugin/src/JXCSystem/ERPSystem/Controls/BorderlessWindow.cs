/*
 * Turns a form into a borderless window that is moved and sized only by mouse handlers. Attach
 * strips the frame and adds three caption buttons. The caption panel and its non-button children
 * drag the form and maximise or restore it on double-click. A 4 px band around the client area
 * resizes it. Dragging and resizing both record the cursor and the starting location or bounds on
 * mouse down, then move relative to those. The start point is one captured variable shared by the
 * drag and resize handlers. Resizing works only in the Normal state.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JXCSystem.ERPSystem.Controls
{
    /// <summary>
    /// 无边框窗体的外壳行为：拖动标题栏移动、双击最大化/还原、标题栏右侧的最小化/最大化/关闭按钮（共 138 px），
    /// 窗体四周 4 px 的边拖动改变大小。
    /// </summary>
    public static class BorderlessWindow
    {
        /// <summary>
        /// Width of the resize band, also used as the form's padding, so docked children stay off
        /// the band and the form itself gets the mouse there.
        /// </summary>
        private const int Grip = 4;

        public static void Attach(Form form, Control captionPanel, Action onClose)
        {
            form.FormBorderStyle = FormBorderStyle.None;
            form.Padding = new Padding(Grip);

            // 标题栏按钮：后加入的先停靠，所以关闭在最右
            AddCaptionButton(captionPanel, "—", Color.FromArgb(229, 229, 229), () => form.WindowState = FormWindowState.Minimized);
            AddCaptionButton(captionPanel, "☐", Color.FromArgb(229, 229, 229), () => ToggleMaximize(form));
            AddCaptionButton(captionPanel, "✕", Color.FromArgb(232, 17, 35), () => { if (onClose != null) onClose(); else form.Close(); });

            // 拖动标题栏（及其上的文字标签）移动窗体
            Point start = Point.Empty, origin = Point.Empty;
            bool dragging = false;
            MouseEventHandler down = (s, e) => { if (e.Button == MouseButtons.Left) { dragging = true; start = Cursor.Position; origin = form.Location; } };
            MouseEventHandler move = (s, e) =>
            {
                // The new location is the origin plus the cursor's travel: origin (100,50) with
                // the cursor moved +30,-10 gives (130,40).
                if (dragging && e.Button == MouseButtons.Left && form.WindowState == FormWindowState.Normal)
                    form.Location = new Point(origin.X + Cursor.Position.X - start.X, origin.Y + Cursor.Position.Y - start.Y);
            };
            MouseEventHandler up = (s, e) => dragging = false;
            // Only the caption panel and the children it holds at this call get drag handlers; the
            // caption buttons just added are skipped, and controls added later get none.
            foreach (var c in new[] { captionPanel }.Concat(captionPanel.Controls.Cast<Control>()))
            {
                if (c is Button) continue;
                c.MouseDown += down; c.MouseMove += move; c.MouseUp += up;
                c.DoubleClick += (s, e) => ToggleMaximize(form);
            }

            // 四边拖动改变大小：edge 的位 1 左、2 右、4 上、8 下
            int edge = 0;
            Rectangle bounds = Rectangle.Empty;
            form.MouseDown += (s, e) =>
            {
                edge = EdgeAt(form, e.Location);
                if (e.Button == MouseButtons.Left && edge != 0) { start = Cursor.Position; bounds = form.Bounds; }
                else edge = 0;
            };
            form.MouseUp += (s, e) => edge = 0;
            form.MouseMove += (s, e) =>
            {
                if (edge == 0 || e.Button != MouseButtons.Left)
                {
                    int at = EdgeAt(form, e.Location);
                    // Cursor shape follows the edge bits: top or bottom alone gives SizeNS, left
                    // or right alone gives SizeWE, 5 (left+top) or 10 (right+bottom) gives
                    // SizeNWSE, and the other two corners give SizeNESW.
                    form.Cursor = at == 0 ? Cursors.Default : (at & 3) == 0 ? Cursors.SizeNS : (at & 12) == 0 ? Cursors.SizeWE
                        : at == 5 || at == 10 ? Cursors.SizeNWSE : Cursors.SizeNESW;
                    return;
                }
                int dx = Cursor.Position.X - start.X, dy = Cursor.Position.Y - start.Y;
                var r = bounds;
                // The size never goes below 200x120 or the form's MinimumSize, whichever is
                // larger.
                int minW = Math.Max(form.MinimumSize.Width, 200), minH = Math.Max(form.MinimumSize.Height, 120);
                // The left edge keeps the right side fixed: Width 400 with dx +50 gives width 350
                // and X moved right by 50; once the minimum is reached, X stops moving.
                if ((edge & 1) != 0) { int w = Math.Max(minW, r.Width - dx); r.X = r.Right - w; r.Width = w; }
                if ((edge & 2) != 0) r.Width = Math.Max(minW, r.Width + dx);
                if ((edge & 4) != 0) { int h = Math.Max(minH, r.Height - dy); r.Y = r.Bottom - h; r.Height = h; }
                if ((edge & 8) != 0) r.Height = Math.Max(minH, r.Height + dy);
                form.Bounds = r;
            };
        }

        /// <summary>把欢迎语放在 rightX 左侧，垂直居中</summary>
        public static void LayoutWelcome(Control header, Control welcome, int rightX)
        {
            // Both coordinates are clamped at zero, so a label wider than rightX or taller than
            // the header is pinned to the left or top edge.
            welcome.Location = new Point(Math.Max(0, rightX - welcome.Width), Math.Max(0, (header.Height - welcome.Height) / 2));
        }

        private static void ToggleMaximize(Form form) =>
            form.WindowState = form.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

        private static int EdgeAt(Form form, Point p)
        {
            // A maximised or minimised window reports no edge, which turns off both resizing and
            // the resize cursors.
            if (form.WindowState != FormWindowState.Normal) return 0;
            return (p.X < Grip ? 1 : 0) | (p.X >= form.ClientSize.Width - Grip ? 2 : 0)
                 | (p.Y < Grip ? 4 : 0) | (p.Y >= form.ClientSize.Height - Grip ? 8 : 0);
        }

        private static void AddCaptionButton(Control caption, string text, Color hover, Action click)
        {
            var b = new Button
            {
                Text = text, Dock = DockStyle.Right, Width = 46, FlatStyle = FlatStyle.Flat, TabStop = false,
                BackColor = Color.Transparent, ForeColor = Color.FromArgb(60, 60, 60), Font = new Font("微软雅黑", 10F)
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = hover;
            b.Click += (s, e) => click();
            caption.Controls.Add(b);
        }
    }
}
