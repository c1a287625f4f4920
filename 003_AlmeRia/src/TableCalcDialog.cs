/*
 * A modal dialog that collects the settings for a table calculation: sum or product, a unit
 * divisor, a thousand separator, decimal places, and how the result looks (alignment, bold, font
 * color, fill color). InitializeComponent builds and wires every control. The public properties
 * are filled only when OK passes validation, and then DialogResult becomes OK. Each color comes
 * either from a ten-entry palette or from a custom color picked in a ColorDialog, and the last
 * combo item stands for the custom color. Two guard flags stop event handlers from re-entering
 * each other.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlmeRia
{
    /// <summary>
    /// 表格运算设置对话框：运算类型、数值格式、结果显示样式与颜色。
    /// </summary>
    internal class TableCalcDialog : Form
    {
        CheckBox _chkSum, _chkProduct;
        ComboBox _cboUnit;
        CheckBox _chkThousand;
        NumericUpDown _numDecimals;
        RadioButton _rbCenter, _rbLeft, _rbRight, _rbJustify;
        CheckBox _chkBold, _chkColor;
        ComboBox _cboColor;
        Panel _pnlColor;
        CheckBox _chkFill;
        ComboBox _cboFillColor;
        Panel _pnlFillColor;
        Button _btnOK, _btnCancel;
        /// <summary>
        /// Set while one operation handler unchecks the other box, so the handler that this change
        /// triggers returns at once instead of recursing.
        /// </summary>
        bool _updating;
        /// <summary>
        /// Lets a panel click select the custom item without that combo's SelectedIndexChanged also
        /// opening the picker, so the picker opens only once.
        /// </summary>
        bool _colorUpdating;
        /// <summary>
        /// The last custom colors chosen, returned whenever the custom item is selected; they start
        /// equal to the palette's red and yellow entries.
        /// </summary>
        Color _customColor = Color.FromArgb(255, 0, 0);
        Color _customFillColor = Color.FromArgb(255, 255, 0);
        const string CustomColorText = "自定义颜色…";

        /// <summary>求和运算。</summary>
        public bool Sum { get; private set; }
        /// <summary>求积运算。</summary>
        public bool Product { get; private set; }
        /// <summary>数值单位除数，如 "千元"=1000。</summary>
        public double UnitDivisor { get; private set; }
        /// <summary>是否启用千位分隔符。</summary>
        public bool UseThousandSeparator { get; private set; }
        /// <summary>保留小数位数。</summary>
        public int Decimals { get; private set; }
        /// <summary>结果单元格对齐：0=靠左 1=居中 2=靠右 3=两端对齐。</summary>
        public int Align { get; private set; }
        /// <summary>结果是否加粗。</summary>
        public bool Bold { get; private set; }
        /// <summary>结果是否设置字体颜色。</summary>
        public bool MarkColor { get; private set; }
        /// <summary>字体颜色（wdColor 值）。</summary>
        public int MarkColorWdValue { get; private set; }
        /// <summary>结果是否设置单元格填充色。</summary>
        public bool FillColor { get; private set; }
        /// <summary>填充颜色（wdColor 值）。</summary>
        public int FillColorWdValue { get; private set; }

        /// <summary>
        /// Parallel arrays indexed by the unit combo's selection, e.g. index 2 "万元" gives a divisor
        /// of 10000.
        /// </summary>
        static readonly string[] UnitNames = { "元", "千元", "万元", "十万", "百万", "千万", "亿", "十亿", "百亿", "千亿" };
        static readonly double[] UnitDivisors = { 1, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000, 10000000000, 100000000000 };
        /// <summary>
        /// Parallel to NormalColors; each color combo appends one extra item after these, so index
        /// NormalColorNames.Length (10) means custom.
        /// </summary>
        static readonly string[] NormalColorNames =
        {
            "黑色", "深红", "红色", "橙色", "黄色", "绿色", "蓝色", "深蓝", "紫色", "灰色"
        };
        static readonly Color[] NormalColors =
        {
            Color.Black,
            Color.FromArgb(192, 0, 0),
            Color.FromArgb(255, 0, 0),
            Color.FromArgb(255, 153, 0),
            Color.FromArgb(255, 192, 0),
            Color.FromArgb(0, 153, 68),
            Color.FromArgb(0, 112, 192),
            Color.FromArgb(0, 32, 96),
            Color.FromArgb(112, 48, 160),
            Color.FromArgb(128, 128, 128)
        };

        /// <summary>
        /// 构造函数。
        /// </summary>
        public TableCalcDialog()
        {
            InitializeComponent();
        }

        void InitializeComponent()
        {
            Font normalFont = new Font("Microsoft YaHei UI", 9F);
            Font boldFont = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            Text = "表格运算";
            ClientSize = new Size(420, 424);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = normalFont;
            BackColor = Color.FromArgb(245, 247, 250);

            GroupBox grpOp = new GroupBox { Text = "运算类型", Location = new Point(14, 12), Size = new Size(392, 92), Font = normalFont };
            Controls.Add(grpOp);
            _chkSum = new CheckBox { Text = "求和", Location = new Point(14, 24), Size = new Size(90, 22), Checked = true, Font = normalFont };
            grpOp.Controls.Add(_chkSum);
            _chkProduct = new CheckBox { Text = "求积", Location = new Point(116, 24), Size = new Size(90, 22), Checked = false, Font = normalFont };
            grpOp.Controls.Add(_chkProduct);
            grpOp.Controls.Add(new Label { Text = "单位：", Location = new Point(14, 56), Size = new Size(46, 22), Font = normalFont, TextAlign = ContentAlignment.MiddleLeft });
            _cboUnit = new ComboBox { Location = new Point(62, 54), Size = new Size(180, 23), DropDownStyle = ComboBoxStyle.DropDownList, Font = normalFont };
            _cboUnit.Items.AddRange(UnitNames);
            _cboUnit.SelectedIndex = 0;
            grpOp.Controls.Add(_cboUnit);

            GroupBox grpFmt = new GroupBox { Text = "数值格式", Location = new Point(14, 114), Size = new Size(392, 84), Font = normalFont };
            Controls.Add(grpFmt);
            _chkThousand = new CheckBox { Text = "使用千位分隔符", Location = new Point(14, 24), Size = new Size(200, 22), Checked = true, Font = normalFont };
            grpFmt.Controls.Add(_chkThousand);
            grpFmt.Controls.Add(new Label { Text = "保留小数位数：", Location = new Point(14, 54), Size = new Size(110, 22), Font = normalFont, TextAlign = ContentAlignment.MiddleLeft });
            _numDecimals = new NumericUpDown { Location = new Point(128, 52), Size = new Size(70, 23), Minimum = 0, Maximum = 10, Increment = 1, Value = 2, Font = normalFont };
            grpFmt.Controls.Add(_numDecimals);
            grpFmt.Controls.Add(new Label { Text = "位", Location = new Point(204, 54), Size = new Size(20, 22), Font = normalFont, ForeColor = Color.FromArgb(96, 106, 116), TextAlign = ContentAlignment.MiddleLeft });

            GroupBox grpFmt2 = new GroupBox { Text = "结果显示", Location = new Point(14, 208), Size = new Size(392, 168), Font = normalFont };
            Controls.Add(grpFmt2);

            grpFmt2.Controls.Add(new Label { Text = "对齐方式：", Location = new Point(14, 24), Size = new Size(66, 22), Font = normalFont, TextAlign = ContentAlignment.MiddleLeft });
            _rbCenter = new RadioButton { Text = "居中", Location = new Point(84, 24), Size = new Size(56, 22), Checked = true, Font = normalFont };
            grpFmt2.Controls.Add(_rbCenter);
            _rbLeft = new RadioButton { Text = "靠左", Location = new Point(144, 24), Size = new Size(56, 22), Font = normalFont };
            grpFmt2.Controls.Add(_rbLeft);
            _rbRight = new RadioButton { Text = "靠右", Location = new Point(204, 24), Size = new Size(56, 22), Font = normalFont };
            grpFmt2.Controls.Add(_rbRight);
            _rbJustify = new RadioButton { Text = "两端对齐", Location = new Point(264, 24), Size = new Size(90, 22), Font = normalFont };
            grpFmt2.Controls.Add(_rbJustify);

            _chkBold = new CheckBox { Text = "加粗", Location = new Point(14, 54), Size = new Size(100, 22), Font = normalFont };
            grpFmt2.Controls.Add(_chkBold);

            _chkColor = new CheckBox { Text = "字体颜色", Location = new Point(14, 84), Size = new Size(90, 22), Font = normalFont };
            grpFmt2.Controls.Add(_chkColor);
            _cboColor = new ComboBox { Location = new Point(110, 82), Size = new Size(150, 23), DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 20, Enabled = false, Font = normalFont };
            _cboColor.Items.AddRange(NormalColorNames);
            _cboColor.Items.Add(CustomColorText);
            _cboColor.SelectedIndex = 2; // 红色
            _cboColor.DrawItem += CboColor_DrawItem;
            _cboColor.SelectedIndexChanged += CboColor_SelectedIndexChanged;
            grpFmt2.Controls.Add(_cboColor);
            _pnlColor = new Panel { Location = new Point(268, 82), Size = new Size(40, 23), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(255, 0, 0), Enabled = false };
            _pnlColor.Click += PnlColor_Click;
            grpFmt2.Controls.Add(_pnlColor);

            _chkFill = new CheckBox { Text = "填充颜色", Location = new Point(14, 116), Size = new Size(90, 22), Font = normalFont };
            grpFmt2.Controls.Add(_chkFill);
            _cboFillColor = new ComboBox { Location = new Point(110, 114), Size = new Size(150, 23), DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 20, Enabled = false, Font = normalFont };
            _cboFillColor.Items.AddRange(NormalColorNames);
            _cboFillColor.Items.Add(CustomColorText);
            _cboFillColor.SelectedIndex = 4; // 黄色
            _cboFillColor.DrawItem += CboColor_DrawItem;
            _cboFillColor.SelectedIndexChanged += CboFillColor_SelectedIndexChanged;
            grpFmt2.Controls.Add(_cboFillColor);
            _pnlFillColor = new Panel { Location = new Point(268, 114), Size = new Size(40, 23), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(255, 255, 0), Enabled = false };
            _pnlFillColor.Click += PnlFillColor_Click;
            grpFmt2.Controls.Add(_pnlFillColor);

            _chkColor.CheckedChanged += (s, e) => { _cboColor.Enabled = _chkColor.Checked; _pnlColor.Enabled = _chkColor.Checked; };
            _chkFill.CheckedChanged += (s, e) => { _cboFillColor.Enabled = _chkFill.Checked; _pnlFillColor.Enabled = _chkFill.Checked; };

            Panel bottomLine = new Panel { Location = new Point(0, 384), Size = new Size(420, 1), BackColor = Color.FromArgb(224, 228, 232) };
            Controls.Add(bottomLine);
            _btnOK = new Button { Text = "确定", Location = new Point(118, 394), Size = new Size(88, 30), BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = boldFont, Cursor = Cursors.Hand };
            _btnOK.FlatAppearance.BorderSize = 0;
            _btnOK.Click += BtnOK_Click;
            Controls.Add(_btnOK);
            _btnCancel = new Button { Text = "取消", Location = new Point(214, 394), Size = new Size(88, 30), BackColor = Color.White, FlatStyle = FlatStyle.Flat, Font = normalFont, Cursor = Cursors.Hand, DialogResult = DialogResult.Cancel };
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(205, 210, 216);
            Controls.Add(_btnCancel);
            AcceptButton = _btnOK;
            CancelButton = _btnCancel;
            ActiveControl = _btnOK;

            // 求和和求积互斥
            _chkSum.CheckedChanged += ChkSum_CheckedChanged;
            _chkProduct.CheckedChanged += ChkProduct_CheckedChanged;
        }

        /// <summary>
        /// Only checking a box clears the other one; unchecking does nothing, so both can end up
        /// unchecked, which BtnOK_Click rejects.
        /// </summary>
        void ChkSum_CheckedChanged(object sender, EventArgs e)
        {
            if (_updating) return;
            if (!_chkSum.Checked) return;
            _updating = true;
            _chkProduct.Checked = false;
            _updating = false;
        }

        void ChkProduct_CheckedChanged(object sender, EventArgs e)
        {
            if (_updating) return;
            if (!_chkProduct.Checked) return;
            _updating = true;
            _chkSum.Checked = false;
            _updating = false;
        }

        /// <summary>
        /// Indices 0–9 read the palette; index 10 (custom) or -1 (no selection) fall back to
        /// _customColor.
        /// </summary>
        Color CurrentColor
        {
            get
            {
                int idx = _cboColor.SelectedIndex;
                if (idx >= 0 && idx < NormalColors.Length)
                    return NormalColors[idx];
                return _customColor;
            }
        }

        Color CurrentFillColor
        {
            get
            {
                int idx = _cboFillColor.SelectedIndex;
                if (idx >= 0 && idx < NormalColors.Length)
                    return NormalColors[idx];
                return _customFillColor;
            }
        }

        /// <summary>
        /// 自绘颜色下拉项：色块 + 颜色名称。
        /// </summary>
        void CboColor_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index < 0)
                return;
            ComboBox cbo = (ComboBox)sender;
            string text = cbo.Items[e.Index].ToString();
            Rectangle bounds = e.Bounds;
            // Centers the text vertically, e.g. an item height of 20 and a font height of 17 give
            // an offset of (20-17)/2+1 = 2.
            int textY = bounds.Y + (bounds.Height - e.Font.Height) / 2 + 1;
            // Palette items get a gray-bordered 26px swatch inset 3px top and bottom, with the
            // name placed after it; the custom item draws only its text.
            if (e.Index < NormalColors.Length)
            {
                Rectangle swatch = new Rectangle(bounds.X + 4, bounds.Y + 3, 26, bounds.Height - 6);
                using (SolidBrush brush = new SolidBrush(NormalColors[e.Index]))
                {
                    e.Graphics.FillRectangle(brush, swatch);
                }
                e.Graphics.DrawRectangle(Pens.Gray, swatch);
                TextRenderer.DrawText(e.Graphics, text, e.Font, new Point(swatch.Right + 8, textY), e.ForeColor);
            }
            else
            {
                TextRenderer.DrawText(e.Graphics, text, e.Font, new Point(bounds.X + 6, textY), e.ForeColor);
            }
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Selecting the custom item opens the picker; the preview panel is refreshed either way.
        /// </summary>
        void CboColor_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_colorUpdating) return;
            if (_cboColor.SelectedIndex == NormalColorNames.Length)
                PickCustomColor();
            _pnlColor.BackColor = CurrentColor;
        }

        /// <summary>
        /// Selects the custom item while the guard is set, so the combo handler returns early, and
        /// then opens the picker directly.
        /// </summary>
        void PnlColor_Click(object sender, EventArgs e)
        {
            _colorUpdating = true;
            _cboColor.SelectedIndex = NormalColorNames.Length;
            _colorUpdating = false;
            PickCustomColor();
        }

        /// <summary>
        /// 弹出调色板选择自定义颜色。
        /// </summary>
        void PickCustomColor()
        {
            // The picker starts on the previous custom color; on cancel that color is kept, so the
            // panel keeps showing it.
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.FullOpen = true;
                dlg.AnyColor = true;
                dlg.Color = _customColor;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _customColor = dlg.Color;
            }
            _pnlColor.BackColor = CurrentColor;
        }

        void CboFillColor_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_colorUpdating) return;
            if (_cboFillColor.SelectedIndex == NormalColorNames.Length)
                PickCustomFillColor();
            _pnlFillColor.BackColor = CurrentFillColor;
        }

        void PnlFillColor_Click(object sender, EventArgs e)
        {
            _colorUpdating = true;
            _cboFillColor.SelectedIndex = NormalColorNames.Length;
            _colorUpdating = false;
            PickCustomFillColor();
        }

        /// <summary>
        /// Same flow as PickCustomColor, but it reads and updates the fill color and its panel.
        /// </summary>
        void PickCustomFillColor()
        {
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.FullOpen = true;
                dlg.AnyColor = true;
                dlg.Color = _customFillColor;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _customFillColor = dlg.Color;
            }
            _pnlFillColor.BackColor = CurrentFillColor;
        }

        void BtnOK_Click(object sender, EventArgs e)
        {
            // On failure the form stays open and the properties keep their defaults.
            if (!_chkSum.Checked && !_chkProduct.Checked)
            {
                MessageBox.Show("请至少勾选一项运算类型。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            Sum = _chkSum.Checked;
            Product = _chkProduct.Checked;
            // Math.Max maps an index of -1 (no selection) to the first unit, whose divisor is 1.
            UnitDivisor = UnitDivisors[Math.Max(0, _cboUnit.SelectedIndex)];
            UseThousandSeparator = _chkThousand.Checked;
            Decimals = (int)_numDecimals.Value;
            // Center is the fallback value 1, which matches the radio button checked by default.
            Align = _rbLeft.Checked ? 0 : (_rbRight.Checked ? 2 : (_rbJustify.Checked ? 3 : 1));
            Bold = _chkBold.Checked;
            MarkColor = _chkColor.Checked;
            // Both color values are computed even when their checkbox is off; MarkColor and
            // FillColor tell the caller whether to use them.
            Color c = CurrentColor;
            // Packs RGB with red in the low byte, e.g. orange (255,153,0) gives 255 | 153<<8 =
            // 39423.
            MarkColorWdValue = c.R | (c.G << 8) | (c.B << 16);
            FillColor = _chkFill.Checked;
            Color fc = CurrentFillColor;
            FillColorWdValue = fc.R | (fc.G << 8) | (fc.B << 16);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
