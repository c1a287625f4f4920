/*
 * Fills the <<name>> placeholders of a .docx template with rows from a range on the active Excel
 * sheet, through a WinForms dialog driven by Excel interop. Choosing a template scans its body,
 * header and footer XML for placeholders and fills a mapping grid, which AutoMatch pairs with the
 * range's first-row headers; the grid can be saved to and reloaded from a text file. Start runs
 * GenerateDocuments on a background thread, which reads the headers, rows and mapping, then either
 * writes one copy of the template per row or builds a single file from a first copy plus one
 * appended page per later row. All editing goes through System.IO.Packaging and LINQ to XML, with
 * UI updates marshalled back by Invoke and a shared cancel flag polled once per row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Form holding both the controls and the generation logic; each instance works against the
    /// Excel application passed to its constructor.
    /// </summary>
    public class WordFillDialog : Form
    {
        /// <summary>
        /// Win32 call used by PickCell to bring Excel's main window, found through its Hwnd, to the
        /// front before the range picker is shown.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Excel instance whose active sheet supplies every range read and whose InputBox is used
        /// to pick cells.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _excelApp;
        private Label _lblTemplate;
        private TextBox _txtTemplatePath;
        private Button _btnBrowseTemplate;
        private Label _lblDataRange;
        private TextBox _txtDataRange;
        private Button _btnPickRange;
        private CheckBox _chkHasHeader;
        /// <summary>
        /// Column 0 holds the placeholder (read-only), column 1 the Excel header name (editable by
        /// the user), column 2 a status text; BuildMapping and the config file use only columns 0
        /// and 1.
        /// </summary>
        private DataGridView _dgvMapping;
        private Button _btnAutoMatch;
        private Button _btnSaveConfig;
        private Button _btnLoadConfig;
        private GroupBox _groupOutput;
        private RadioButton _rbSingleDoc;
        private RadioButton _rbMultiDoc;
        private Label _lblFileName;
        /// <summary>
        /// Item 0 is a prompt entry added by AutoMatch, so a real column counts as chosen only when
        /// SelectedIndex is above 0.
        /// </summary>
        private ComboBox _cboFileNameColumn;
        private TextBox _txtFileNameCustom;
        private Label _lblFileNameSuffix;
        private Label _lblOutputDir;
        private TextBox _txtOutputDir;
        private Button _btnBrowseOutputDir;
        private Button _btnStart;
        private Button _btnCancel;
        private Button _btnExit;
        private ProgressBar _progressBar;
        private Label _lblProgress;
        /// <summary>
        /// Set by the Cancel button on the UI thread and checked by GenerateDocuments before each
        /// row, so the row being written finishes before the loop stops.
        /// </summary>
        private bool _isCancelled = false;
        /// <summary>
        /// Fixed per-user location under ApplicationData; saving overwrites it, so only one mapping
        /// configuration is kept at a time.
        /// </summary>
        private string _configFilePath;

        public WordFillDialog(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            _configFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrareNo", "WordFillConfig.json");
        }

        /// <summary>
        /// Builds every control in code. Horizontal sizes go through s, which scales by 0.75 with
        /// Math.Round, so s(1090) is 818 and s(130) is 98, while vertical positions stay literal.
        /// The template and data groups stack down from the top, but the lower sections are placed
        /// from ClientSize.Height: with a height of 880, the action buttons sit at y 825, the
        /// progress bar at 775, the progress label at 740 and the output group at 555, below the
        /// mapping group ending at 515. The action buttons start at x 265, which centres a 318-wide
        /// row within the content width.
        /// </summary>
        private void InitializeComponent()
        {
            Func<int, int> s = v => (int)Math.Round(v * 0.75);
            this.Text = "Excel数据批量填充Word";
            this.ClientSize = new Size(s(1130), 880);
            this.TopMost = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 10f);

            int contentW = s(1090);
            int x0 = s(20);
            int y = 15;

            var gbTemplate = new GroupBox
            {
                Text = "模板文件",
                Location = new Point(x0, y),
                Size = new Size(contentW, 90)
            };
            this.Controls.Add(gbTemplate);

            _lblTemplate = new Label { Text = "模板路径：", Location = new Point(15, 45), AutoSize = true };
            gbTemplate.Controls.Add(_lblTemplate);

            int boxX = s(320);
            int boxW = s(400);
            _txtTemplatePath = new TextBox
            {
                Location = new Point(boxX, 42),
                Size = new Size(boxW, 26),
                ReadOnly = true,
                BackColor = Color.White
            };
            gbTemplate.Controls.Add(_txtTemplatePath);

            int btnW = s(130);
            _btnBrowseTemplate = new Button
            {
                Text = "浏览...",
                Location = new Point(contentW - btnW - 15, 39),
                Size = new Size(btnW, 32)
            };
            _btnBrowseTemplate.Click += OnBrowseTemplate;
            gbTemplate.Controls.Add(_btnBrowseTemplate);
            y += 100;

            // --- Data Range group ---
            var gbData = new GroupBox
            {
                Text = "数据范围",
                Location = new Point(x0, y),
                Size = new Size(contentW, 130)
            };
            this.Controls.Add(gbData);

            _lblDataRange = new Label { Text = "数据区域：", Location = new Point(15, 45), AutoSize = true };
            gbData.Controls.Add(_lblDataRange);

            _txtDataRange = new TextBox { Location = new Point(boxX, 42), Size = new Size(boxW, 26) };
            gbData.Controls.Add(_txtDataRange);

            _btnPickRange = new Button { Text = "取单元格", Location = new Point(contentW - btnW - 15, 39), Size = new Size(btnW, 32) };
            _btnPickRange.Click += (s, e) => { PickCell(_txtDataRange); };
            gbData.Controls.Add(_btnPickRange);

            _chkHasHeader = new CheckBox { Text = "第一行为表头（列名）", Location = new Point(boxX, 80), AutoSize = true, Checked = true };
            gbData.Controls.Add(_chkHasHeader);
            y += 140;

            // --- Bottom sections (anchored to form bottom) ---
            int progressY = ClientSize.Height - 55;        // action buttons Y
            int progressLblY = progressY - 85;              // progress label Y
            int mappingButtonW = btnW + 20 + 90 + 20 + 90;  // all 3 buttons
            int mappingButtonX = x0 + (contentW - mappingButtonW) / 2;
            int outputY = progressY - 85 - 170 - 15;        // output section bottom-aligned above label

            // --- Mapping group ---
            int mapH = 260;
            var gbMapping = new GroupBox
            {
                Text = "字段映射（模板占位符 <<字段名>> 与 Excel 列名的对应关系）",
                Location = new Point(x0, y),
                Size = new Size(contentW, mapH)
            };
            this.Controls.Add(gbMapping);

            _dgvMapping = new DataGridView
            {
                Location = new Point(15, 35),
                Size = new Size(contentW - 30, 150),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            _dgvMapping.Columns.Add("Placeholder", "模板占位符");
            _dgvMapping.Columns.Add("ExcelColumn", "Excel列名");
            _dgvMapping.Columns.Add("Status", "匹配状态");
            _dgvMapping.Columns[0].Width = 300;
            _dgvMapping.Columns[1].Width = 300;
            _dgvMapping.Columns[2].Width = 120;
            _dgvMapping.Columns[1].ReadOnly = false;
            _dgvMapping.Columns[0].ReadOnly = true;
            _dgvMapping.Columns[2].ReadOnly = true;
            gbMapping.Controls.Add(_dgvMapping);

            // Buttons row at the bottom of mapping group
            _btnAutoMatch = new Button { Text = "自动匹配", Location = new Point(15, 210), Size = new Size(130, 32) };
            _btnAutoMatch.Click += OnAutoMatch;
            gbMapping.Controls.Add(_btnAutoMatch);

            _btnSaveConfig = new Button { Text = "保存配置", Location = new Point(160, 210), Size = new Size(130, 32) };
            _btnSaveConfig.Click += OnSaveConfig;
            gbMapping.Controls.Add(_btnSaveConfig);

            _btnLoadConfig = new Button { Text = "加载配置", Location = new Point(305, 210), Size = new Size(130, 32) };
            _btnLoadConfig.Click += OnLoadConfig;
            gbMapping.Controls.Add(_btnLoadConfig);
            y += mapH + 15;

            // --- Output group (anchored above progress label) ---
            _groupOutput = new GroupBox
            {
                Text = "输出设置",
                Location = new Point(x0, outputY),
                Size = new Size(contentW, 170)
            };
            this.Controls.Add(_groupOutput);

            _rbSingleDoc = new RadioButton { Text = "所有数据合并生成单个文档", Location = new Point(15, 30), AutoSize = true, Checked = true };
            _rbSingleDoc.CheckedChanged += OnOutputModeChanged;
            _groupOutput.Controls.Add(_rbSingleDoc);

            _rbMultiDoc = new RadioButton { Text = "每行数据生成一个独立文档", Location = new Point(s(420), 30), AutoSize = true };
            _rbMultiDoc.CheckedChanged += OnOutputModeChanged;
            _groupOutput.Controls.Add(_rbMultiDoc);

            _lblFileName = new Label { Text = "文件名规则：", Location = new Point(15, 65), AutoSize = true };
            _groupOutput.Controls.Add(_lblFileName);

            _cboFileNameColumn = new ComboBox
            {
                Location = new Point(s(215), 62),
                Size = new Size(s(220), 26),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Enabled = false
            };
            _groupOutput.Controls.Add(_cboFileNameColumn);

            _lblFileNameSuffix = new Label { Text = "或 自定义：", Location = new Point(s(535), 65), AutoSize = true };
            _groupOutput.Controls.Add(_lblFileNameSuffix);

            _txtFileNameCustom = new TextBox { Location = new Point(s(725), 62), Size = new Size(s(250), 26), Text = "填充文档", Enabled = false };
            _groupOutput.Controls.Add(_txtFileNameCustom);

            _lblOutputDir = new Label { Text = "输出目录：", Location = new Point(15, 120), AutoSize = true };
            _groupOutput.Controls.Add(_lblOutputDir);

            _txtOutputDir = new TextBox
            {
                Location = new Point(s(325), 117),
                Size = new Size(s(400), 26),
                Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };
            _groupOutput.Controls.Add(_txtOutputDir);

            _btnBrowseOutputDir = new Button
            {
                Text = "浏览...",
                Location = new Point(contentW - btnW - 15, 117),
                Size = new Size(btnW, 32)
            };
            _btnBrowseOutputDir.Click += OnBrowseOutputDir;
            _groupOutput.Controls.Add(_btnBrowseOutputDir);

            // --- Progress bar (form-bottom anchored) ---
            _progressBar = new ProgressBar
            {
                Location = new Point(x0, progressY - 50),
                Size = new Size(contentW, 26),
                Minimum = 0,
                Maximum = 100
            };
            this.Controls.Add(_progressBar);

            _lblProgress = new Label { Text = "就绪", Location = new Point(x0, progressLblY),
                Size = new Size(contentW, 26), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 12f) };
            this.Controls.Add(_lblProgress);

            // --- Action Buttons ---
            int actionsY = progressY;
            int btnX = mappingButtonX;  // use mapping button X for consistent alignment
            _btnStart = new Button
            {
                Text = "开始生成",
                Location = new Point(btnX, actionsY),
                Size = new Size(140, 36),
                BackColor = Color.FromArgb(0, 122, 204),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold)
            };
            _btnStart.Click += OnStart;
            this.Controls.Add(_btnStart);

            _btnCancel = new Button { Text = "取消", Location = new Point(btnX + 160, actionsY), Size = new Size(90, 36), Enabled = false };
            _btnCancel.Click += (s, e) => { _isCancelled = true; };
            this.Controls.Add(_btnCancel);

            _btnExit = new Button { Text = "退出", Location = new Point(btnX + 270, actionsY), Size = new Size(90, 36) };
            _btnExit.Click += (s, e) => { this.Close(); };
            this.Controls.Add(_btnExit);

            ScreenHelper.Adapt(this);
        }

        private void OnBrowseTemplate(object? sender, EventArgs e)
        {
            using var dlg = new OpenFileDialog
            {
                Title = "选择Word模板文件",
                // 只允许 .docx（OpenXML）——底层 System.IO.Packaging 无法处理 .doc（OLE2）
                Filter = "Word文档 (*.docx)|*.docx",
                RestoreDirectory = true
            };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                _txtTemplatePath.Text = dlg.FileName;
                // Picking a file rescans placeholders at once, which rebuilds the grid and
                // discards any manual mapping.
                ParseTemplatePlaceholders(dlg.FileName);
            }
        }

        private void OnBrowseOutputDir(object? sender, EventArgs e)
        {
            using var dlg = new FolderBrowserDialog { Description = "选择输出目录" };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                _txtOutputDir.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Hides this TopMost dialog so it cannot cover Excel, brings Excel forward and asks for a
        /// range with InputBox type 8, which returns a Range; cancelling yields a non-Range value,
        /// so the as-cast gives null and the box keeps its text. The short sleep lets the hide take
        /// effect first. COM errors are swallowed, so the dialog is shown again in every case.
        /// </summary>
        private void PickCell(System.Windows.Forms.TextBox box)
        {
            this.Hide();
            Thread.Sleep(150);
            try
            {
                _excelApp.Visible = true;
                SetForegroundWindow((IntPtr)_excelApp.Hwnd);
                var rng = _excelApp.InputBox("请选择数据区域（含表头）", "选择数据区域",
                    box.Text, Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8) as Excel.Range;
                if (rng != null)
                {
                    // Relative A1 address without a sheet name, such as A1:C10, which TryGetRange
                    // later resolves against whichever sheet is active at that time.
                    box.Text = rng.get_Address(false, false, Excel.XlReferenceStyle.xlA1,
                        Type.Missing, Type.Missing);
                }
            }
            catch { }
            this.Show();
        }

        /// <summary>
        /// Shows the file-name rule controls only in per-row mode. Both radio buttons fire this on
        /// CheckedChanged, so each switch runs it twice and ends in the same state; until the first
        /// switch the controls stay visible but disabled.
        /// </summary>
        private void OnOutputModeChanged(object? sender, EventArgs e)
        {
            bool multi = _rbMultiDoc.Checked;
            _cboFileNameColumn.Enabled = multi;
            _txtFileNameCustom.Enabled = multi;
            _lblFileName.Visible = multi;
            _cboFileNameColumn.Visible = multi;
            _lblFileNameSuffix.Visible = multi;
            _txtFileNameCustom.Visible = multi;
        }

        private void OnAutoMatch(object? sender, EventArgs e)
        {
            AutoMatch();
        }

        /// <summary>
        /// Writes a plain UTF-8 text file: the template path on the first line, then one
        /// placeholder|column line per grid row, with an empty column written as nothing after the
        /// bar.
        /// </summary>
        private void OnSaveConfig(object? sender, EventArgs e)
        {
            try
            {
                var dir = Path.GetDirectoryName(_configFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
                var sb = new StringBuilder();
                sb.AppendLine(_txtTemplatePath.Text);
                foreach (DataGridViewRow row in _dgvMapping.Rows)
                {
                    // row.Cells[1].Value might be null
                    var cellVal = row.Cells[1].Value?.ToString() ?? "";
                    sb.AppendLine($"{row.Cells[0].Value}|{cellVal}");
                }
                File.WriteAllText(_configFilePath, sb.ToString(), Encoding.UTF8);
                MessageBox.Show("配置已保存。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存配置失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the saved format back. The template path is restored and, if the file still
        /// exists, rescanned, which rebuilds the grid and runs AutoMatch; saved pairs then override
        /// rows whose placeholder text matches exactly. Lines without a bar are skipped, only the
        /// first two pieces are used, and saved placeholders missing from the grid are ignored. A
        /// file with fewer than two lines returns without any message.
        /// </summary>
        private void OnLoadConfig(object? sender, EventArgs e)
        {
            try
            {
                if (!File.Exists(_configFilePath))
                {
                    MessageBox.Show("没有找到已保存的配置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var lines = File.ReadAllLines(_configFilePath, Encoding.UTF8);
                if (lines.Length < 2) return;
                _txtTemplatePath.Text = lines[0];
                if (File.Exists(lines[0])) ParseTemplatePlaceholders(lines[0]);
                for (int i = 1; i < lines.Length; i++)
                {
                    var parts = lines[i].Split('|');
                    if (parts.Length >= 2)
                    {
                        foreach (DataGridViewRow row in _dgvMapping.Rows)
                        {
                            if (row.Cells[0].Value?.ToString() == parts[0])
                            {
                                row.Cells[1].Value = parts[1];
                                // Status is recomputed from the text alone: a column equal to its
                                // placeholder gets the auto-match status, anything else the manual
                                // one, and the colour set earlier by AutoMatch is left unchanged.
                                row.Cells[2].Value = parts[1] == row.Cells[0].Value?.ToString() ? "自动匹配" : "手动配置";
                                break;
                            }
                        }
                    }
                }
                MessageBox.Show("配置已加载。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载配置失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Collects distinct placeholder names from the main document, header and footer parts,
        /// matched by lower-cased URI. Each part's text is flattened by GetAllText, so a
        /// placeholder split over several runs still matches: the runs '&lt;&lt;Na' and
        /// 'me&gt;&gt;' join to '&lt;&lt;Name&gt;&gt;' and yield 'Name'. Names are trimmed,
        /// deduplicated by the HashSet and listed in sorted order. A failure to open or parse the
        /// file is reported, and the grid is left as it was if the failure happens before it is
        /// cleared.
        /// </summary>
        private void ParseTemplatePlaceholders(string templatePath)
        {
            try
            {
                var placeholders = new HashSet<string>();
                using (Package pkg = Package.Open(templatePath, FileMode.Open, System.IO.FileAccess.Read))
                {
                    foreach (PackagePart part in pkg.GetParts())
                    {
                        Uri uri = part.Uri;
                        string uriStr = uri.ToString().ToLower();
                        if (!uriStr.Contains("/word/document.xml") && !uriStr.Contains("/word/header") && !uriStr.Contains("/word/footer"))
                            continue;

                        using (Stream stream = part.GetStream())
                        {
                            XElement root = XElement.Load(stream);
                            var text = GetAllText(root);
                            // The name cannot contain '>' and must have at least one character, so
                            // '<<>>' does not match.
                            var matches = Regex.Matches(text, @"<<([^>]+)>>");
                            foreach (System.Text.RegularExpressions.Match m in matches)
                            {
                                placeholders.Add(m.Groups[1].Value.Trim());
                            }
                        }
                    }
                }

                _dgvMapping.Rows.Clear();
                foreach (var ph in placeholders.OrderBy(p => p))
                {
                    _dgvMapping.Rows.Add(ph, "", "未匹配");
                }

                if (placeholders.Count == 0)
                {
                    MessageBox.Show("模板中未找到 <<字段名>> 格式的占位符。\n请确保模板中使用 <<字段名>> 格式（如 <<姓名>>、<<日期>>）作为占位符。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    AutoMatch();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("解析模板失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Concatenates the text of every t element whose parent is an r element, in document order
        /// and with no separators, so text from adjacent paragraphs also joins and the regex can
        /// match across a paragraph end.
        /// </summary>
        private string GetAllText(XElement element)
        {
            var sb = new StringBuilder();
            foreach (var node in element.Descendants())
            {
                if (node.Name.LocalName == "t" && node.Parent?.Name.LocalName == "r")
                {
                    sb.Append(node.Value);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the first row of the data range as header names. Value2 gives a 1-based object[,]
        /// for a multi-cell range and a bare value for one cell. Blank cells are skipped and names
        /// trimmed, so a list index equals a data column index only while no blank header comes
        /// before it. Any failure returns what has been collected so far, possibly an empty list.
        /// </summary>
        private List<string> GetExcelHeaders()
        {
            var headers = new List<string>();
            try
            {
                Excel.Range? range = TryGetRange(_txtDataRange.Text);
                if (range == null) return headers;
                Excel.Range? headerRow = range.Rows[1] as Excel.Range;
                if (headerRow == null) return headers;
                var val = headerRow.Value2;
                if (val == null) return headers;
                if (val is object[,] arr)
                {
                    for (int c = 1; c <= arr.GetLength(1); c++)
                    {
                        var h = arr[1, c]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(h)) headers.Add(h);
                    }
                }
                else
                {
                    var h = val.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(h)) headers.Add(h);
                }
            }
            catch { }
            return headers;
        }

        /// <summary>
        /// Refreshes the file-name combo with a prompt item plus all headers, then updates every
        /// grid row: a header equal to the placeholder ignoring case, or equal once spaces are
        /// removed, is filled in, and otherwise the cell is cleared. For the placeholder 'Order
        /// No', a header 'orderno' matches. The first matching header in sheet order wins, and
        /// manual entries are overwritten.
        /// </summary>
        private void AutoMatch()
        {
            var headers = GetExcelHeaders();

            _cboFileNameColumn.Items.Clear();
            _cboFileNameColumn.Items.Add("--选择列名--");
            foreach (var h in headers) _cboFileNameColumn.Items.Add(h);
            // Count is at least 1 after the prompt is added, so the prompt is what ends up
            // selected here.
            if (_cboFileNameColumn.Items.Count > 0) _cboFileNameColumn.SelectedIndex = 0;

            foreach (DataGridViewRow row in _dgvMapping.Rows)
            {
                string ph = row.Cells[0].Value?.ToString() ?? "";
                var match = headers.FirstOrDefault(h =>
                    h.Equals(ph, StringComparison.OrdinalIgnoreCase) ||
                    h.Replace(" ", "").Equals(ph.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    row.Cells[1].Value = match;
                    row.Cells[2].Value = "自动匹配";
                    row.Cells[2].Style.ForeColor = Color.Green;
                }
                else
                {
                    row.Cells[1].Value = "";
                    row.Cells[2].Value = "未匹配";
                    row.Cells[2].Style.ForeColor = Color.Red;
                }
            }
        }

        /// <summary>
        /// Resolves the address against the sheet that is active now; blank text, an active sheet
        /// that is not a Worksheet, or an address Excel rejects all give null.
        /// </summary>
        private Excel.Range? TryGetRange(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            try
            {
                return (_excelApp.ActiveSheet as Excel.Worksheet)?.get_Range(text, Type.Missing);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Copies the range's values into 0-based row arrays, skipping the first row when the
        /// header box is checked. For A1:C4 with a header, arr is 4 by 3, and sheet rows 2 to 4
        /// become three arrays of three values each. A single-cell range counts as data only when
        /// there is no header. Errors are swallowed, and the rows read so far are returned.
        /// </summary>
        private List<object[]> ReadDataRows()
        {
            var rows = new List<object[]>();
            try
            {
                Excel.Range? range = TryGetRange(_txtDataRange.Text);
                if (range == null) return rows;
                var val = range.Value2;
                if (val == null) return rows;

                if (val is object[,] arr)
                {
                    int rowCount = arr.GetLength(0);
                    int colCount = arr.GetLength(1);
                    int startRow = _chkHasHeader.Checked ? 1 : 0;
                    for (int r = startRow; r < rowCount; r++)
                    {
                        var rowArr = new object[colCount];
                        for (int c = 0; c < colCount; c++)
                            rowArr[c] = arr[r + 1, c + 1];
                        rows.Add(rowArr);
                    }
                }
                else
                {
                    if (!_chkHasHeader.Checked)
                        rows.Add(new object[] { val });
                }
            }
            catch { }
            return rows;
        }

        /// <summary>
        /// Maps each placeholder to the index of its chosen header in the headers list. Rows with
        /// an empty placeholder or column are dropped, as are rows whose column name has no exact,
        /// case-sensitive entry in the list; IndexOf takes the first occurrence. The resulting
        /// index is used directly as a position in each data row array.
        /// </summary>
        private Dictionary<string, int> BuildMapping(List<string> headers)
        {
            var mapping = new Dictionary<string, int>();
            foreach (DataGridViewRow row in _dgvMapping.Rows)
            {
                var ph = row.Cells[0].Value?.ToString() ?? "";
                var col = row.Cells[1].Value?.ToString() ?? "";
                if (string.IsNullOrEmpty(ph) || string.IsNullOrEmpty(col)) continue;
                int idx = headers.IndexOf(col);
                if (idx >= 0)
                    mapping[ph] = idx;
            }
            return mapping;
        }

        /// <summary>
        /// Validates inputs on the UI thread, then disables the start and exit buttons and runs
        /// generation on a background thread. The finally block re-enables the buttons through
        /// Invoke after success, failure or cancellation, and an exception from GenerateDocuments
        /// is shown in a message box rather than escaping the thread.
        /// </summary>
        private void OnStart(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_txtTemplatePath.Text))
            {
                MessageBox.Show("请先选择Word模板文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!File.Exists(_txtTemplatePath.Text))
            {
                MessageBox.Show("模板文件不存在。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(_txtDataRange.Text))
            {
                MessageBox.Show("请先选择数据区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(_txtOutputDir.Text) || !Directory.Exists(_txtOutputDir.Text))
            {
                MessageBox.Show("请选择有效的输出目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _isCancelled = false;
            _btnStart.Enabled = false;
            _btnCancel.Enabled = true;
            _btnExit.Enabled = false;

            var thread = new Thread(() =>
            {
                try
                {
                    GenerateDocuments();
                }
                catch (Exception ex)
                {
                    this.Invoke(new Action(() =>
                    {
                        MessageBox.Show("生成过程发生错误: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
                finally
                {
                    this.Invoke(new Action(() =>
                    {
                        _btnStart.Enabled = true;
                        _btnCancel.Enabled = false;
                        _btnExit.Enabled = true;
                    }));
                }
            });
            // A background thread, so an unfinished run does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reads headers, rows and mapping, then writes one output per row in multi-document mode
        /// or builds a single file in single mode. Each row is tried on its own, so a failing row
        /// is counted and logged without stopping the loop. Progress and the final summary go
        /// through Invoke, which blocks this thread until the UI has applied them.
        /// </summary>
        private void GenerateDocuments()
        {
            var headers = GetExcelHeaders();
            var dataRows = ReadDataRows();
            var mapping = BuildMapping(headers);

            if (mapping.Count == 0)
            {
                this.Invoke(new Action(() =>
                {
                    MessageBox.Show("没有有效的字段映射，请先配置映射关系。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
                return;
            }

            if (dataRows.Count == 0)
            {
                this.Invoke(new Action(() =>
                {
                    MessageBox.Show("数据区域没有数据行。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
                return;
            }

            int totalCount = dataRows.Count;
            int successCount = 0;
            int errorCount = 0;
            var errors = new StringBuilder();

            string templatePath = _txtTemplatePath.Text;
            string outputDir = _txtOutputDir.Text;
            // Single mode means the multi-document radio button is not checked.
            bool singleDoc = !_rbMultiDoc.Checked;
            string customName = _txtFileNameCustom.Text?.Trim();
            if (string.IsNullOrEmpty(customName)) customName = "填充文档";
            int fileNameIdx = -1;
            // Index 0 of the combo is the prompt, so only a later selection sets a file-name
            // column; -1 means the generated name is used.
            if (!singleDoc && _cboFileNameColumn.SelectedIndex > 0)
            {
                var selectedName = _cboFileNameColumn.SelectedItem?.ToString();
                if (!string.IsNullOrEmpty(selectedName))
                {
                    fileNameIdx = headers.IndexOf(selectedName);
                }
            }

            for (int i = 0; i < totalCount; i++)
            {
                if (_isCancelled) break;

                string outFile;
                if (!singleDoc)  // multi-doc mode
                {
                    // A blank or missing value falls back to the custom name plus the 1-based row
                    // number, such as customName_3 for the third row. Rows that produce the same
                    // name write to the same path, and the later row replaces the earlier file.
                    string fnPart = fileNameIdx >= 0 && fileNameIdx < dataRows[i].Length
                        ? dataRows[i][fileNameIdx]?.ToString()?.Trim()
                        : "";
                    if (string.IsNullOrEmpty(fnPart)) fnPart = $"{customName}_{i + 1}";
                    fnPart = SanitizeFileName(fnPart);
                    outFile = Path.Combine(outputDir, fnPart + ".docx");
                }
                else  // single-doc mode
                {
                    // Every row targets this one path; FillSingleDocument uses the row index to
                    // decide whether to start the file or append to it.
                    outFile = Path.Combine(outputDir, customName + ".docx");
                }

                try
                {
                    // In single mode the row index and total are passed, so row 0 creates the file
                    // and later rows append; multi mode passes 0 and 0, which always starts from a
                    // fresh copy.
                    FillSingleDocument(templatePath, outFile, mapping, headers, dataRows[i], singleDoc ? i : 0, singleDoc ? totalCount : 0);
                    successCount++;
                }
                catch (Exception ex)
                {
                    errorCount++;
                    errors.AppendLine($"第{i + 1}行: {ex.Message}");
                }

                // Integer percentage after this row, so row 1 of 3 gives 33; the values are held
                // in locals so the Invoke closure sees this iteration's numbers.
                int progress = (int)((i + 1) * 100.0 / totalCount);
                string status = $"正在处理: {i + 1}/{totalCount}  成功: {successCount}  失败: {errorCount}";
                this.Invoke(new Action(() =>
                {
                    _progressBar.Value = Math.Min(progress, 100);
                    _lblProgress.Text = status;
                }));
            }

            string resultMsg;
            if (_isCancelled)
                resultMsg = $"操作已取消。\n成功: {successCount} 条\n失败: {errorCount} 条";
            else
                resultMsg = $"生成完成！\n成功: {successCount} 条\n失败: {errorCount} 条";

            if (errorCount > 0 && errors.Length > 0)
            {
                // Only the first ten non-empty lines are shown; each error adds one line unless
                // its message contains line breaks.
                resultMsg += $"\n\n错误详情（前10条）：\n" + GetFirstLines(errors.ToString(), 10);
            }

            string finalMsg = resultMsg;
            this.Invoke(new Action(() =>
            {
                _progressBar.Value = _isCancelled ? 0 : 100;
                _lblProgress.Text = _isCancelled ? "已取消" : "完成";
                MessageBox.Show(finalMsg, "结果", MessageBoxButtons.OK, _isCancelled ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }));
        }

        /// <summary>
        /// When a file is being started (pageStart 0), copies the template over outputPath. It then
        /// maps each placeholder to this row's formatted value and either replaces in place or
        /// appends a new page. A mapped index beyond the row's length gives an empty string.
        /// </summary>
        private void FillSingleDocument(string templatePath, string outputPath, 
            Dictionary<string, int> mapping, List<string> headers, object[] rowData, 
            int pageStart, int total)
        {
            string dir = Path.GetDirectoryName(outputPath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            if (pageStart == 0 && total == 0)
            {
                // Overwrite is allowed, so an existing file with the same name is replaced.
                File.Copy(templatePath, outputPath, true);
            }
            else if (pageStart == 0)
            {
                File.Copy(templatePath, outputPath, true);
            }

            // Prepare replacement dictionary: placeholder -> value
            var replacements = new Dictionary<string, string>();
            foreach (var kv in mapping)
            {
                if (kv.Value < rowData.Length)
                {
                    var val = rowData[kv.Value];
                    replacements[kv.Key] = FormatValue(val);
                }
                else
                {
                    replacements[kv.Key] = "";
                }
            }

            if (pageStart == 0 && total == 0)
            {
                ReplaceInDocx(outputPath, replacements);
            }
            else if (pageStart == 0)
            {
                ReplaceInDocx(outputPath, replacements);
            }
            else
            {
                AppendToDocx(outputPath, templatePath, replacements, pageStart, total);
            }
        }

        /// <summary>
        /// Loads the whole file into a MemoryStream, edits the document, header and footer parts
        /// there, and writes the bytes back to the file. Disposing the Package flushes the edited
        /// parts into the stream, so the bytes are taken only after that using block ends.
        /// </summary>
        private void ReplaceInDocx(string filePath, Dictionary<string, string> replacements)
        {
            // Read entire file into memory first so File handle is fully released
            byte[] fileBytes = File.ReadAllBytes(filePath);

            using (var ms = new MemoryStream())
            {
                ms.Write(fileBytes, 0, fileBytes.Length);

                using (Package pkg = Package.Open(ms, FileMode.Open, System.IO.FileAccess.ReadWrite))
                {
                    foreach (PackagePart part in pkg.GetParts())
                    {
                        Uri uri = part.Uri;
                        string uriStr = uri.ToString().ToLower();
                        if (!uriStr.Contains("/word/document.xml") && !uriStr.Contains("/word/header") && !uriStr.Contains("/word/footer"))
                            continue;

                        ReplaceInXmlPart(part, replacements);
                    }
                }

                File.WriteAllBytes(filePath, ms.ToArray());
            }
        }

        /// <summary>
        /// Replaces placeholders that may span runs. Every t element inside an r is given its start
        /// and end offset in the concatenated text, placeholders are found in that text, and
        /// matches with a mapped name are rewritten from last to first. The part is saved back even
        /// when nothing matched.
        /// </summary>
        private void ReplaceInXmlPart(PackagePart part, Dictionary<string, string> replacements)
        {
            using (Stream stream = part.GetStream(FileMode.Open, System.IO.FileAccess.ReadWrite))
            {
                XElement root = XElement.Load(stream);

                var runs = root.Descendants().Where(e => e.Name.LocalName == "r").ToList();

                // Flatten text across all runs so placeholders split over several runs are found.
                var textElements = new List<(int start, int end, XElement element, string value)>();
                var allText = new StringBuilder();
                int pos = 0;

                foreach (var run in runs)
                {
                    var tNodes = run.Elements().Where(e => e.Name.LocalName == "t").ToList();
                    foreach (var tNode in tNodes)
                    {
                        string val = tNode.Value;
                        textElements.Add((pos, pos + val.Length, tNode, val));
                        allText.Append(val);
                        pos += val.Length;
                    }
                }

                var matches = Regex.Matches(allText.ToString(), @"<<([^>]+)>>");
                var toReplace = new List<(int start, int length, string replacement)>();
                foreach (System.Text.RegularExpressions.Match m in matches)
                {
                    string fieldName = m.Groups[1].Value.Trim();
                    if (replacements.TryGetValue(fieldName, out var repVal))
                        toReplace.Add((m.Index, m.Length, repVal ?? ""));
                }

                if (toReplace.Count == 0)
                {
                    // The stream is truncated before saving because the new XML can be shorter
                    // than the old content, and leftover bytes would otherwise follow the root
                    // element.
                    stream.SetLength(0);
                    root.Save(stream);
                    return;
                }

                // Working from the end keeps the recorded offsets of earlier elements valid even
                // though replaced values change length.
                toReplace.Reverse();

                foreach (var (repStart, repLen, repValue) in toReplace)
                {
                    foreach (var (tStart, tEnd, element, _) in textElements)
                    {
                        string current = element.Value;
                        // An element that starts inside a match loses its leading characters up to
                        // the match end. With runs 'Hello <<Na' (0-10) and 'me>>!' (10-15) and a
                        // match at 6 of length 8, the second run has 14-10=4 characters cut,
                        // leaving '!'. Elements lying wholly inside a match end up empty.
                        if (tStart > repStart && tStart < repStart + repLen)
                        {
                            element.Value = current.Substring(Math.Min((repStart + repLen) - tStart, current.Length));
                        }
                        else if (tStart <= repStart && tEnd > repStart)
                        {
                            // The element holding the match start keeps its prefix, receives the
                            // value and keeps whatever follows the match end; for 'Hello <<Na'
                            // that is 'Hello ' plus the value, since takeEnd is min(14, 10) = 10.
                            int prefixLen = repStart - tStart;
                            int takeEnd = Math.Min((repStart + repLen) - tStart, current.Length);
                            element.Value = current.Substring(0, prefixLen)
                                + repValue
                                + current.Substring(takeEnd);
                        }
                    }
                }

                stream.SetLength(0);
                root.Save(stream);
            }
        }

        /// <summary>
        /// Appends one page for a later row in single mode. A paragraph holding a page break is
        /// added at the end of the output body, then each top-level body element of the template is
        /// deep-copied, given this row's values by ReplaceInElement, and added after it. Only the
        /// main document part is touched, so headers and footers keep the values from the first
        /// row.
        /// </summary>
        private void AppendToDocx(string outputPath, string templatePath,
            Dictionary<string, string> replacements, int pageIndex, int total)
        {
            using (Package outPkg = Package.Open(outputPath, FileMode.Open, System.IO.FileAccess.ReadWrite))
            {
                PackagePart outPart = outPkg.GetParts().FirstOrDefault(p => p.Uri.ToString().ToLower().Contains("/word/document.xml"));
                if (outPart == null) return;

                using (Stream outStream = outPart.GetStream(FileMode.Open, System.IO.FileAccess.ReadWrite))
                {
                    XElement outRoot = XElement.Load(outStream);

                    // find body element
                    XElement? outBody = outRoot.Descendants().FirstOrDefault(e => e.Name.LocalName == "body");
                    // With no body element, the part is written back unchanged and nothing is
                    // appended.
                    if (outBody == null)
                    {
                        outStream.SetLength(0);
                        outRoot.Save(outStream);
                        return;
                    }

                    // Add page break
                    XNamespace wNs = outBody.Name.Namespace;
                    var pageBreak = new XElement(wNs + "p",
                        new XElement(wNs + "r",
                            new XElement(wNs + "br",
                                new XAttribute(wNs + "type", "page"))));

                    outBody.Add(pageBreak);

                    // Now copy content from template's body into output doc's body
                    using (Package tmplPkg = Package.Open(templatePath, FileMode.Open, System.IO.FileAccess.Read))
                    {
                        PackagePart tmplPart = tmplPkg.GetParts().FirstOrDefault(p => p.Uri.ToString().ToLower().Contains("/word/document.xml"));
                        if (tmplPart != null)
                        {
                            using (Stream tmplStream = tmplPart.GetStream())
                            {
                                XElement tmplRoot = XElement.Load(tmplStream);
                                XElement? tmplBody = tmplRoot.Descendants().FirstOrDefault(e => e.Name.LocalName == "body");
                                if (tmplBody != null)
                                {
                                    // Copy all child elements from template body to output body
                                    foreach (var child in tmplBody.Elements().ToList())
                                    {
                                        // The XElement copy constructor makes a deep copy, so the
                                        // loaded template tree is never edited.
                                        XElement clonedChild = new XElement(child);
                                        ReplaceInElement(clonedChild, replacements);
                                        outBody.Add(clonedChild);
                                    }
                                }
                            }
                        }
                    }

                    outStream.SetLength(0);
                    outRoot.Save(outStream);
                }
            }
        }

        /// <summary>
        /// Replaces the exact text '&lt;&lt;key&gt;&gt;', with keys as stored in the mapping,
        /// inside each t element on its own. Unlike ReplaceInXmlPart it does not join runs, so on
        /// appended pages a placeholder split across runs is left as it is.
        /// </summary>
        private void ReplaceInElement(XElement element, Dictionary<string, string> replacements)
        {
            foreach (var tNode in element.Descendants().Where(e => e.Name.LocalName == "t").ToList())
            {
                string text = tNode.Value;
                foreach (var kv in replacements)
                {
                    text = text.Replace("<<" + kv.Key + ">>", kv.Value);
                }
                tNode.Value = text;
            }
        }

        /// <summary>
        /// Turns a Value2 cell value into text. Doubles strictly between 1 and 2958465 are treated
        /// as OLE Automation dates and printed as yyyy-MM-dd, which includes plain numbers such as
        /// 150. Other doubles are rounded to two decimals and then lose trailing zeros and the dot:
        /// 0.5 gives '0.50' and then '0.5', and 1 gives '1'.
        /// </summary>
        private string FormatValue(object? val)
        {
            if (val == null) return "";
            if (val is double d)
            {
                if (d > 1 && d < 2958465)
                {
                    try
                    {
                        var dt = DateTime.FromOADate(d);
                        return dt.ToString("yyyy-MM-dd");
                    }
                    catch { }
                }
                return d.ToString("0.00").TrimEnd('0').TrimEnd('.');
            }
            if (val is DateTime dt2)
                return dt2.ToString("yyyy-MM-dd");
            return val.ToString()!;
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_', trims, falls back to a default name
        /// when the result is empty, and keeps at most 200 characters before the .docx extension is
        /// added.
        /// </summary>
        private string SanitizeFileName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            name = name.Trim();
            if (string.IsNullOrEmpty(name)) name = "未命名";
            if (name.Length > 200) name = name.Substring(0, 200);
            return name;
        }

        /// <summary>
        /// Splits on CR and LF with empty entries removed, so a CRLF counts as a single break, then
        /// rejoins up to maxLines lines with LF.
        /// </summary>
        private string GetFirstLines(string text, int maxLines)
        {
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join("\n", lines.Take(maxLines));
        }
    }
}
