/*
 * Builds a form with a white 36-pixel caption strip docked at the top that shows the title in
 * bold, and hands the form and that strip to BorderlessWindow.Attach. Whenever another control is
 * added later, the strip is brought back to the front of the z-order.
 */
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;

namespace ExcelMergePlugin
{
    /// <summary>
    /// ERP 基础宿主窗体：提供统一的无边框沉浸式外壳（含监听自定义标题栏拖动与缩放）。
    /// </summary>
    public class ERPHostForm : Form
    {
        private Panel _captionPanel;

        public ERPHostForm(string title, int width, int height)
        {
            Text = title;
            Width = width;
            Height = height;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = ThemeColors.BgMain;
            // Double buffering reduces flicker when the form repaints.
            DoubleBuffered = true;

            // 创建默认白底标题栏
            _captionPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = Color.White
            };
            _captionPanel.Paint += (s, e) =>
            {
                using (var border = new Pen(ThemeColors.BorderLight))
                {
                    // Draws a one-pixel separator along the strip's bottom edge; Height - 1 is the
                    // last pixel row inside the panel, since Height itself falls just outside it.
                    e.Graphics.DrawLine(border, 0, _captionPanel.Height - 1, _captionPanel.Width, _captionPanel.Height - 1);
                }
            };

            // 标题栏标签
            var lblTitle = new Label
            {
                Text = title,
                Font = new Font("微软雅黑", 10F, FontStyle.Bold),
                ForeColor = ThemeColors.Primary,
                Location = new Point(12, 0),
                Size = new Size(300, 36),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            _captionPanel.Controls.Add(lblTitle);
            Controls.Add(_captionPanel);

            // 启用顶部标题栏拖拽与调整大小
            JXCSystem.ERPSystem.Controls.BorderlessWindow.Attach(this, _captionPanel, null);
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // The null check covers additions made while the field is still unset, and skipping
            // the strip itself avoids reordering on its own addition.
            if (_captionPanel != null && e.Control != _captionPanel)
            {
                _captionPanel.BringToFront();
            }
        }
    }
}
