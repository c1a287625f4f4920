/*
 * Lets the user pick a cell range or a whole column on the active worksheet and attaches a custom
 * data-validation rule there that rejects a value already present. OnPickRange fills the range box
 * from the Excel selection, and UpdateMode enables only the inputs of the checked mode. OnOK
 * checks the input, turns a column entry into an address through ParseColumn, builds the COUNTIF
 * rule with GetCountIfFormula and applies it. Each outcome is reported in the status label, and
 * exceptions are caught there rather than propagated.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 禁止录入重复值 — 设置单元格区域的数据验证，禁止录入重复值
    /// </summary>
    public class NoDupEntryForm : Form
    {
        private readonly Excel.Application _excelApp;

        private TextBox _txtRange;
        private RadioButton _rbRange;
        private RadioButton _rbColumn;
        private TextBox _txtColumn;
        private Button _btnPickRange;
        private Button _btnOK;
        private Button _btnCancel;
        private Label _lblStatus;

        public NoDupEntryForm(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "禁止录入重复值";
            this.Width = 490;
            this.Height = 350;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("微软雅黑", 9f);
            this.ShowInTaskbar = false;
            this.TopMost = true;

            int y = 20;

            // ── 模式选择 ──
            _rbRange = new RadioButton
            {
                Left = 25, Top = y, Text = "选择单元格区域：", Width = 130, Checked = true
            };
            _rbRange.CheckedChanged += (s, e) => UpdateMode();
            this.Controls.Add(_rbRange);

            _txtRange = new TextBox
            {
                Left = 160, Top = y - 1, Width = 220
            };
            this.Controls.Add(_txtRange);

            _btnPickRange = new Button
            {
                Left = 390, Top = y - 2, Width = 70, Height = 23, Text = "获取选区"
            };
            _btnPickRange.Click += OnPickRange;
            this.Controls.Add(_btnPickRange);

            Label lblHint = new Label
            {
                Left = 25, Top = y + 28, Width = 430, Height = 20,
                Text = "点击「获取选区」获取当前 Excel 选中区域地址，也可手动输入地址",
                ForeColor = Color.Gray, Font = new Font("微软雅黑", 8f)
            };
            this.Controls.Add(lblHint);

            y += 70;

            // ── 整列模式 ──
            _rbColumn = new RadioButton
            {
                Left = 25, Top = y, Text = "输入列号（整列禁止重复）：", Width = 200
            };
            _rbColumn.CheckedChanged += (s, e) => UpdateMode();
            this.Controls.Add(_rbColumn);

            _txtColumn = new TextBox
            {
                Left = 230, Top = y - 1, Width = 80, Enabled = false
            };
            this.Controls.Add(_txtColumn);

            Label lblColHint = new Label
            {
                Left = 230, Top = y + 28, Width = 230, Height = 20,
                Text = "输入列字母(A-Z)或数字(1-16384)",
                ForeColor = Color.Gray, Font = new Font("微软雅黑", 8f)
            };
            this.Controls.Add(lblColHint);

            y += 75;

            // 分隔线
            Panel divider = new Panel
            {
                Left = 25, Top = y, Width = 430, Height = 2,
                BackColor = Color.FromArgb(220, 220, 220)
            };
            this.Controls.Add(divider);

            y += 15;

            // ── 状态提示 ──
            _lblStatus = new Label
            {
                Left = 25, Top = y, Width = 430, Height = 30,
                ForeColor = Color.FromArgb(91, 155, 213),
                Text = ""
            };
            this.Controls.Add(_lblStatus);

            y += 45;

            // ── 按钮 ──
            int btnW = 100;
            int btnH = 34;
            int gap = 20;
            int totalBtnW = btnW * 2 + gap;
            int btnLeft = (this.ClientSize.Width - totalBtnW) / 2;

            _btnOK = new Button
            {
                Left = btnLeft, Top = y, Width = btnW, Height = btnH,
                Text = "确定"
            };
            _btnOK.Click += OnOK;
            this.Controls.Add(_btnOK);

            _btnCancel = new Button
            {
                Left = btnLeft + btnW + gap, Top = y, Width = btnW, Height = btnH,
                Text = "取消"
            };
            _btnCancel.Click += (s, e) => this.Close();
            this.Controls.Add(_btnCancel);

            // 视频演示链接
            LinkLabel lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true, Location = new Point(14, 269),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/sph/nodup-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/sph/nodup-demo",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(lnkVideo);

            this.AcceptButton = _btnOK;
            this.CancelButton = _btnCancel;

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Both radio buttons call this from CheckedChanged, and they are exclusive, so each toggle
        /// leaves only the checked mode's inputs enabled.
        /// </summary>
        private void UpdateMode()
        {
            _txtRange.Enabled = _rbRange.Checked;
            _btnPickRange.Enabled = _rbRange.Checked;
            _txtColumn.Enabled = _rbColumn.Checked;
        }

        private void OnPickRange(object sender, EventArgs e)
        {
            try
            {
                // The selection may be a non-range object such as a shape; then the cast yields
                // null and the text box is left unchanged.
                Excel.Range sel = _excelApp.Selection as Excel.Range;
                if (sel != null)
                {
                    // These arguments ask for a relative A1 address without dollar signs, e.g.
                    // "A2:A5", which OnOK later passes back to get_Range.
                    _txtRange.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1, false);
                    _lblStatus.Text = "已获取选区：" + _txtRange.Text;
                    _lblStatus.ForeColor = Color.FromArgb(91, 155, 213);
                }
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "获取选区失败：" + ex.Message;
                _lblStatus.ForeColor = Color.Red;
            }
        }

        /// <summary>将 Excel 列索引转换为列字母（1→A, 2→B, ..., 26→Z, 27→AA）</summary>
        private string GetColumnLetter(int colIndex)
        {
            string letter = "";
            // Bijective base 26: subtracting 1 before each step makes 26 map to Z rather than
            // carry. Example 28: (27 % 26) = 1 gives B, then 27 / 26 = 1 gives A, result "AB";
            // zero or negative input returns an empty string.
            while (colIndex > 0)
            {
                int remainder = (colIndex - 1) % 26;
                letter = (char)(65 + remainder) + letter;
                colIndex = (colIndex - 1) / 26;
            }
            return letter;
        }

        private void OnOK(object sender, EventArgs e)
        {
            try
            {
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null)
                {
                    MessageBox.Show("请先打开一个工作表。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string rangeAddr;

                if (_rbRange.Checked)
                {
                    // 区域模式
                    rangeAddr = _txtRange.Text.Trim();
                    if (string.IsNullOrWhiteSpace(rangeAddr))
                    {
                        _lblStatus.Text = "请输入或获取单元格区域地址";
                        _lblStatus.ForeColor = Color.Red;
                        return;
                    }
                    // 验证地址
                    try
                    {
                        // get_Range throws on an unparsable address, so any failure here,
                        // including the explicit null throw, is reported as an invalid address.
                        Excel.Range testRange = ws.get_Range(rangeAddr);
                        if (testRange == null) throw new Exception("invalid");
                    }
                    catch
                    {
                        _lblStatus.Text = "无效的单元格区域地址";
                        _lblStatus.ForeColor = Color.Red;
                        return;
                    }
                }
                else
                {
                    // 整列模式
                    string colInput = _txtColumn.Text.Trim();
                    if (string.IsNullOrWhiteSpace(colInput))
                    {
                        _lblStatus.Text = "请输入列号";
                        _lblStatus.ForeColor = Color.Red;
                        return;
                    }
                    string colLetter = ParseColumn(colInput);
                    if (colLetter == null)
                    {
                        _lblStatus.Text = "无效的列号，请输入 A-Z 或 1-16384";
                        _lblStatus.ForeColor = Color.Red;
                        return;
                    }
                    // A column letter becomes a whole-column address, e.g. "C" becomes "C:C".
                    rangeAddr = colLetter + ":" + colLetter;
                }

                // 构建 COUNTIF 公式
                // 从区域中获取第一列第一行的绝对引用
                string countifFormula = GetCountIfFormula(rangeAddr, ws);

                // 设置数据验证
                Excel.Range targetRange = ws.get_Range(rangeAddr);
                Excel.Validation val = targetRange.Validation;
                // Existing validation on the target cells is removed first, so Add starts from an
                // empty rule and the new formula replaces any earlier one.
                val.Delete();  // 清除已有验证
                val.Add(
                    Type: Excel.XlDVType.xlValidateCustom,
                    AlertStyle: Excel.XlDVAlertStyle.xlValidAlertStop,
                    Operator: Excel.XlFormatConditionOperator.xlBetween,
                    Formula1: countifFormula
                );
                // With IgnoreBlank set, clearing a cell is allowed; the Stop alert style together
                // with ShowError makes Excel refuse a failing entry rather than only warn.
                val.IgnoreBlank = true;
                val.InCellDropdown = false;
                val.ErrorTitle = "重复值";
                val.ErrorMessage = "禁止录入重复值！该值已存在。";
                val.ShowError = true;

                _lblStatus.Text = "已设置禁止重复值：" + rangeAddr;
                _lblStatus.ForeColor = Color.Green;

                MessageBox.Show(
                    "已为区域 " + rangeAddr + " 设置禁止录入重复值。\n\n" +
                    "当录入重复值时，Excel 将弹出警告并阻止输入。",
                    "设置成功",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "设置失败：" + ex.Message;
                _lblStatus.ForeColor = Color.Red;
            }
        }

        /// <summary>构建 COUNTIF 公式，支持列整列和任意选区</summary>
        private string GetCountIfFormula(string rangeAddr, Excel.Worksheet ws)
        {
            // The formula accepts a value only when COUNTIF finds it exactly once in the absolute
            // range. Range mode uses the range's first column and its row span; whole-column mode
            // spans the entire column with row 1 as the reference cell. Any COM failure falls back
            // to a formula over column A.
            try
            {
                if (_rbRange.Checked)
                {
                    // 区域模式：从区域第一列构建 COUNTIF 公式
                    // 例: A2:A5 → =COUNTIF($A$2:$A$5,A2)=1
                    Excel.Range range = ws.get_Range(rangeAddr);
                    int firstCol = range.Column;
                    int firstRow = range.Row;
                    string colLetter = GetColumnLetter(firstCol);
                    // Example: range C3:E7 gives $C$3:$C$7 with reference C3, since only the first
                    // column and the row count are used.
                    string absRange = $"${colLetter}${range.Row}:${colLetter}${range.Row + range.Rows.Count - 1}";
                    string cellRef = $"{colLetter}{firstRow}";
                    // 公式：当前单元格值在区域内只出现1次（即唯一）就允许
                    return "=COUNTIF(" + absRange + "," + cellRef + ")=1";
                }
                else
                {
                    // 整列模式：整列禁止重复
                    string colLetter = GetColumnLetter(ws.get_Range(rangeAddr).Column);
                    string absRange = $"${colLetter}:${colLetter}";
                    string cellRef = colLetter + "1";
                    return "=COUNTIF(" + absRange + "," + cellRef + ")=1";
                }
            }
            catch
            {
                return "=COUNTIF(A:A,A1)=1";
            }
        }

        /// <summary>
        /// Returns an uppercase column letter or null. One to three letters pass only when their
        /// base-26 value is within 1..16384, so "XFD" (24·676 + 6·26 + 4 = 16384) passes and "ZZZ"
        /// (18278) fails. Numbers 1..16384 go through GetColumnLetter, and anything else, including
        /// 0 or mixed text, returns null.
        /// </summary>
        private string ParseColumn(string input)
        {
            // 字母
            if (System.Text.RegularExpressions.Regex.IsMatch(input.Trim(), @"^[A-Za-z]{1,3}$"))
            {
                string col = input.Trim().ToUpper();
                int n = 0;
                for (int i = 0; i < col.Length; i++)
                    n = n * 26 + (col[i] - 'A' + 1);
                if (n >= 1 && n <= 16384)
                    return col;
            }
            // 数字
            int idx;
            if (int.TryParse(input.Trim(), out idx) && idx >= 1 && idx <= 16384)
                return GetColumnLetter(idx);   // 正确转换数字→列字母（如 3 → "C"）

            return null;
        }
    }
}
