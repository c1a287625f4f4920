/*
 * Modal WinForms dialog that collects the options for numbering table cells: style, direction,
 * start value, header skipping, scope and alignment. InitializeComponent builds every control, and
 * changes to the style, start value, direction or scope refresh a live preview drawn with the
 * static FormatNumber. The two direction checkboxes behave as one exclusive pair, kept consistent
 * through the _updating guard. The public properties are set only in the OK handler, so callers
 * read them after ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace AlmeRia
{
    /// <summary>
    /// 批量生成表格编号对话框
    /// 样式(含中文数字) + 方向 + 起始值 + 跳过表头 + 全部表格/当前表格
    /// </summary>
    internal class TableNumberingDialog : Form
    {
        /// <summary>
        /// Item order must match the case numbers in FormatNumber: index 0 falls to its default
        /// Arabic branch and index 10 is the heavenly-stem branch.
        /// </summary>
        private static readonly string[] StyleItems = new string[]
        {
            "1, 2, 3, …（阿拉伯数字）",
            "01, 02, 03, …（两位补零）",
            "001, 002, 003, …（三位补零）",
            "一, 二, 三, …（中文数字）",
            "壹, 贰, 叁, …（中文大写）",
            "①, ②, ③, …（带圈数字）",
            "⑴, ⑵, ⑶, …（括号数字）",
            "Ⅰ, Ⅱ, Ⅲ, …（罗马数字）",
            "A, B, C, …（大写字母）",
            "a, b, c, …（小写字母）",
            "甲, 乙, 丙, …（天干序号）"
        };

        private ComboBox _cboStyle;
        private CheckBox _chkHorizontal, _chkVertical;
        private NumericUpDown _numStart;
        private CheckBox _chkSkipHeader, _chkAllTables;
        private Button _btnOK, _btnCancel;

        // 排版对齐单选
        private RadioButton _rbCenter, _rbLeft, _rbRight, _rbJustify;

        /// <summary>起始编号值</summary>
        public int StartValue { get; private set; }
        /// <summary>选中的样式索引 (0-10)</summary>
        public int StyleIndex { get; private set; }
        /// <summary>true=横向从左往右，false=纵向从上往下</summary>
        public bool Horizontal { get; private set; }
        /// <summary>跳过表头（首行/首列不分配编号）</summary>
        public bool SkipHeader { get; private set; }
        /// <summary>true=对整篇文档所有表格编号，false=仅当前光标表格</summary>
        public bool AllTables { get; private set; }
        /// <summary>对齐方式索引: 0=左 1=居中 2=右 3=两端</summary>
        public int Align { get; private set; }

        private Label _lblPreview;
        /// <summary>
        /// Re-entrancy guard: a direction handler sets the other checkbox, and that raises the
        /// other handler, which must return at once.
        /// </summary>
        private bool _updating;

        public TableNumberingDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Font fontNormal = new Font("Microsoft YaHei UI", 9);
            Font fontBold   = new Font("Microsoft YaHei UI", 9, FontStyle.Bold);

            Text = "批量生成表格编号";
            ClientSize = new Size(400, 386);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = fontNormal;
            BackColor = Color.FromArgb(245, 247, 250);

            GroupBox grpStyle = new GroupBox
            {
                Text = "序号样式",
                Location = new Point(14, 12),
                Size = new Size(372, 60),
                Font = fontNormal
            };
            this.Controls.Add(grpStyle);
            grpStyle.Controls.Add(new Label
            {
                Text = "样式：",
                Location = new Point(14, 25),
                Size = new Size(50, 22),
                Font = fontNormal,
                TextAlign = ContentAlignment.MiddleLeft
            });
            _cboStyle = new ComboBox
            {
                Location = new Point(70, 23),
                Size = new Size(288, 23),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = fontNormal
            };
            _cboStyle.Items.AddRange(StyleItems);
            _cboStyle.SelectedIndex = 0;
            _cboStyle.SelectedIndexChanged += (s, e) => UpdatePreview();
            grpStyle.Controls.Add(_cboStyle);

            GroupBox grpDirection = new GroupBox
            {
                Text = "编号方向",
                Location = new Point(14, 84),
                Size = new Size(372, 52),
                Font = fontNormal
            };
            this.Controls.Add(grpDirection);
            _chkHorizontal = new CheckBox
            {
                Text = "横向（从左往右）",
                Location = new Point(14, 18),
                Size = new Size(170, 22),
                Font = fontNormal
            };
            _chkHorizontal.CheckedChanged += ChkHorizontal_CheckedChanged;
            grpDirection.Controls.Add(_chkHorizontal);

            _chkVertical = new CheckBox
            {
                Text = "纵向（从上往下）",
                Location = new Point(190, 18),
                Size = new Size(170, 22),
                Checked = true,
                Font = fontNormal
            };
            _chkVertical.CheckedChanged += ChkVertical_CheckedChanged;
            grpDirection.Controls.Add(_chkVertical);

            GroupBox grpSettings = new GroupBox
            {
                Text = "编号设置",
                Location = new Point(14, 148),
                Size = new Size(372, 174),
                Font = fontNormal
            };
            this.Controls.Add(grpSettings);

            grpSettings.Controls.Add(new Label
            {
                Text = "起始编号：",
                Location = new Point(14, 26),
                Size = new Size(80, 22),
                Font = fontNormal,
                TextAlign = ContentAlignment.MiddleLeft
            });
            _numStart = new NumericUpDown
            {
                Location = new Point(98, 24),
                Size = new Size(70, 23),
                Minimum = 1,
                Maximum = 99999,
                Increment = 1,
                Value = 1,
                Font = fontNormal
            };
            _numStart.ValueChanged += (s, e) => UpdatePreview();
            grpSettings.Controls.Add(_numStart);

            _chkSkipHeader = new CheckBox
            {
                Text = "跳过表头（首行/首列不编号）",
                Location = new Point(14, 56),
                Size = new Size(290, 22),
                Checked = true,
                Enabled = false,
                Font = fontNormal
            };
            grpSettings.Controls.Add(_chkSkipHeader);

            _chkAllTables = new CheckBox
            {
                Text = "对当前文档所有表格编号（每张表从起始编号重新开始）",
                Location = new Point(14, 82),
                Size = new Size(344, 22),
                Font = fontNormal
            };
            _chkAllTables.CheckedChanged += (s, e) =>
            {
                _chkSkipHeader.Enabled = _chkAllTables.Checked;
                UpdatePreview();
            };
            grpSettings.Controls.Add(_chkAllTables);

            // 排版对齐（放入"编号设置"框内）
            grpSettings.Controls.Add(new Label
            {
                Text = "对齐方式：",
                Location = new Point(14, 110),
                Size = new Size(70, 22),
                Font = fontNormal,
                TextAlign = ContentAlignment.MiddleLeft
            });
            _rbCenter = new RadioButton
            {
                Text = "居中",
                Location = new Point(88, 110),
                Size = new Size(56, 22),
                Checked = true,
                Font = fontNormal
            };
            grpSettings.Controls.Add(_rbCenter);
            _rbLeft = new RadioButton
            {
                Text = "靠左",
                Location = new Point(146, 110),
                Size = new Size(56, 22),
                Font = fontNormal
            };
            grpSettings.Controls.Add(_rbLeft);
            _rbRight = new RadioButton
            {
                Text = "靠右",
                Location = new Point(204, 110),
                Size = new Size(56, 22),
                Font = fontNormal
            };
            grpSettings.Controls.Add(_rbRight);
            _rbJustify = new RadioButton
            {
                Text = "两端对齐",
                Location = new Point(262, 110),
                Size = new Size(82, 22),
                Font = fontNormal
            };
            grpSettings.Controls.Add(_rbJustify);

            grpSettings.Controls.Add(new Label
            {
                Text = "预览：",
                Location = new Point(14, 138),
                Size = new Size(50, 22),
                Font = fontNormal,
                TextAlign = ContentAlignment.MiddleLeft
            });
            _lblPreview = new Label
            {
                Text = "",
                Location = new Point(70, 138),
                Size = new Size(288, 22),
                Font = fontBold,
                ForeColor = Color.FromArgb(0, 120, 215),
                TextAlign = ContentAlignment.MiddleLeft
            };
            grpSettings.Controls.Add(_lblPreview);

            // 底部分隔线 + 按钮
            Panel divider = new Panel
            {
                Location = new Point(0, 334),
                Size = new Size(400, 1),
                BackColor = Color.FromArgb(224, 228, 232)
            };
            this.Controls.Add(divider);

            _btnOK = new Button
            {
                Text = "确定",
                Location = new Point(108, 344),
                Size = new Size(88, 30),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = fontBold,
                Cursor = Cursors.Hand
            };
            _btnOK.FlatAppearance.BorderSize = 0;
            _btnOK.Click += BtnOK_Click;
            this.Controls.Add(_btnOK);

            _btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(204, 344),
                Size = new Size(88, 30),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = fontNormal,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(205, 210, 216);
            this.Controls.Add(_btnCancel);

            AcceptButton = _btnOK;
            CancelButton = _btnCancel;
            ActiveControl = _btnOK;
            UpdatePreview();
        }

        /// <summary>
        /// Keeps exactly one direction checked. Checking this box clears the other one, and
        /// unchecking it checks it again, so the only way to switch is to tick the opposite box.
        /// </summary>
        private void ChkHorizontal_CheckedChanged(object sender, EventArgs e)
        {
            if (_updating) return;
            _updating = true;
            if (_chkHorizontal.Checked)
                _chkVertical.Checked = false;
            else
                _chkHorizontal.Checked = true;
            _updating = false;
            UpdatePreview();
        }

        private void ChkVertical_CheckedChanged(object sender, EventArgs e)
        {
            if (_updating) return;
            _updating = true;
            if (_chkVertical.Checked)
                _chkHorizontal.Checked = false;
            else
                _chkVertical.Checked = true;
            _updating = false;
            UpdatePreview();
        }

        /// <summary>
        /// Shows three consecutive values. For example, style 3 with start 9 and vertical direction
        /// gives "九 ↓ 十 ↓ 十一 …".
        /// </summary>
        private void UpdatePreview()
        {
            int start = (int)_numStart.Value;
            int style = _cboStyle.SelectedIndex;
            string arrow = _chkHorizontal.Checked ? " → " : " ↓ ";
            _lblPreview.Text = FormatNumber(style, start) + arrow +
                FormatNumber(style, start + 1) + arrow +
                FormatNumber(style, start + 2) + " …";
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            StartValue = (int)_numStart.Value;
            StyleIndex = _cboStyle.SelectedIndex;
            Horizontal = _chkHorizontal.Checked;
            // This reads Checked even while the box is disabled, so when AllTables is off the
            // default of true is still reported.
            SkipHeader = _chkSkipHeader.Checked;
            AllTables = _chkAllTables.Checked;
            // Alignment is left 0, right 2, justify 3, and centre 1 when none of those three is
            // checked.
            Align = _rbLeft.Checked ? 0 : _rbRight.Checked ? 2 : _rbJustify.Checked ? 3 : 1;
            DialogResult = DialogResult.OK;
            Close();
        }

        #region 序号格式化（11种，含中文数字/罗马/字母）

        /// <summary>
        /// Within this dialog n is at least 1 because the NumericUpDown minimum is 1. Style 10
        /// cycles every ten, so n = 11 gives index 0, which is 甲.
        /// </summary>
        public static string FormatNumber(int style, int n)
        {
            switch (style)
            {
                case 1: return n.ToString("00");
                case 2: return n.ToString("000");
                case 3: return ToCn(n, false);
                case 4: return ToCn(n, true);
                case 5: return ToCircled(n);
                case 6: return ToParenthesized(n);
                case 7: return ToRoman(n);
                case 8: return ToLetters(n, true);
                case 9: return ToLetters(n, false);
                case 10: return "甲乙丙丁戊己庚辛壬癸"[(n - 1) % 10].ToString();
                default: return n.ToString();
            }
        }

        /// <summary>
        /// Handles 1–999 and falls back to Arabic digits outside that range. For 105 (h=1, t=0,
        /// o=5) the zero digit is inserted, giving 一百零五. For 15 the leading 一 is dropped, giving
        /// 十五, and 110 gives 一百一十.
        /// </summary>
        private static string ToCn(int n, bool upper)
        {
            if (n < 1 || n > 999) return n.ToString();
            string dg = upper ? "零壹贰叁肆伍陆柒捌玖" : "零一二三四五六七八九";
            char unit = upper ? '拾' : '十';
            char hundred = upper ? '佰' : '百';
            if (n < 10) return dg[n].ToString();
            StringBuilder sb = new StringBuilder();
            int hCount = n / 100, tCount = (n % 100) / 10, oCount = n % 10;
            if (hCount > 0) { sb.Append(dg[hCount]).Append(hundred); if (tCount == 0 && oCount > 0) sb.Append(dg[0]); }
            if (tCount > 0) { if (hCount == 0 && tCount == 1) sb.Append(unit); else sb.Append(dg[tCount]).Append(unit); }
            if (oCount > 0) sb.Append(dg[oCount]);
            return sb.ToString();
        }

        private static string ToCircled(int n)
        {
            // Three Unicode circled-number runs cover 1–20, 21–35 and 36–50, and each is offset
            // from its first code point. Numbers above 50 fall back to plain digits.
            if (n >= 1 && n <= 20) return ((char)(0x2460 + (n - 1))).ToString();
            if (n >= 21 && n <= 35) return ((char)(0x3251 + (n - 21))).ToString();
            if (n >= 36 && n <= 50) return ((char)(0x32B1 + (n - 36))).ToString();
            return n.ToString();
        }

        private static string ToParenthesized(int n)
        {
            // Unicode parenthesized digits exist only for 1–20, so larger values are built from
            // ASCII brackets.
            if (n >= 1 && n <= 20) return ((char)(0x2474 + (n - 1))).ToString();
            return "(" + n + ")";
        }

        private static string ToRoman(int n)
        {
            // Greedy subtraction over descending values using the Unicode Roman numeral letters.
            // For example, 1994 becomes Ⅿ, then ⅭⅯ for 900, then ⅩⅭ for 90, then Ⅳ, giving ⅯⅭⅯⅩⅭⅣ.
            if (n < 1 || n > 3999) return n.ToString();
            int[] vs = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] ss = { "Ⅿ", "ⅭⅯ", "Ⅾ", "ⅭⅮ", "Ⅽ", "ⅩⅭ", "Ⅼ", "ⅩⅬ", "Ⅹ", "Ⅸ", "Ⅴ", "Ⅳ", "Ⅰ" };
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < vs.Length; i++)
            {
                while (n >= vs[i]) { sb.Append(ss[i]); n -= vs[i]; }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Bijective base 26, so 1 is A, 26 is Z and 27 is AA. Tracing 27: n becomes 26, 26 % 26 =
        /// 0 gives A, and n becomes 1. Then n becomes 0, which gives A again. Any n of 0 or below
        /// returns an empty string.
        /// </summary>
        private static string ToLetters(int n, bool upper)
        {
            char b = upper ? 'A' : 'a';
            StringBuilder sb = new StringBuilder();
            while (n > 0)
            {
                // The decrement before each digit is what lets Z stand for 26 instead of rolling
                // over to BA.
                n--;
                sb.Insert(0, (char)(b + (n % 26)));
                n /= 26;
            }
            return sb.ToString();
        }

        #endregion
    }
}
