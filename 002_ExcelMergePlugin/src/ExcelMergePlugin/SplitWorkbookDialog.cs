/*
 * Collects a split column, a header range and an output folder for splitting a workbook. The
 * constructor fills the column list and pre-fills the header from the Excel selection or from the
 * active sheet's used range, and the Pick button re-reads the selection. Only the split button
 * sets Confirmed, after copying trimmed values into the properties, and no code here sets
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class SplitWorkbookDialog : Form
    {
        private readonly Excel.Application _excelApp;

        private ComboBox _cboColumn;
        private TextBox _txtHeaderRange;
        private Button _btnPickHeader;
        private TextBox _txtPath;
        private LinkLabel _lnkVideo;

        public string SelectedColumn { get; private set; }
        public string OutputPath { get; private set; }
        public string HeaderRange { get; private set; }
        public bool Confirmed { get; private set; }

        public SplitWorkbookDialog(Excel.Application excelApp, string[] columnLetters)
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
                // A selection that is not a range, such as a chart, casts to null and falls
                // through to the used-range guess; any COM error leaves the box empty.
                var selRange = _excelApp.Selection as Excel.Range;
                if (selRange != null && selRange.Count > 0)
                {
                    _txtHeaderRange.Text = selRange.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                }
                else
                {
                    var sheet = _excelApp.ActiveSheet as Excel.Worksheet;
                    if (sheet?.UsedRange != null)
                    {
                        // Uses the first row of the used range: a used range starting at B3 and 4
                        // columns wide gives columns 2 to 5, so B3:E3.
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
        /// Converts a 1-based number to letters in bijective base 26: 28 decrements to 27, which
        /// gives B and a quotient of 1; that decrements to 0, which gives A, so the result is AB.
        /// Zero or below returns an empty string.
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
            this.Text = "拆分工作簿";
            this.ClientSize = new Size(560, 300);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.ShowInTaskbar = false;
            this.Font = new Font("Microsoft YaHei UI", 9F);

            var lblCol = new Label { Text = "拆分依据列：", Location = new Point(15, 20), Size = new Size(85, 28), TextAlign = ContentAlignment.MiddleRight };
            this.Controls.Add(lblCol);

            _cboColumn = new ComboBox
            {
                Location = new Point(105, 22),
                Size = new Size(80, 26),
                DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            this.Controls.Add(_cboColumn);

            var lblHeader = new Label { Text = "标题行区域：", Location = new Point(15, 60), Size = new Size(85, 28), TextAlign = ContentAlignment.MiddleRight };
            this.Controls.Add(lblHeader);

            _txtHeaderRange = new TextBox
            {
                Location = new Point(105, 62),
                Size = new Size(340, 26),
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            this.Controls.Add(_txtHeaderRange);

            _btnPickHeader = new Button
            {
                Text = "选取",
                Location = new Point(455, 60),
                Size = new Size(85, 30),
                BackColor = Color.FromArgb(200, 200, 200),
                ForeColor = Color.FromArgb(40, 40, 40),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            _btnPickHeader.FlatAppearance.BorderSize = 0;
            _btnPickHeader.Click += (s, e) => { PickHeaderRange(); };
            this.Controls.Add(_btnPickHeader);

            var lblPath = new Label { Text = "保存到：", Location = new Point(15, 100), Size = new Size(85, 28), TextAlign = ContentAlignment.MiddleRight };
            this.Controls.Add(lblPath);

            _txtPath = new TextBox
            {
                Location = new Point(105, 102),
                Size = new Size(340, 26),
                Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            this.Controls.Add(_txtPath);

            var btnBrowse = new Button
            {
                Text = "浏览",
                Location = new Point(455, 100),
                Size = new Size(85, 30),
                BackColor = Color.FromArgb(200, 200, 200),
                ForeColor = Color.FromArgb(40, 40, 40),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            btnBrowse.FlatAppearance.BorderSize = 0;
            btnBrowse.Click += (s, e) =>
            {
                using (var fbd = new FolderBrowserDialog { SelectedPath = _txtPath.Text })
                {
                    if (fbd.ShowDialog() == DialogResult.OK)
                    {
                        _txtPath.Text = fbd.SelectedPath;
                    }
                }
            };
            this.Controls.Add(btnBrowse);

            var lblDesc = new Label
            {
                Text = "说明：\r\n根据拆分列的不同值拆分为多个工作簿文件（.xlsx），每个文件以对应列值命名。\r\n标题行区域支持多行（如A1:D3），留空则不保留标题行。",
                Location = new Point(15, 140),
                Size = new Size(525, 68),
                ForeColor = Color.DimGray,
                Font = new Font("Microsoft YaHei UI", 8F)
            };
            this.Controls.Add(lblDesc);

            int bottomY = 210;
            var btnSplit = new Button
            {
                Text = "开始拆分",
                Location = new Point(165, bottomY),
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
                Location = new Point(295, bottomY),
                Size = new Size(100, 36)
            };
            btnCancel.Click += (s, e) => { this.Close(); };
            this.Controls.Add(btnCancel);

            _lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(15, 270),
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
                        FileName = "https://video.example/split-workbook-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/split-workbook-demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(_lnkVideo);

            ScreenHelper.Adapt(this);
        }

        private void PickHeaderRange()
        {
            try
            {
                var range = _excelApp.Selection as Excel.Range;
                if (range != null)
                {
                    _txtHeaderRange.Text = range.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only blank column text or blank path text is rejected; neither the folder's existence
        /// nor the header address is checked here.
        /// </summary>
        private void ExecuteSplit()
        {
            if (string.IsNullOrWhiteSpace(_cboColumn.Text))
            {
                MessageBox.Show("请选择或输入拆分依据列。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_txtPath.Text))
            {
                MessageBox.Show("请选择保存路径。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Typed text is trimmed and upper-cased, so " ab " becomes AB.
            SelectedColumn = _cboColumn.Text.Trim().ToUpper();
            OutputPath = _txtPath.Text.Trim();
            HeaderRange = _txtHeaderRange.Text.Trim();
            Confirmed = true;
            this.Close();
        }
    }
}
