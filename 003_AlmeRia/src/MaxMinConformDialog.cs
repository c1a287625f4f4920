/*
 * Two WinForms pieces for choosing how the largest and smallest values are highlighted.
 * MaxMinMarkDialog holds scope check boxes, max/min switches and four ColorPickerRow instances.
 * Pressing OK validates the choices and copies them into read-only result properties, which are
 * read after ShowDialog returns OK. ColorPickerRow pairs an owner-drawn color combo with a preview
 * panel and yields a Word BGR integer, with a ColorDialog-backed custom slot and an override set
 * through SetWdValue.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlmeRia
{
    // 专业审计简洁风 对话框，统一控件基础样式
    internal class MaxMinMarkDialog : Form
    {
        // ---------- UI ----------
        private CheckBox _chkByRow, _chkByCol, _chkAll, _chkSelection;
        private CheckBox _chkMax, _chkMin;
        /// <summary>
        /// Each row adds its own combo and preview to the group box it is given, so these fields
        /// are only handles for enabling and reading it.
        /// </summary>
        private ColorPickerRow _maxFill, _maxFont, _minFill, _minFont;
        private Button _btnOK, _btnCancel;

        // ---------- 结果 ----------
        public bool ByRow { get; private set; }
        /// <summary>
        /// The scope flags come from independent check boxes, so several can be true at once; every
        /// result stays at its default unless OK passes validation.
        /// </summary>
        public bool ByCol { get; private set; }
        public bool AllTable { get; private set; }
        public bool SelectedArea { get; private set; }
        public bool MarkMax { get; private set; }
        public bool MarkMin { get; private set; }

        /// <summary>结果：最大值填充色，BGR 整数（Word Range.Shading.BackgroundPatternColor 用法）。</summary>
        public int MaxFillWd { get; private set; }
        /// <summary>结果：最大值字体色，BGR 整数。</summary>
        public int MaxFontWd { get; private set; }
        /// <summary>结果：最小值填充色，BGR 整数。</summary>
        public int MinFillWd { get; private set; }
        /// <summary>结果：最小值字体色，BGR 整数。</summary>
        public int MinFontWd { get; private set; }

        public MaxMinMarkDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// By default the scope is by row and both max and min are marked. Max fill uses index 3,
        /// min fill uses index 6, and both fonts use index 0. Each max/min box enables or disables
        /// its two color rows. Enter runs the OK handler, and Esc returns Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            Font uiFont = new Font("Microsoft YaHei UI", 9F);
            Font boldFont = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);

            Text = "标示最大和最小值";
            ClientSize = new Size(420, 412);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = uiFont;
            BackColor = Color.FromArgb(245, 247, 250);

            // === 标示方式 ===
            var gbMethod = new GroupBox { Text = "标示方式", Location = new Point(14, 12), Size = new Size(392, 80), Font = uiFont };
            Controls.Add(gbMethod);
            _chkByRow = new CheckBox { Text = "按行标示", Location = new Point(14, 20), AutoSize = true, Checked = true, Font = uiFont };
            gbMethod.Controls.Add(_chkByRow);
            _chkByCol = new CheckBox { Text = "按列标示", Location = new Point(124, 20), AutoSize = true, Font = uiFont };
            gbMethod.Controls.Add(_chkByCol);
            _chkAll = new CheckBox { Text = "当前表全部数据", Location = new Point(238, 20), AutoSize = true, Font = uiFont };
            gbMethod.Controls.Add(_chkAll);
            _chkSelection = new CheckBox { Text = "当前选中区域", Location = new Point(14, 48), AutoSize = true, Font = uiFont };
            gbMethod.Controls.Add(_chkSelection);

            // === 最大值设置 ===
            var gbMax = new GroupBox { Text = "最大值设置", Location = new Point(14, 104), Size = new Size(392, 116), Font = uiFont };
            Controls.Add(gbMax);
            _chkMax = new CheckBox { Text = "标示最大值", Location = new Point(14, 22), Size = new Size(150, 22), Checked = true, Font = uiFont };
            _chkMax.CheckedChanged += (s, e) => { _maxFill.Enabled = _chkMax.Checked; _maxFont.Enabled = _chkMax.Checked; };
            gbMax.Controls.Add(_chkMax);
            gbMax.Controls.Add(new Label { Text = "填充颜色：", Location = new Point(14, 54), Size = new Size(70, 22), Font = uiFont, TextAlign = ContentAlignment.MiddleLeft });
            _maxFill = new ColorPickerRow(gbMax, 88, 52, 3); // 3 = 红色
            gbMax.Controls.Add(new Label { Text = "字体颜色：", Location = new Point(14, 86), Size = new Size(70, 22), Font = uiFont, TextAlign = ContentAlignment.MiddleLeft });
            _maxFont = new ColorPickerRow(gbMax, 88, 84, 0);  // 0 = 黑色

            // === 最小值设置 ===
            var gbMin = new GroupBox { Text = "最小值设置", Location = new Point(14, 232), Size = new Size(392, 116), Font = uiFont };
            Controls.Add(gbMin);
            _chkMin = new CheckBox { Text = "标示最小值", Location = new Point(14, 22), Size = new Size(150, 22), Checked = true, Font = uiFont };
            _chkMin.CheckedChanged += (s, e) => { _minFill.Enabled = _chkMin.Checked; _minFont.Enabled = _chkMin.Checked; };
            gbMin.Controls.Add(_chkMin);
            gbMin.Controls.Add(new Label { Text = "填充颜色：", Location = new Point(14, 54), Size = new Size(70, 22), Font = uiFont, TextAlign = ContentAlignment.MiddleLeft });
            _minFill = new ColorPickerRow(gbMin, 88, 52, 6); // 6 = 绿色
            gbMin.Controls.Add(new Label { Text = "字体颜色：", Location = new Point(14, 86), Size = new Size(70, 22), Font = uiFont, TextAlign = ContentAlignment.MiddleLeft });
            _minFont = new ColorPickerRow(gbMin, 88, 84, 0);  // 0 = 黑色

            // === 分隔线 + 按钮 ===
            Controls.Add(new Panel { Location = new Point(0, 360), Size = new Size(420, 1), BackColor = Color.FromArgb(224, 228, 232) });

            _btnOK = new Button
            {
                Text = "确定",
                Location = new Point(112, 370),
                Size = new Size(88, 30),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = boldFont,
                Cursor = Cursors.Hand
            };
            _btnOK.FlatAppearance.BorderSize = 0;
            _btnOK.Click += BtnOK_Click;
            Controls.Add(_btnOK);

            _btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(208, 370),
                Size = new Size(88, 30),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = uiFont,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(205, 210, 216);
            Controls.Add(_btnCancel);

            AcceptButton = _btnOK;
            CancelButton = _btnCancel;
            ActiveControl = _btnOK;
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Both checks run before any property is assigned, so a rejected click leaves the
            // dialog open with earlier results untouched.
            if (!_chkByRow.Checked && !_chkByCol.Checked && !_chkAll.Checked && !_chkSelection.Checked)
            {
                MessageBox.Show("请至少勾选一种标示方式（按行、按列、当前表全部数据或当前选中区域）。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!_chkMax.Checked && !_chkMin.Checked)
            {
                MessageBox.Show("请至少勾选标示最大值或最小值其中一项。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ByRow = _chkByRow.Checked;
            ByCol = _chkByCol.Checked;
            AllTable = _chkAll.Checked;
            SelectedArea = _chkSelection.Checked;
            MarkMax = _chkMax.Checked;
            MarkMin = _chkMin.Checked;
            MaxFillWd = _maxFill.WdValue;
            MaxFontWd = _maxFont.WdValue;
            MinFillWd = _minFill.WdValue;
            MinFontWd = _minFont.WdValue;
            // OK tells the caller that the properties just assigned are valid.
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// 颜色选择行：ComboBox 自绘颜色小方块 + 预览 Panel，颜色直接选取。
    /// 选中“自定义颜色…”项或点击预览会弹出系统 ColorDialog。
    /// </summary>
    internal class ColorPickerRow
    {
        // (名称, 颜色值) - 显示顺序
        private static readonly string[] ColorNames = new[]
        {
            "黑色", "白色", "深红", "红色", "橙色", "黄色", "绿色", "蓝色", "深蓝", "紫色", "灰色"
        };
        /// <summary>
        /// Parallel to ColorNames by index, eleven entries each; the combo index after the last one
        /// is the custom item.
        /// </summary>
        private static readonly Color[] ColorValues = new[]
        {
            Color.Black, Color.White, Color.FromArgb(0xC0, 0x00, 0x00), Color.Red, Color.FromArgb(0xFF, 0x99, 0x00),
            Color.FromArgb(0xFF, 0xC0, 0x00), Color.FromArgb(0x00, 0x99, 0x44), Color.FromArgb(0x00, 0x70, 0xC0),
            Color.FromArgb(0x00, 0x20, 0x60), Color.FromArgb(0x70, 0x30, 0xA0), Color.FromArgb(0x80, 0x80, 0x80)
        };

        private readonly ComboBox _cbo;
        private readonly Panel _pnl;
        /// <summary>
        /// Set while code changes SelectedIndex itself, so Cbo_SelectedIndexChanged ignores that
        /// change and opens no ColorDialog.
        /// </summary>
        private bool _updating;

        // 自定义颜色：用户在调色器中选取的颜色
        private Color _customColor = Color.FromArgb(0xFF, 0x00, 0x00);

        /// <summary>
        /// Added after the predefined names, so its combo index equals ColorNames.Length.
        /// </summary>
        private const string CustomColorText = "自定义颜色…";

        public ColorPickerRow(Control parent, int x, int y, int defaultIndex)
        {
            _cbo = new ComboBox
            {
                Location = new Point(x, y),
                Size = new Size(160, 23),
                DropDownStyle = ComboBoxStyle.DropDownList,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 20,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            _cbo.Items.AddRange(ColorNames);
            _cbo.Items.Add(CustomColorText);
            // defaultIndex must be a predefined index, since it also picks the preview color; it
            // is set before the handlers attach, so it fires no selection handler.
            _cbo.SelectedIndex = defaultIndex;
            _cbo.DrawItem += Cbo_DrawItem;
            _cbo.SelectedIndexChanged += Cbo_SelectedIndexChanged;
            parent.Controls.Add(_cbo);

            _pnl = new Panel
            {
                Location = new Point(x + 168, y),
                Size = new Size(40, 23),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = ColorValues[defaultIndex],
                Cursor = Cursors.Hand
            };
            // 预览点击 → 弹出调色器，然后显示在"自定义颜色"项
            _pnl.Click += (s, e) =>
            {
                if (!_pnl.Enabled) return;
                _wdOverride = null;
                // Guarding the index switch stops the handler from opening a second ColorDialog.
                _updating = true;
                _cbo.SelectedIndex = ColorNames.Length; // [自定义颜色]
                _updating = false;
                PickCustomColor(_cbo.FindForm());
            };
            parent.Controls.Add(_pnl);
        }

        private void Cbo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updating) return;
            _wdOverride = null;
            // If the user cancels the dialog, the previous custom color (red at first) is kept.
            if (_cbo.SelectedIndex == ColorNames.Length) // [自定义颜色]
            {
                PickCustomColor(_cbo.FindForm());
            }
            _pnl.BackColor = CurrentColor;
        }

        private void PickCustomColor(Form owner)
        {
            using (var dlg = new ColorDialog
            {
                FullOpen = true,
                AnyColor = true,
                Color = _customColor
            })
            {
                if (dlg.ShowDialog(owner) == DialogResult.OK)
                    _customColor = dlg.Color;
            }
            _pnl.BackColor = CurrentColor;
        }

        private void Cbo_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when there is no item to draw.
            if (e.Index < 0) return;
            e.DrawBackground();
            string text = _cbo.Items[e.Index].ToString();
            var bounds = e.Bounds;
            // Only predefined items get a swatch; the custom item is text at the same 32-pixel
            // indent.
            if (e.Index < ColorValues.Length)
            {
                // 预定义颜色项：左侧画颜色小方块
                var swatchRect = new Rectangle(bounds.X + 3, bounds.Y + 3, 24, bounds.Height - 6);
                using (var brush = new SolidBrush(ColorValues[e.Index]))
                    e.Graphics.FillRectangle(brush, swatchRect);
                e.Graphics.DrawRectangle(Pens.Gray, swatchRect);
            }
            var textRect = new Rectangle(bounds.X + 32, bounds.Y, bounds.Width - 32, bounds.Height);
            TextRenderer.DrawText(e.Graphics, text, _cbo.Font, textRect, e.ForeColor, TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }

        public bool Enabled
        {
            get => _cbo.Enabled;
            set { _cbo.Enabled = value; _pnl.Enabled = value; }
        }

        // 由 SetWdValue 设置的覆盖值 (Word BGR 整数，如 255 = 红色)
        private int? _wdOverride;

        public int WdValue
        {
            get
            {
                // An override from SetWdValue wins until the user picks again, since both
                // selection paths clear it.
                if (_wdOverride.HasValue) return _wdOverride.Value;
                var c = CurrentColor;
                // Red goes in the low byte: Color.Red gives 255, and the blue entry
                // (0x00,0x70,0xC0) gives 0xC07000, that is 12611584.
                return c.R | (c.G << 8) | (c.B << 16);
            }
        }

        /// <summary>设置控件为指定的 Word BGR 颜色值（支持任意颜色）。</summary>
        public void SetWdValue(int wd)
        {
            _wdOverride = wd;
            // Unpacks the layout WdValue builds: 255 gives R=255, G=0, B=0, matching the
            // predefined red.
            var c = Color.FromArgb(wd & 0xFF, (wd >> 8) & 0xFF, (wd >> 16) & 0xFF);
            // 先尝试匹配预定义颜色
            int found = -1;
            for (int i = 0; i < ColorValues.Length; i++)
            {
                // Both sides have full alpha, so equal RGB values compare equal.
                if (ColorValues[i].ToArgb() == c.ToArgb()) { found = i; break; }
            }
            _updating = true;
            if (found >= 0)
            {
                _cbo.SelectedIndex = found;
            }
            else
            {
                // 不在预定义列表中 → 显示为自定义颜色
                _customColor = c;
                _cbo.SelectedIndex = ColorNames.Length; // [自定义颜色]
            }
            _updating = false;
            _pnl.BackColor = c;
        }

        private Color CurrentColor
        {
            get
            {
                int idx = _cbo.SelectedIndex;
                if (idx >= 0 && idx < ColorValues.Length)
                    return ColorValues[idx];
                // Index -1 also falls back to the custom color.
                return _customColor; // [自定义颜色] 或 -1
            }
        }
    }
}
