/*
 * Collects a split column and a header range for splitting a worksheet, with no output location.
 * Defaults come from the Excel selection or, failing that, from the first row of the active
 * sheet's used range, and the Pick button replaces the header with the current selection.
 * Confirmed becomes true only when the split button accepts non-blank column text; cancelling or
 * closing the window leaves it false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class SplitWorksheetDialog : Form
    {
        private readonly Excel.Application _excelApp;

        private ComboBox _cboColumn;
        private TextBox _txtHeaderRange;
        private Button _btnPickHeader;
        private LinkLabel _lnkVideo;

        public string SelectedColumn { get; private set; }
        public string HeaderRange { get; private set; }
        public bool Confirmed { get; private set; }

        public SplitWorksheetDialog(Excel.Application excelApp, string[] columnLetters)
        {
            _excelApp = excelApp;
            InitializeComponent();

            _cboColumn.Items.AddRange(columnLetters);
            if (_cboColumn.Items.Count > 0)
            {
                _cboColumn.SelectedIndex = 0;
            }

            // 检测默认表头行（当前选区）
            try
            {
                var selRange = _excelApp.Selection as Excel.Range;
                if (selRange != null && selRange.Count > 0)
                {
                    // Relative row and column flags give an address without dollar signs, such as
                    // A1:D3, which the user can then edit in the box.
                    _txtHeaderRange.Text = selRange.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                }
                else
                {
                    // Reached when the selection is not a range. For example, a used range of
                    // C2:F9 gives start column 3 and end column 6, so C2:F2.
                    var sheet = _excelApp.ActiveSheet as Excel.Worksheet;
                    if (sheet?.UsedRange != null)
                    {
                        int startRow = sheet.UsedRange.Row;
                        int startCol = sheet.UsedRange.Column;
                        int endCol = startCol + sheet.UsedRange.Columns.Count - 1;
                        string startLetter = ColumnNumberToLetter(startCol);
                        string endLetter = ColumnNumberToLetter(endCol);
                        _txtHeaderRange.Text = $"{startLetter}{startRow}:{endLetter}{startRow}";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Gives the same results as the workbook dialog's conversion: 1 gives A, 26 gives Z
        /// because 25 % 26 is 25, and 27 gives AA.
        /// </summary>
        private static string ColumnNumberToLetter(int col)
        {
            string columnLetter = "";
            while (col > 0)
            {
                col--;
                columnLetter = (char)('A' + (col % 26)) + columnLetter;
                col /= 26;
            }
            return columnLetter;
        }

        private void InitializeComponent()
        {
            this.Text = "拆分工作表";
            this.ClientSize = new Size(420, 280);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.Font = new Font("Microsoft YaHei UI", 9F);

            var lblCol = new Label { Text = "拆分依据列：", Location = new Point(15, 18), Size = new Size(85, 28), TextAlign = ContentAlignment.MiddleRight };
            this.Controls.Add(lblCol);

            _cboColumn = new ComboBox
            {
                Location = new Point(105, 20),
                Size = new Size(65, 26),
                DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            this.Controls.Add(_cboColumn);

            var lblHeader = new Label { Text = "标题行区域：", Location = new Point(185, 18), Size = new Size(85, 28), TextAlign = ContentAlignment.MiddleRight };
            this.Controls.Add(lblHeader);

            _txtHeaderRange = new TextBox
            {
                Location = new Point(275, 20),
                Size = new Size(80, 26),
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            this.Controls.Add(_txtHeaderRange);

            _btnPickHeader = new Button
            {
                Text = "选取",
                Location = new Point(358, 18),
                Size = new Size(55, 30),
                BackColor = Color.FromArgb(200, 200, 200),
                ForeColor = Color.FromArgb(40, 40, 40),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            _btnPickHeader.FlatAppearance.BorderSize = 0;
            _btnPickHeader.Click += (s, e) => { PickHeaderRange(); };
            this.Controls.Add(_btnPickHeader);

            var lblDesc = new Label
            {
                Text = "说明：\r\n根据拆分列的不同值拆分为多个工作表。\r\n标题行区域支持多行（如A1:D3），留空则不保留标题行。",
                Location = new Point(15, 60),
                Size = new Size(400, 68),
                ForeColor = Color.DimGray,
                Font = new Font("Microsoft YaHei UI", 8F)
            };
            this.Controls.Add(lblDesc);

            int bottomY = 175;
            var btnSplit = new Button
            {
                Text = "开始拆分",
                Location = new Point(95, bottomY),
                Size = new Size(100, 36),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
            };
            btnSplit.FlatAppearance.BorderSize = 0;
            btnSplit.Click += (s, e) => { ExecuteSplit(); };
            this.Controls.Add(btnSplit);

            var btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(225, bottomY),
                Size = new Size(100, 36)
            };
            btnCancel.Click += (s, e) => { this.Close(); };
            this.Controls.Add(btnCancel);

            _lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(15, 250),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            _lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/split-worksheet-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/split-worksheet-demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(_lnkVideo);

            ScreenHelper.Adapt(this);
        }

        private void PickHeaderRange()
        {
            try
            {
                // Only a range selection replaces the text; anything else, or a COM error, keeps
                // the current value.
                var range = _excelApp.Selection as Excel.Range;
                if (range != null)
                {
                    _txtHeaderRange.Text = range.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                }
            }
            catch { }
        }

        private void ExecuteSplit()
        {
            if (string.IsNullOrWhiteSpace(_cboColumn.Text))
            {
                MessageBox.Show("请选择或输入拆分依据列。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SelectedColumn = _cboColumn.Text.Trim().ToUpper();
            // The header text may be empty after trimming and is passed on as it is.
            HeaderRange = _txtHeaderRange.Text.Trim();
            Confirmed = true;
            this.Close();
        }
    }
}
