/*
 * Adds a dialog for turning a row-and-column highlight on and off in Excel and for choosing its
 * color, plus a static service that draws the highlight with two conditional-format rules. The
 * dialog copies the service's color and on/off state when it is built. It keeps its preview, RGB
 * boxes and swatch borders in step through SetHighlightColor, and calls Start, StopReading or
 * UpdateColor on the service. The service listens to SheetSelectionChange and restarts a 250 ms
 * UI-thread timer on each change. On the tick it deletes up to two conditions at index 1 and adds
 * two new rules built from the selection's bounds. It remembers the sheet name and the bounds it
 * last used, so it can skip repeats and StopReading can find the sheet to clear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    // 阅读模式对话框
    // 开启/关闭阅读模式，并选择高亮颜色
    public class ReadingModeDialog : Form
    {
        // 界面缩放
        private static int Sc(int v) { return (int)Math.Round(v * 0.7); }
        /// <summary>
        /// Returns its input unchanged, so font sizes stay in points while Sc shrinks pixel sizes
        /// to 70 percent, e.g. Sc(720) gives 504.
        /// </summary>
        private static float Scf(float v) { return v * 1.0f; }

        // ── 控件 ──
        private Button btnToggle;
        private Label lblStatus;
        private Panel _pnlPreview;
        private NumericUpDown _numR, _numG, _numB;
        /// <summary>
        /// True only while SyncRgbControls writes the three boxes, so their ValueChanged events are
        /// ignored during that time.
        /// </summary>
        private bool _syncingRgb;
        /// <summary>
        /// Mirrors ReadingModeService.IsActive: it is read at construction and flipped only after
        /// Start or StopReading returns without throwing.
        /// </summary>
        private bool _isActive;
        private Color _highlightColor;

        /// <summary>
        /// Every swatch panel from both grids, kept so SetHighlightColor can invalidate them all
        /// and move the selection border.
        /// </summary>
        private readonly List<Panel> _swatches = new List<Panel>();
        private readonly ToolTip _tip = new ToolTip();

        /// <summary>10 个主题基础色，每个生成 6 个深浅变化。</summary>
        private static readonly Color[] ThemeBaseColors = new Color[]
        {
            Color.FromArgb(255,255,255), Color.FromArgb(000,000,000), Color.FromArgb(231,230,230), Color.FromArgb( 68, 84,106), Color.FromArgb( 68,114,196),
            Color.FromArgb(237,125, 49), Color.FromArgb(112,173, 71), Color.FromArgb(255,192,  0), Color.FromArgb( 91,155,213), Color.FromArgb(112, 48,160)
        };
        // 标准色（一行）
        private static readonly Color[] StandardColors = new Color[]
        {
            Color.FromArgb(192,  0,  0), Color.FromArgb(255,  0,  0), Color.FromArgb(255,192,  0), Color.FromArgb(255,255,  0), Color.FromArgb(146,208, 80),
            Color.FromArgb(  0,176, 80), Color.FromArgb(  0,176,240), Color.FromArgb(  0,112,192), Color.FromArgb(  0, 32, 96), Color.FromArgb(112, 48,160)
        };

        /// <summary>生成主题色总色板：每个主题色 6 个亮度变化 → 60 色</summary>
        private static Color[] BuildThemePalette()
        {
            // 10 base colors times 6 entries each (the base plus five tints) fills exactly 60
            // slots in base-major order: indices 0–5 are white and its tints, 6–11 black and its
            // tints, and so on.
            var list = new List<Color>(60);
            foreach (var baseColor in ThemeBaseColors)
            {
                // 白色逐步变暗；黑色逐步变亮；其他色先变浅再变深
                list.Add(baseColor);
                double[] tints;
                // Pure white can only darken and pure black can only lighten, so each gets steps
                // in one direction only; every other color gets three lighter and two darker
                // steps.
                if (baseColor.R == 255 && baseColor.G == 255 && baseColor.B == 255)
                    tints = new double[] { -0.05, -0.15, -0.25, -0.35, -0.50 };
                else if (baseColor.R == 0 && baseColor.G == 0 && baseColor.B == 0)
                    tints = new double[] { 0.50, 0.35, 0.25, 0.15, 0.05 };
                else
                    tints = new double[] { 0.80, 0.60, 0.40, -0.25, -0.50 };

                // Each step is an independent tint of the base color, not of the previous step.
                foreach (double t in tints)
                    list.Add(ApplyTint(baseColor, t));
            }
            return list.ToArray();
        }

        private static Color ApplyTint(Color baseColor, double tint)
        {
            // A positive tint moves each channel toward 255 by that fraction: base (68,114,196) at
            // 0.80 gives (218,227,243). Because the tint is at most 1, channels stay within
            // 0..255.
            if (tint >= 0)
            {
                int r = (int)Math.Round(baseColor.R + (255.0 - baseColor.R) * tint);
                int g = (int)Math.Round(baseColor.G + (255.0 - baseColor.G) * tint);
                int b = (int)Math.Round(baseColor.B + (255.0 - baseColor.B) * tint);
                return Color.FromArgb(r, g, b);
            }
            else
            {
                // A negative tint scales each channel by 1+tint: at -0.50 the same base gives
                // (34,57,98), and white at -0.05 gives 242 per channel.
                double factor = 1.0 + tint;
                int r = (int)Math.Round(baseColor.R * factor);
                int g = (int)Math.Round(baseColor.G * factor);
                int b = (int)Math.Round(baseColor.B * factor);
                return Color.FromArgb(r, g, b);
            }
        }

        public ReadingModeDialog()
        {
            // State is read before InitializeComponent so the preview panel and the RGB boxes
            // start at the service's current color.
            _highlightColor = ReadingModeService.HighlightColor; // 当前高亮色
            _isActive = ReadingModeService.IsActive;
            InitializeComponent();
            // UpdateUI needs lblStatus and btnToggle, which exist only after InitializeComponent.
            UpdateUI();
        }

        /// <summary>
        /// Builds every control at fixed coordinates passed through Sc, then calls
        /// ScreenHelper.Adapt last, after all controls are added. Swatch clicks, the no-fill label,
        /// the color picker and the RGB boxes all route through SetHighlightColor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "阅读模式";
            this.ClientSize = new Size(Sc(720), Sc(690));
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(248, 248, 250);

            int px = Sc(40);

            var lblTitle = new Label
            {
                Text = "阅读模式",
                Location = new Point(px, Sc(22)),
                Size = new Size(Sc(300), Sc(34)),
                Font = new Font("Microsoft YaHei UI", Scf(12), FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 120, 190)
            };
            this.Controls.Add(lblTitle);

            var lblDesc = new Label
            {
                Text = "开启后，点击任意单元格时该行 / 列自动高亮显示，\n方便追踪数据所在位置。可在下方颜色面板中选择高亮颜色。",
                Location = new Point(px, Sc(62)),
                Size = new Size(Sc(640), Sc(48)),
                Font = new Font("Microsoft YaHei UI", Scf(9)),
                ForeColor = Color.FromArgb(100, 100, 100)
            };
            this.Controls.Add(lblDesc);

            // ── 颜色面板（模拟 WPS 链式取色），左对齐 ──
            var grp = new GroupBox
            {
                Text = "高亮颜色",
                Location = new Point(px, Sc(118)),
                Size = new Size(Sc(640), Sc(356)),
                Font = new Font("Microsoft YaHei UI", Scf(9)),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            this.Controls.Add(grp);

            var lblTheme = new Label
            {
                Text = "主题颜色",
                Location = new Point(Sc(25), Sc(26)),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", Scf(9), FontStyle.Bold),
                ForeColor = Color.FromArgb(90, 90, 90)
            };
            grp.Controls.Add(lblTheme);
            AddSwatchGrid(grp, new Point(Sc(25), Sc(52)), BuildThemePalette());

            var lblStd = new Label
            {
                Text = "标准色",
                Location = new Point(Sc(25), Sc(220)),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", Scf(9), FontStyle.Bold),
                ForeColor = Color.FromArgb(90, 90, 90)
            };
            grp.Controls.Add(lblStd);
            AddSwatchGrid(grp, new Point(Sc(25), Sc(246)), StandardColors);

            // 分隔线
            var sep = new Panel
            {
                Location = new Point(Sc(25), Sc(288)),
                Size = new Size(Sc(590), 2),
                BackColor = Color.FromArgb(225, 225, 225)
            };
            grp.Controls.Add(sep);

            // 无填充
            var noFill = new Label
            {
                Text = "无填充(N)",
                Location = new Point(Sc(25), Sc(304)),
                Size = new Size(Sc(120), Sc(30)),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Font = new Font("Microsoft YaHei UI", Scf(9)),
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            noFill.Click += (s, e) => SetHighlightColor(Color.White);
            _tip.SetToolTip(noFill, "无填充：高亮颜色设为白色");
            grp.Controls.Add(noFill);

            // 其他颜色… → 打开原生颜色选择器，选中即设为高亮色
            var btnCustom = new Button
            {
                Text = "其他颜色(M)...",
                Location = new Point(Sc(160), Sc(301)),
                Size = new Size(Sc(140), Sc(34)),
                Font = new Font("Microsoft YaHei UI", Scf(9)),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnCustom.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            btnCustom.Click += (s, e) =>
            {
                using (var dlg = new ColorDialog())
                {
                    dlg.FullOpen = true;
                    dlg.Color = _highlightColor;
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        SetHighlightColor(dlg.Color);
                }
            };
            grp.Controls.Add(btnCustom);

            // 当前颜色预览（左下角）
            var lblPrev = new Label
            {
                Text = "当前高亮颜色：",
                Location = new Point(px, Sc(498)),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", Scf(9)),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            this.Controls.Add(lblPrev);
            _pnlPreview = new Panel
            {
                Location = new Point(px + Sc(150), Sc(490)),
                Size = new Size(Sc(46), Sc(30)),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = _highlightColor
            };
            this.Controls.Add(_pnlPreview);

            // ── RGB 自定义颜色（R、G、B 三个输入框）──
            var lblR = new Label
            {
                Text = "R:",
                Location = new Point(px + Sc(215), Sc(500)),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", Scf(9))
            };
            this.Controls.Add(lblR);
            _numR = new NumericUpDown
            {
                Location = new Point(px + Sc(232), Sc(494)),
                Size = new Size(Sc(58), Sc(30)),
                Minimum = 0,
                Maximum = 255,
                Value = _highlightColor.R,
                Font = new Font("Microsoft YaHei UI", Scf(9))
            };
            _numR.ValueChanged += RgbValueChanged;
            this.Controls.Add(_numR);

            var lblG = new Label
            {
                Text = "G:",
                Location = new Point(px + Sc(305), Sc(500)),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", Scf(9))
            };
            this.Controls.Add(lblG);
            _numG = new NumericUpDown
            {
                Location = new Point(px + Sc(322), Sc(494)),
                Size = new Size(Sc(58), Sc(30)),
                Minimum = 0,
                Maximum = 255,
                Value = _highlightColor.G,
                Font = new Font("Microsoft YaHei UI", Scf(9))
            };
            _numG.ValueChanged += RgbValueChanged;
            this.Controls.Add(_numG);

            var lblB = new Label
            {
                Text = "B:",
                Location = new Point(px + Sc(395), Sc(500)),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", Scf(9))
            };
            this.Controls.Add(lblB);
            _numB = new NumericUpDown
            {
                Location = new Point(px + Sc(412), Sc(494)),
                Size = new Size(Sc(58), Sc(30)),
                Minimum = 0,
                Maximum = 255,
                Value = _highlightColor.B,
                Font = new Font("Microsoft YaHei UI", Scf(9))
            };
            _numB.ValueChanged += RgbValueChanged;
            this.Controls.Add(_numB);

            // ── 状态标签（居左）──
            lblStatus = new Label
            {
                Text = "当前状态：未开启",
                Location = new Point(px, Sc(540)),
                Size = new Size(Sc(400), Sc(26)),
                Font = new Font("Microsoft YaHei UI", Scf(9)),
                ForeColor = Color.FromArgb(130, 130, 130)
            };
            this.Controls.Add(lblStatus);

            // 开关按钮（居左）
            btnToggle = new Button
            {
                Text = "开启阅读模式",
                Location = new Point(px, Sc(580)),
                Size = new Size(Sc(200), Sc(46)),
                Font = new Font("Microsoft YaHei UI", Scf(9)),
                BackColor = Color.FromArgb(50, 120, 190),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnToggle.FlatAppearance.BorderSize = 0;
            btnToggle.Click += BtnToggle_Click;
            this.Controls.Add(btnToggle);

            // 关闭按钮
            var btnClose = new Button
            {
                Text = "关闭",
                Location = new Point(px + Sc(230), Sc(580)),
                Size = new Size(Sc(120), Sc(46)),
                Font = new Font("Microsoft YaHei UI", Scf(9)),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(80, 80, 80),
                FlatStyle = FlatStyle.Flat
            };
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            btnClose.Click += (s, e) => Close();
            this.Controls.Add(btnClose);

            // 视频教程超链接
            var linkTutorial = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, ClientSize.Height - 30),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            linkTutorial.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "https://videos.example/reading-mode-demo",
                            UseShellExecute = true
                        });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/reading-mode-demo",
                                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkTutorial);
            // 屏幕自适应
            ScreenHelper.Adapt(this);
        }

        /// <summary>添加颜色色块网格（WPS 风格）。</summary>
        private void AddSwatchGrid(Control parent, Point start, Color[] colors)
        {
            // At this scale each swatch is Sc(30)=21 pixels wide; colors fill rows of ten from the
            // start point.
            int sw = Sc(30), sh = Sc(22), gap = Sc(5);
            for (int i = 0; i < colors.Length; i++)
            {
                // Index 23 lands in row 2, column 3, which is offset 3*(sw+gap) right and
                // 2*(sh+gap) down from start.
                int row = i / 10, col = i % 10;
                var panel = new Panel
                {
                    Size = new Size(sw, sh),
                    Location = new Point(start.X + col * (sw + gap), start.Y + row * (sh + gap)),
                    BackColor = colors[i],
                    Cursor = Cursors.Hand,
                    Tag = colors[i]
                };
                panel.Paint += SwatchPaint;
                // The copy is needed because the for-loop variable i is shared by all iterations,
                // so a lambda reading colors[i] would see i after the loop ends.
                Color c = colors[i];
                panel.MouseClick += (s, e) => SetHighlightColor(c);
                _tip.SetToolTip(panel, string.Format("RGB({0}, {1}, {2})", c.R, c.G, c.B));
                parent.Controls.Add(panel);
                // Registered so SetHighlightColor can invalidate this panel when the selected
                // color changes.
                _swatches.Add(panel);
            }
        }

        // 色块绘制：当前选中色高亮显示边框
        private void SwatchPaint(object sender, PaintEventArgs e)
        {
            Panel p = (Panel)sender;
            // Compares ToArgb values rather than Color instances, because Color equality also
            // compares the known-color name. This way Color.White from the no-fill label still
            // marks the (255,255,255) swatch.
            bool sel = (p.Tag is Color c1) && c1.ToArgb() == _highlightColor.ToArgb();
            using (Pen pen = new Pen(sel ? Color.FromArgb(50, 120, 190) : Color.FromArgb(200, 200, 200), sel ? 3 : 1))
            {
                // Width-1 and Height-1 keep the outline inside the panel, since DrawRectangle
                // spans one pixel past the given width and height.
                e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            }
        }

        /// <summary>设置高亮颜色，并同步预览、RGB 输入框和色块边框；阅读模式已开启时立即应用。</summary>
        private void SetHighlightColor(Color c)
        {
            _highlightColor = c;
            if (_pnlPreview != null)
                _pnlPreview.BackColor = c;
            // Writes the new channels into the RGB boxes with the guard flag set, so this does not
            // call back into SetHighlightColor.
            SyncRgbControls();
            foreach (var panel in _swatches)
                panel.Invalidate(); // 根据 _highlightColor 重绘高亮边框
            // The service is told about the color only while reading mode is on; otherwise the
            // color reaches it through Start on the next toggle.
            if (_isActive)
                ReadingModeService.UpdateColor(c);
        }

        /// <summary>RGB 输入框改变时应用自定义颜色</summary>
        private void RgbValueChanged(object sender, EventArgs e)
        {
            // Ignores writes made by SyncRgbControls. Without this check, setting R first would
            // call SetHighlightColor with the new R and the old G and B, and that call would
            // resync the boxes again.
            if (_syncingRgb) return;
            SetHighlightColor(Color.FromArgb((int)_numR.Value, (int)_numG.Value, (int)_numB.Value));
        }

        /// <summary>把 _highlightColor 同步到 R/G/B 输入框（不触发事件）</summary>
        private void SyncRgbControls()
        {
            // try/finally resets the flag even if a Value setter throws, so later user edits are
            // not ignored.
            _syncingRgb = true;
            try
            {
                if (_numR != null) _numR.Value = _highlightColor.R;
                if (_numG != null) _numG.Value = _highlightColor.G;
                if (_numB != null) _numB.Value = _highlightColor.B;
            }
            finally { _syncingRgb = false; }
        }

        private void BtnToggle_Click(object sender, EventArgs e)
        {
            try
            {
                // The Excel application is fetched through Excel-DNA on each click. If this call,
                // Start or StopReading throws, _isActive and the button stay as they were and the
                // message box shows the error.
                Excel.Application xlApp = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;

                if (_isActive)
                {
                    ReadingModeService.StopReading();
                    _isActive = false;
                }
                else
                {
                    // Passes the dialog's current color, which becomes the service's color from
                    // this point on.
                    ReadingModeService.Start(xlApp, _highlightColor);
                    _isActive = true;
                }

                UpdateUI();
            }
            catch (Exception ex)
            {
                MessageBox.Show("操作失败：" + ex.Message, "错误",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void UpdateUI()
        {
            // Only the label and button text and colors change; the color controls stay usable in
            // both states.
            if (_isActive)
            {
                lblStatus.Text = "当前状态：已开启";
                lblStatus.ForeColor = Color.FromArgb(0, 150, 80);
                btnToggle.Text = "关闭阅读模式";
                btnToggle.BackColor = Color.FromArgb(210, 80, 75);
            }
            else
            {
                lblStatus.Text = "当前状态：未开启";
                lblStatus.ForeColor = Color.FromArgb(150, 150, 150);
                btnToggle.Text = "开启阅读模式";
                btnToggle.BackColor = Color.FromArgb(50, 120, 190);
            }
        }
    }

    /// <summary>
    /// 阅读模式核心服务（条件格式版）
    ///
    /// 选区变化后，用两条条件格式高亮选区所在的行与列（选区本身除外），
    /// 不直接改写单元格的填充色，因此原有背景色不受影响。
    ///
    /// 工作流程：
    /// 1. SheetSelectionChange 事件检测用户选择变化
    /// 2. 防抖计时器确保只处理最终选区
    /// 3. UpdateColor() 更换颜色并立即刷新当前选区
    /// 4. StopReading() 移除条件格式并解绑事件
    /// </summary>
    public static class ReadingModeService
    {
        private static bool _isActive = false;

        // ── 运行时 Excel 对象 ──
        private static Excel.Application _excelApp;

        // ── 事件处理程序（用于停止时移除）──
        private static Excel.AppEvents_SheetSelectionChangeEventHandler _handler;

        // ── 防抖计时器（解决鼠标拖拽选择中的重复触发问题）──
        private static System.Windows.Forms.Timer _debounceTimer;
        /// <summary>
        /// Example: selection changes at 0, 100 and 200 ms lead to a single highlight at about 450
        /// ms.
        /// </summary>
        private const int DebounceDelayMs = 250; // 防抖延迟 250ms

        // ── 防止重复处理相同选区（条件格式只需应用一次，不需要每次 SelectionChange 都执行）──
        private static string _activeSheetName = null; // 当前已应用条件格式的工作表名称
        /// <summary>
        /// Zero never equals a real 1-based row or column, so the first selection after start never
        /// matches the repeat check.
        /// </summary>
        private static int _lastRow1 = 0;
        private static int _lastRow2 = 0;
        private static int _lastCol1 = 0;
        private static int _lastCol2 = 0;

        // ── 当前高亮颜色 ──
        private static Color _highlightColor = Color.FromArgb(255, 255, 200);

        // ── 公开属性 ──
        public static bool IsActive
        {
            get { return _isActive; }
        }

        /// <summary>当前高亮颜色</summary>
        public static Color HighlightColor
        {
            get { return _highlightColor; }
        }

        // ── 公开方法 ──

        /// <summary>开启阅读模式：绑定选区事件并立即高亮当前选区</summary>
        public static void Start(Excel.Application excelApp, Color color)
        {
            _excelApp = excelApp;
            _highlightColor = color;
            _debounceTimer = new System.Windows.Forms.Timer { Interval = DebounceDelayMs };
            _debounceTimer.Tick += DebounceTimer_Tick;
            // The delegate is kept in _handler so StopReading can unsubscribe the same instance.
            _handler = OnSheetSelectionChange;
            _excelApp.SheetSelectionChange += _handler;
            _isActive = true;
            // Highlights the existing selection at once instead of waiting for the first selection
            // change.
            HighlightCurrentSelection();
        }

        public static void StopReading()
        {
            if (!_isActive)
                return;

            // The timer is stopped and disposed first so no pending tick runs after the rules are
            // removed. RemoveConditionalFormats must run before _excelApp and _activeSheetName are
            // cleared, because it needs both to find the sheet.
            StopDebounceTimer();
            RemoveConditionalFormats();

            // 解绑事件处理程序（用保存的引用解绑同实例）
            if (_handler != null && _excelApp != null)
            {
                _excelApp.SheetSelectionChange -= _handler;
                _handler = null;
            }

            _activeSheetName = null;
            _excelApp = null;
            _isActive = false;
        }

        /// <summary>
        /// 更新高亮颜色（会立即刷新当前选区）
        /// </summary>
        public static void UpdateColor(Color color)
        {
            _highlightColor = color;

            if (_isActive)
            {
                // A pending tick is cancelled because HighlightCurrentSelection reads the current
                // selection itself.
                if (_debounceTimer != null) _debounceTimer.Stop(); // 立即生效，不等防抖延迟
                HighlightCurrentSelection();
            }
        }

        // ── 内部方法 ──

        /// <summary>停止防抖计时器</summary>
        private static void StopDebounceTimer()
        {
            if (_debounceTimer != null)
            {
                _debounceTimer.Stop();
                _debounceTimer.Tick -= DebounceTimer_Tick;
                _debounceTimer.Dispose();
                _debounceTimer = null;
            }
        }

        /// <summary>防抖计时器到时：执行高亮</summary>
        private static void DebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stopping inside the tick makes the timer fire once per burst of selection changes,
            // not every 250 ms.
            _debounceTimer.Stop();
            if (!_isActive) return;
            HighlightCurrentSelection();
        }


        /// <summary>
        /// SheetSelectionChange 事件处理
        /// 使用防抖计时器：延迟执行，等选择结束后再处理最终选区
        /// </summary>
        private static void OnSheetSelectionChange(object sh, Excel.Range target)
        {
            if (!_isActive) return;

            // Stop then Start restarts the full 250 ms wait, so only the selection that stays
            // unchanged for that long is processed.
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }

        private static void HighlightCurrentSelection()
        {
            if (_excelApp == null) return;

            bool screenWasUpdating = true;
            bool eventsWereEnabled = true;

            try
            {
                // The previous values are saved so the finally block can restore them. Turning
                // both off during the update hides intermediate redraws and keeps Excel from
                // raising events for the changes made here.
                screenWasUpdating = _excelApp.ScreenUpdating;
                eventsWereEnabled = _excelApp.EnableEvents;
                _excelApp.ScreenUpdating = false;
                _excelApp.EnableEvents = false;

                Excel.Worksheet sheet = _excelApp.ActiveSheet as Excel.Worksheet;
                Excel.Range sel = _excelApp.Selection as Excel.Range;
                // This early return, like any exception, still passes through finally, which
                // restores both settings.
                if (sheet == null || sel == null) return;

                int selRow1 = sel.Row;
                // Bounds are inclusive: a selection starting at row 2 with 2 rows gives selRow1 =
                // 2 and selRow2 = 3.
                int selRow2 = sel.Row + sel.Rows.Count - 1;
                int selCol1 = sel.Column;
                int selCol2 = sel.Column + sel.Columns.Count - 1;

                // Only the numbers are needed from here on, so the selection's COM wrapper is
                // released at once.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(sel);

                // 去重
                if (sheet.Name == _activeSheetName
                    && selRow1 == _lastRow1 && selRow2 == _lastRow2
                    && selCol1 == _lastCol1 && selCol2 == _lastCol2)
                    return;

                // The bounds are recorded before ApplyConditionalFormat runs, while
                // _activeSheetName is set only once both rules have been added.
                _lastRow1 = selRow1; _lastRow2 = selRow2;
                _lastCol1 = selCol1; _lastCol2 = selCol2;

                ApplyConditionalFormat(sheet, selRow1, selRow2, selCol1, selCol2);
            }
            catch
            {
                // 忽略异常
            }
            finally
            {
                try
                {
                    _excelApp.ScreenUpdating = screenWasUpdating;
                    _excelApp.EnableEvents = eventsWereEnabled;
                }
                catch { }
            }
        }

        /// <summary>
        /// 应用或更新高亮条件格式：选区所在行与所在列（选区本身除外）
        /// </summary>
        private static void ApplyConditionalFormat(Excel.Worksheet sheet,
            int selRow1, int selRow2, int selCol1, int selCol2)
        {
            try
            {
                // The old rules are deleted before the new ones are added, so each pass leaves
                // only the newest pair.
                RemoveConditionalFormatFromSheet(sheet);

                // ToOle packs the color in the BGR integer order that Interior.Color takes.
                int colorInt = System.Drawing.ColorTranslator.ToOle(_highlightColor);

                // 工作表有效范围（UsedRange，拿不到时取 200行×50列 兜底）
                int sheetMaxRow = 1;
                int sheetMaxCol = 1;
                try
                {
                    Excel.Range used = sheet.UsedRange;
                    sheetMaxRow = used.Row + used.Rows.Count - 1;
                    sheetMaxCol = used.Column + used.Columns.Count - 1;
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(used);
                }
                catch
                {
                    sheetMaxRow = 200;
                    sheetMaxCol = 50;
                }

                if (sheetMaxRow < selRow2) sheetMaxRow = selRow2;
                if (sheetMaxCol < selCol2) sheetMaxCol = selCol2;
                if (sheetMaxRow < 1) sheetMaxRow = 1;
                if (sheetMaxCol < 1) sheetMaxCol = 1;

                // ── 应用条件格式 ──
                //   条件1（整行）：行在选区内 且 列在选区外（覆盖左右两侧）
                //   条件2（整列）：列在选区内 且 行在选区外（覆盖上下两侧）
                Excel.FormatConditions conditions = sheet.Cells.FormatConditions;

                // For a selection of B2:C3 this yields =AND(ROW()>=2, ROW()<=3, OR(COLUMN()<2,
                // COLUMN()>3)), matching rows 2–3 left of B and right of C.
                string rule1 = string.Format(
                    "=AND(ROW()>={0}, ROW()<={1}, OR(COLUMN()<{2}, COLUMN()>{3}))",
                    selRow1, selRow2, selCol1, selCol2);
                Excel.FormatCondition cond1 = (Excel.FormatCondition)conditions.Add(
                    Excel.XlFormatConditionType.xlExpression,
                    Type.Missing, rule1, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                cond1.Interior.Color = colorInt;
                // Stops lower-priority conditions from being evaluated for cells this rule
                // matches.
                cond1.StopIfTrue = true;

                // The mirror of rule1 for the selected columns above and below the selection. Each
                // rule requires the other coordinate to lie outside the selection, so no cell
                // inside the selection is ever filled.
                string rule2 = string.Format(
                    "=AND(COLUMN()>={0}, COLUMN()<={1}, OR(ROW()<{2}, ROW()>{3}))",
                    selCol1, selCol2, selRow1, selRow2);
                Excel.FormatCondition cond2 = (Excel.FormatCondition)conditions.Add(
                    Excel.XlFormatConditionType.xlExpression,
                    Type.Missing, rule2, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                cond2.Interior.Color = colorInt;
                cond2.StopIfTrue = true;

                // Recorded only after both rules succeed; StopReading and the repeat check rely on
                // this name.
                _activeSheetName = sheet.Name;
            }
            catch
            {
                // 忽略异常
            }
        }

        /// <summary>
        /// 从工作表上移除高亮用的条件格式（最多两条）
        /// </summary>
        private static void RemoveConditionalFormatFromSheet(Excel.Worksheet sheet)
        {
            try
            {
                Excel.FormatConditions conditions = sheet.Cells.FormatConditions;
                // Deleting index 1 twice works because each Delete shifts the next condition into
                // index 1. With one condition only that one is deleted; with none, nothing is
                // touched.
                int count = conditions.Count;

                // 删除第 1 条（1-based），后面的条目会前移
                // 标准格式是2条（整行+整列），只有 1 条时也清理
                if (count >= 2)
                {
                    ((Excel.FormatCondition)conditions[1]).Delete();
                    ((Excel.FormatCondition)conditions[1]).Delete();
                }
                else if (count == 1)
                {
                    ((Excel.FormatCondition)conditions[1]).Delete();
                }
            }
            catch
            {
                // 条件格式可能已被移除或工作表被删除，忽略
            }
        }

        /// <summary>停止阅读模式时：只清除之前加过条件格式的那个工作表</summary>
        private static void RemoveConditionalFormats()
        {
            // A null sheet name means no rules have been added since Start, so there is nothing to
            // clear.
            if (_excelApp == null || _activeSheetName == null)
                return;

            bool screenWasUpdating = true;
            bool eventsWereEnabled = true;

            try
            {
                screenWasUpdating = _excelApp.ScreenUpdating;
                eventsWereEnabled = _excelApp.EnableEvents;
                _excelApp.ScreenUpdating = false;
                _excelApp.EnableEvents = false;

                // The sheet is found by name in the application's Worksheets. Each wrapper is
                // released whether it matches or not, and the loop stops at the first match.
                foreach (Excel.Worksheet ws in _excelApp.Worksheets)
                {
                    if (ws.Name == _activeSheetName)
                    {
                        RemoveConditionalFormatFromSheet(ws);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(ws);
                        break;
                    }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(ws);
                }
            }
            catch
            {
                // 工作表可能已被关闭
            }
            finally
            {
                try
                {
                    _excelApp.ScreenUpdating = screenWasUpdating;
                    _excelApp.EnableEvents = eventsWereEnabled;
                }
                catch { }
            }

            // Cleared even when the search failed, so a later call does not look for that sheet
            // again.
            _activeSheetName = null;
        }
    }
}
