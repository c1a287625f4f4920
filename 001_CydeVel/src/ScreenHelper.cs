/*
 * Helpers that fit WinForms forms and pixel values to the screen and its DPI. Adapt sets DPI
 * auto-scaling and a font, and MaximizeNoTaskbar defers maximizing until the form loads. The Scale
 * methods multiply values by the ratio of the control's horizontal DPI to 96.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CydeVel
{
    /// <summary>
    /// 屏幕适配工具类（仅使用工作区尺寸+4K DPI适配，不做1080p特殊处理）
    /// </summary>
    public static class ScreenHelper
    {
        /// <summary>
        /// 窗体启动时自适应（支持4K DPI缩放）
        /// </summary>
        public static void Adapt(Form form)
        {
            // 设置窗体自适应屏幕DPI
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.Font = new Font("微软雅黑", 9f);
        }

        /// <summary>
        /// 窗体最大化时自动开启，无边框遮挡任务栏（DPI适配版）
        /// </summary>
        public static void MaximizeNoTaskbar(Form form)
        {
            // The handler runs at Load, so this must be called before the form is shown; each call
            // adds another handler.
            form.Load += (s, e) =>
            {
                // After maximizing, the bounds are set to the screen's working area, which leaves
                // out the taskbar.
                form.WindowState = FormWindowState.Maximized;
                // 核心：使用工作区尺寸，自动包含所有缩放逻辑
                form.Bounds = Screen.FromControl(form).WorkingArea;
            };
        }

        // ========== 新增DPI辅助方法 ==========
        /// <summary>
        /// 获取屏幕工作区（DPI缩放后）
        /// </summary>
        public static Rectangle GetWorkingArea(Control ctrl)
        {
            var screen = Screen.FromControl(ctrl);
            return screen.WorkingArea;
        }

        /// <summary>
        /// 获取当前窗口DPI缩放比例
        /// </summary>
        public static float GetDpiScaleFactor(Control ctrl)
        {
            // The Graphics object is disposed once DpiX has been read.
            using (var graphics = ctrl.CreateGraphics())
            {
                // 96 DPI means 100% scaling, so 144 DPI gives 1.5.
                return graphics.DpiX / 96f; // 96是DPI基准
            }
        }

        /// <summary>
        /// 动态适配控件尺寸（用于你调整控件已经算好的尺寸）
        /// </summary>
        public static Size ScaleSize(Size size, Control ctrl)
        {
            float factor = GetDpiScaleFactor(ctrl);
            // The int casts truncate, so a width of 101 at 1.5 becomes 151, not 152.
            return new Size((int)(size.Width * factor), (int)(size.Height * factor));
        }

        /// <summary>
        /// 动态适配控件整数值（用于Par参数）
        /// </summary>
        public static int ScaleInt(int value, Control ctrl)
        {
            // Each call creates a new Graphics object to read the DPI.
            return (int)(value * GetDpiScaleFactor(ctrl));
        }

        /// <summary>
        /// 适配边距
        /// </summary>
        public static Padding ScalePadding(Padding padding, Control ctrl)
        {
            // The factor is read once and shared by all four sides.
            float factor = GetDpiScaleFactor(ctrl);
            return new Padding(
                (int)(padding.Left * factor),
                (int)(padding.Top * factor),
                (int)(padding.Right * factor),
                (int)(padding.Bottom * factor)
            );
        }

    }
}
