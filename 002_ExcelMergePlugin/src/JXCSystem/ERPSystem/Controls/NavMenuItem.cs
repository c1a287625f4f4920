/*
 * Draws one owner-painted sidebar entry that keeps a hover flag and an active flag. Entering,
 * leaving and setting IsActive each update a flag and call Invalidate, so OnPaint redraws from
 * those flags. A click runs the standard Click handling and then raises ItemClick.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.Controls
{
    /// <summary>深色侧边栏中的一个导航项；IsActive 时高亮</summary>
    public class NavMenuItem : Control
    {
        private bool _active, _hover;

        public event EventHandler ItemClick;

        public NavMenuItem(string text)
        {
            Text = text;
            Font = new Font("微软雅黑", 10F);
            Cursor = Cursors.Hand;
            // UserPaint with double buffering lets OnPaint draw the whole surface without flicker,
            // and ResizeRedraw repaints it after every size change.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public bool IsActive
        {
            get => _active;
            set { _active = value; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// base.OnClick runs first, so ordinary Click subscribers are called before ItemClick.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); ItemClick?.Invoke(this, e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Background priority is active, then hover, then the parent's BackColor; the fixed
            // dark colour is used only when there is no parent.
            var back = _active ? ThemeColors.Primary : _hover ? Color.FromArgb(36, 64, 100) : Parent?.BackColor ?? Color.FromArgb(20, 30, 48);
            using (var b = new SolidBrush(back)) e.Graphics.FillRectangle(b, ClientRectangle);
            // A 3-pixel white bar on the left edge marks the active item.
            if (_active) using (var bar = new SolidBrush(Color.White)) e.Graphics.FillRectangle(bar, 0, 0, 3, Height);
            // The text box starts 16 px from the left and ends 4 px before the right edge (16 +
            // (Width - 20) = Width - 4). Long text is cut with an ellipsis.
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(16, 0, Width - 20, Height),
                _active || _hover ? Color.White : Color.FromArgb(200, 210, 220), TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        }
    }
}
