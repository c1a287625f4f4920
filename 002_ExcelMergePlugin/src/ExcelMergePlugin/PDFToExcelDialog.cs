/*
 * Runs a Windows Forms dialog that converts a user-built list of PDF files into Excel workbooks
 * inside the Excel session hosted through ExcelDna. The file list in `_files` is bound to the
 * grid, and the checkbox pairs are multiplied into `Combo` entries. `StartConvert` checks the
 * inputs and packs a `ConvertOptions` snapshot, then `Worker_DoWork` runs on a BackgroundWorker
 * thread. That method opens each PDF with iTextSharp, extracts page tables through
 * `PdfTableExtractor`, and writes them with `FillWorkbook` (one workbook per file and combo) or
 * `WriteMergedWorkbook` (one shared workbook per combo). Progress and the final result or
 * exception go back to the UI thread through the worker's `ProgressChanged` and
 * `RunWorkerCompleted` events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using iTextSharp.text.pdf;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class PDFToExcelDialog : Form
    {
        private DataGridView _grid;
        private Button _btnAdd, _btnRemove, _btnClear;
        private CheckBox _chkSeparate, _chkMerge;
        private CheckBox _chkPerSheet, _chkOneSheet;
        private CheckBox _chkSmart, _chkPlain;
        private CheckBox _chkAllPages, _chkCustomPages;
        private TextBox _txtPages, _txtOutDir;
        private Button _btnBrowseDir;
        private Button _btnConvert;
        private ProgressBar _progressBar;
        private Label _lblStatus;
        private BackgroundWorker _worker;
        /// <summary>
        /// Source list behind the grid's BindingSource. Because it is a plain List, every change
        /// must be followed by `RefreshGrid` or the grid keeps showing stale rows.
        /// </summary>
        private readonly List<PdfFileItem> _files = new List<PdfFileItem>();

        public PDFToExcelDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "PDF转Excel工具";
            ClientSize = new System.Drawing.Size(696, 432);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new System.Drawing.Size(640, 400);
            Font = new System.Drawing.Font("微软雅黑", 9F);

            _grid = new DataGridView
            {
                Location = new System.Drawing.Point(12, 12),
                Size = new System.Drawing.Size(520, 178),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                ColumnHeadersVisible = true,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 26,
                BackgroundColor = System.Drawing.Color.White,
                AlternatingRowsDefaultCellStyle = { BackColor = System.Drawing.Color.FromArgb(248, 248, 248) },
                ColumnHeadersDefaultCellStyle = { BackColor = System.Drawing.Color.FromArgb(235, 235, 235), Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.Black },
                AutoGenerateColumns = false,
                EnableHeadersVisualStyles = false
            };

            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Index", HeaderText = "序号", Width = 50 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "FileName", HeaderText = "文件名", Width = 160 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "FilePath", HeaderText = "路径", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            _grid.DataSource = new BindingSource { DataSource = _files };

            _btnAdd = new Button { Text = "添加PDF", Location = new System.Drawing.Point(540, 12), Width = 80, Height = 28, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnRemove = new Button { Text = "移除选中", Location = new System.Drawing.Point(540, 46), Width = 80, Height = 28, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnClear = new Button { Text = "清空列表", Location = new System.Drawing.Point(540, 80), Width = 80, Height = 28, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnAdd.Click += (s, e) => AddFiles();
            _btnRemove.Click += (s, e) => RemoveSelected();
            _btnClear.Click += (s, e) => ClearList();

            Controls.AddRange(new Control[] { _grid, _btnAdd, _btnRemove, _btnClear });

            // ---- 转换设置（所有选项都可多选，组合 = 生成的Excel个数） ----
            var lblSettings = new Label { Text = "转换设置", AutoSize = true, Location = new System.Drawing.Point(12, 200), Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold) };
            var lblHint = new Label { Text = "（可多选：勾选的每种组合都会分别生成一个Excel文件）", AutoSize = true, Location = new System.Drawing.Point(72, 201), ForeColor = System.Drawing.Color.FromArgb(150, 90, 0) };
            Controls.Add(lblSettings);
            Controls.Add(lblHint);

            _chkSeparate = new CheckBox { Text = "每个PDF生成一个Excel", Location = new System.Drawing.Point(12, 222), Checked = true, AutoSize = true };
            _chkMerge = new CheckBox { Text = "合并为一个Excel", Location = new System.Drawing.Point(200, 222), AutoSize = true };
            _chkPerSheet = new CheckBox { Text = "每页一个工作表", Location = new System.Drawing.Point(12, 248), Checked = true, AutoSize = true };
            _chkOneSheet = new CheckBox { Text = "所有页合并到同一表", Location = new System.Drawing.Point(200, 248), AutoSize = true };
            _chkSmart = new CheckBox { Text = "智能表格识别", Location = new System.Drawing.Point(12, 274), Checked = true, AutoSize = true };
            _chkPlain = new CheckBox { Text = "纯文本逐行提取", Location = new System.Drawing.Point(200, 274), AutoSize = true };
            _chkAllPages = new CheckBox { Text = "全部页面", Location = new System.Drawing.Point(12, 300), Checked = true, AutoSize = true };
            _chkCustomPages = new CheckBox { Text = "指定页", Location = new System.Drawing.Point(110, 300), AutoSize = true };
            _txtPages = new TextBox { Location = new System.Drawing.Point(175, 297), Width = 130, Enabled = false };
            _chkAllPages.CheckedChanged += (s, e) => UpdatePageBox();
            _chkCustomPages.CheckedChanged += (s, e) => { UpdatePageBox(); if (_chkCustomPages.Checked) _txtPages.Focus(); };

            var lblOut = new Label { Text = "输出文件夹:", AutoSize = true, Location = new System.Drawing.Point(12, 330) };
            _txtOutDir = new TextBox { Location = new System.Drawing.Point(88, 327), Width = 444, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _btnBrowseDir = new Button { Text = "浏览", Location = new System.Drawing.Point(540, 326), Width = 80, Height = 26, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnBrowseDir.Click += (s, e) => BrowseFolder();

            Controls.AddRange(new Control[] { _chkSeparate, _chkMerge, _chkPerSheet, _chkOneSheet, _chkSmart, _chkPlain, _chkAllPages, _chkCustomPages, _txtPages, lblOut, _txtOutDir, _btnBrowseDir });

            _progressBar = new ProgressBar { Location = new System.Drawing.Point(12, 366), Width = 500, Height = 22, Style = ProgressBarStyle.Continuous, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            _lblStatus = new Label { Text = "请添加PDF文件", AutoSize = true, Location = new System.Drawing.Point(12, 392), ForeColor = System.Drawing.Color.FromArgb(100, 100, 100), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            _btnConvert = new Button { Text = "开始转换", Location = new System.Drawing.Point(540, 362), Width = 96, Height = 40, Font = new System.Drawing.Font("微软雅黑", 10F), BackColor = System.Drawing.Color.FromArgb(31, 78, 121), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _btnConvert.FlatAppearance.BorderSize = 0;
            _btnConvert.Click += (s, e) => StartConvert();

            Controls.AddRange(new Control[] { _progressBar, _lblStatus, _btnConvert });

            _worker = new BackgroundWorker { WorkerReportsProgress = true };
            _worker.DoWork += Worker_DoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.RunWorkerCompleted += Worker_Completed;

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// The page-range box is editable only while the custom-pages option is ticked, whatever
        /// the state of the all-pages box.
        /// </summary>
        private void UpdatePageBox()
        {
            _txtPages.Enabled = _chkCustomPages.Checked;
        }

        /// <summary>
        /// Appends the chosen PDFs to the list, keeps the existing order, and skips paths already
        /// present.
        /// </summary>
        private void AddFiles()
        {
            using (var dlg = new OpenFileDialog { Filter = "PDF文件|*.pdf|所有文件|*.*", Multiselect = true, Title = "选择PDF文件" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                foreach (var f in dlg.FileNames)
                {
                    // Path comparison ignores case, so "A.pdf" and "a.pdf" in the same folder
                    // count as one entry.
                    if (_files.Any(x => string.Equals(x.FilePath, f, StringComparison.OrdinalIgnoreCase))) continue;
                    _files.Add(new PdfFileItem { FilePath = f, FileName = Path.GetFileName(f) });
                }
                RefreshGrid();
                // Fills in a default output folder only when the box is empty, taking the folder
                // of the first file in the list rather than the first one just added.
                if (string.IsNullOrEmpty(_txtOutDir.Text) && _files.Count > 0)
                    _txtOutDir.Text = Path.GetDirectoryName(_files[0].FilePath);
            }
        }

        /// <summary>
        /// Removes the highlighted rows from `_files` by their grid index. This works because the
        /// grid rows and the list share the same order through the binding.
        /// </summary>
        private void RemoveSelected()
        {
            var indices = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).ToList();
            // When no whole row is selected, for example after clicking single cells, the distinct
            // row indexes of the selected cells are used instead.
            if (indices.Count == 0)
                indices = _grid.SelectedCells.Cast<DataGridViewCell>().Select(c => c.RowIndex).Distinct().ToList();
            if (indices.Count == 0)
            {
                MessageBox.Show("请先选择要移除的文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Removing from the highest index down keeps the lower indexes valid. For selections 1
            // and 3, removing 3 first leaves index 1 pointing at the same item.
            indices.Sort((a, b) => b.CompareTo(a));
            foreach (var i in indices)
                if (i >= 0 && i < _files.Count) _files.RemoveAt(i);
            RefreshGrid();
        }

        /// <summary>
        /// Does nothing on an empty list and clears only after the user answers Yes.
        /// </summary>
        private void ClearList()
        {
            if (_files.Count == 0) return;
            if (MessageBox.Show("确定清空所有文件？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _files.Clear();
                RefreshGrid();
            }
        }

        /// <summary>
        /// Renumbers the 1-based "Index" column, then makes the bound grid re-read the list.
        /// `ResetBindings(false)` signals a data change, not a schema change.
        /// </summary>
        private void RefreshGrid()
        {
            for (int i = 0; i < _files.Count; i++) _files[i].Index = i + 1;
            ((BindingSource)_grid.DataSource).ResetBindings(false);
        }

        /// <summary>
        /// Opens the folder picker at the current output folder if that folder exists, and writes
        /// back only when the user confirms.
        /// </summary>
        private void BrowseFolder()
        {
            using (var dlg = new FolderBrowserDialog { Description = "选择输出文件夹" })
            {
                if (Directory.Exists(_txtOutDir.Text)) dlg.SelectedPath = _txtOutDir.Text;
                if (dlg.ShowDialog() == DialogResult.OK) _txtOutDir.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Validates the settings on the UI thread, expands the ticked options into combos, and
        /// hands everything to the worker. Every early return leaves the button enabled and the
        /// worker idle.
        /// </summary>
        private void StartConvert()
        {
            if (_files.Count == 0)
            {
                MessageBox.Show("请先添加PDF文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_txtOutDir.Text))
            {
                MessageBox.Show("请选择输出文件夹。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Each of the four checkbox pairs must have at least one box ticked. Otherwise the
            // combo product below, or the output-mode loop, would produce nothing.
            if (!_chkSeparate.Checked && !_chkMerge.Checked)
            {
                MessageBox.Show("请至少勾选一种输出方式（每个PDF生成一个Excel 或 合并为一个Excel）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!_chkPerSheet.Checked && !_chkOneSheet.Checked)
            {
                MessageBox.Show("请至少勾选一种工作表布局（每页一个工作表 或 所有页合并到同一表）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!_chkSmart.Checked && !_chkPlain.Checked)
            {
                MessageBox.Show("请至少勾选一种识别模式（智能表格识别 或 纯文本逐行提取）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!_chkAllPages.Checked && !_chkCustomPages.Checked)
            {
                MessageBox.Show("请至少勾选一种页面范围（全部页面 或 指定页）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Stays null unless custom pages are ticked, and the worker reads it only for combos
            // whose `CustomPages` is true.
            List<int> customPages = null;
            if (_chkCustomPages.Checked)
            {
                customPages = ParsePageRange(_txtPages.Text);
                if (customPages == null || customPages.Count == 0)
                {
                    MessageBox.Show("页码范围格式不正确，例如：1-3,5,8-10", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Creates the output folder up front, and does nothing if it already exists, so that
            // `SaveAs` later does not fail on a missing folder.
            try { Directory.CreateDirectory(_txtOutDir.Text); }
            catch (Exception ex)
            {
                MessageBox.Show("无法创建输出文件夹：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 按用户勾选的组合，展开成具体的 Excel 任务列表
            var combos = new List<Combo>();
            // The mode list holds true for smart table recognition and false for plain line
            // extraction, and layouts hold true for one sheet per page. Each list holds only the
            // ticked values, in a fixed order.
            var modes = new List<bool>();
            if (_chkSmart.Checked) modes.Add(true);
            if (_chkPlain.Checked) modes.Add(false);
            var layouts = new List<bool>();
            if (_chkPerSheet.Checked) layouts.Add(true);
            if (_chkOneSheet.Checked) layouts.Add(false);
            var pageScopes = new List<bool>(); // false=全部页面，true=指定页
            if (_chkAllPages.Checked) pageScopes.Add(false);
            if (_chkCustomPages.Checked) pageScopes.Add(true);
            // Takes the cross product of the ticked options. With both modes, per-sheet only and
            // all pages ticked, this gives 2×1×1 = 2 combos with keys "SPA" and "TPA". At most 8
            // combos are possible.
            foreach (var smart in modes)
                foreach (var perSheet in layouts)
                    foreach (var custom in pageScopes)
                        combos.Add(new Combo { Smart = smart, PerSheet = perSheet, CustomPages = custom });

            // Copies the control values into a plain object so the background thread reads no
            // controls. The Multi flags tell `BuildSuffix` when mode or layout must appear in file
            // names to keep the outputs apart.
            var opt = new ConvertOptions
            {
                Files = _files.Select(f => f.FilePath).ToList(),
                OutDir = _txtOutDir.Text.Trim(),
                Separate = _chkSeparate.Checked,
                Merge = _chkMerge.Checked,
                Combos = combos,
                CustomPages = customPages,
                MultiModes = modes.Count > 1,
                MultiLayouts = layouts.Count > 1
            };

            // The button stays disabled until `Worker_Completed`, which stops a second
            // `RunWorkerAsync` call while the worker is busy.
            _btnConvert.Enabled = false;
            _progressBar.Value = 0;
            _lblStatus.ForeColor = System.Drawing.Color.FromArgb(100, 100, 100);
            _lblStatus.Text = "正在转换...";
            _worker.RunWorkerAsync(opt);
        }

        /// <summary>
        /// Parses a comma-separated list of pages and ranges into a sorted list with duplicates
        /// removed. Returns null on blank or malformed input. For example, "1-3,5,3,8-10" gives
        /// [1,2,3,5,8,9,10], and "3-1", "0" or "1-2-3" give null. Empty pieces such as "1,,2" are
        /// skipped. Input made only of commas returns an empty list, which the caller rejects.
        /// </summary>
        private static List<int> ParsePageRange(string text)
        {
            var result = new List<int>();
            if (string.IsNullOrWhiteSpace(text)) return null;
            foreach (var part in text.Split(','))
            {
                var s = part.Trim();
                if (s.Length == 0) continue;
                if (s.Contains("-"))
                {
                    var se = s.Split('-');
                    // A piece with more than one dash, or a leading dash as in "-5", splits into a
                    // count other than two or fails to parse, so the whole input is rejected.
                    if (se.Length != 2) return null;
                    if (!int.TryParse(se[0].Trim(), out int a) || !int.TryParse(se[1].Trim(), out int b) || a < 1 || b < a)
                        return null;
                    for (int p = a; p <= b; p++) result.Add(p);
                }
                else
                {
                    if (!int.TryParse(s, out int p) || p < 1) return null;
                    result.Add(p);
                }
            }
            // Overlapping ranges such as "1-3,2-4" are deduplicated here, giving [1,2,3,4].
            return result.Distinct().OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Runs on the worker thread. It takes the running Excel instance from ExcelDna, turns
        /// screen updating off, and processes every PDF against every combo. Any exception is
        /// caught and stored in e.Result rather than thrown, so `Worker_Completed` receives either
        /// the exception or a Tuple of output paths and warning messages.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var opt = (ConvertOptions)e.Argument;
            var outputs = new List<string>();
            var failed = new HashSet<string>();

            Excel.Application app = null;
            var mergedWbs = new Dictionary<string, Excel.Workbook>(); // 每种组合一个合并工作簿，key=组合key
            try
            {
                app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
                bool oldUpdate = app.ScreenUpdating;
                // The previous `ScreenUpdating` value is restored in the inner finally even when a
                // write fails.
                app.ScreenUpdating = false;

                try
                {
                    // 合并模式：先为每种组合创建一个主工作簿
                    if (opt.Merge)
                    {
                        // In merge mode, one workbook per combo is created before any PDF is read
                        // and trimmed to a single sheet. Writes for each file are then appended to
                        // these workbooks, keyed by `Combo.Key`.
                        foreach (var combo in opt.Combos)
                        {
                            var wb = app.Workbooks.Add();
                            while (wb.Worksheets.Count > 1)
                                ((Excel.Worksheet)wb.Worksheets[wb.Worksheets.Count]).Delete();
                            mergedWbs[combo.Key] = wb;
                        }
                    }

                    // The row counters kept beside the merged workbooks start at 0 for each combo.
                    // Only the single-sheet layout uses them, because the per-sheet layout always
                    // returns 0.
                    int total = opt.Files.Count;
                    // 合并模式下，每种组合的“已写入行数”缓存，避免去读 UsedRange（那会扫到公式和值区域）
                    var mergedRows = opt.Combos.ToDictionary(c => c.Key, _ => 0);

                    for (int i = 0; i < total; i++)
                    {
                        string pdf = opt.Files[i];
                        string baseName = Path.GetFileNameWithoutExtension(pdf);
                        // Reports progress before each file is processed. With 4 files, the third
                        // file (i = 2) reports 2*100/4 = 50, so the bar reaches 100 only in
                        // `Worker_Completed`.
                        _worker.ReportProgress(i * 100 / total, string.Format("正在处理 {0}/{1}: {2}", i + 1, total, Path.GetFileName(pdf)));

                        // Each PDF is opened once and shared by all combos. Its page count bounds
                        // both the full range and the custom pages.
                        using (var reader = new PdfReader(pdf))
                        {
                            int pageCount = reader.NumberOfPages;
                            bool parsedAnyText = false;

                            foreach (var combo in opt.Combos)
                            {
                                // 本PDF在本组合下要处理的页
                                List<int> pages = new List<int>();
                                // Custom page numbers beyond this file's page count are dropped.
                                // For a 4-page PDF with [2,5,6], only page 2 is processed, and if
                                // none remain the page list is empty.
                                if (combo.CustomPages)
                                    pages = opt.CustomPages.Where(p => p >= 1 && p <= pageCount).ToList();
                                else
                                    for (int p = 1; p <= pageCount; p++) pages.Add(p);

                                var pagesData = new List<object[][]>();
                                foreach (int p in pages)
                                {
                                    // Pages are extracted again for every combo, even when two
                                    // combos use the same mode, because only the mode flag is
                                    // passed and layout does not affect extraction.
                                    var table = PdfTableExtractor.ExtractPage(reader, p, combo.Smart);
                                    pagesData.Add(table);   // 空表在写入时跳过
                                    // A file is flagged only if no page in any combo returned
                                    // rows, so one non-empty page anywhere clears the warning.
                                    if (table.Length > 0) parsedAnyText = true;
                                }

                                string suffix = BuildSuffix(combo, opt);

                                // 独立模式：每种组合各生成一个Excel
                                if (opt.Separate)
                                {
                                    // The file name is the PDF base name plus the combo suffix.
                                    // `GetUniquePath` adds "(n)" when that name already exists.
                                    string outPath = GetUniquePath(Path.Combine(opt.OutDir, baseName + suffix + ".xlsx"));
                                    Excel.Workbook wb = null;
                                    try
                                    {
                                        wb = app.Workbooks.Add();
                                        while (wb.Worksheets.Count > 1)
                                            ((Excel.Worksheet)wb.Worksheets[wb.Worksheets.Count]).Delete();
                                        FillWorkbook(wb, baseName, pagesData, combo.PerSheet);
                                        wb.SaveAs(outPath, Excel.XlFileFormat.xlOpenXMLWorkbook, Type.Missing, Type.Missing,
                                            Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange,
                                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                                        // Setting `wb` to null after a successful close stops the
                                        // finally block from closing it a second time. On failure
                                        // the finally block closes it without saving and lets the
                                        // exception reach the outer catch.
                                        wb.Close(false);
                                        wb = null;
                                    }
                                    finally { if (wb != null) try { wb.Close(false); } catch { } }
                                    outputs.Add(outPath);
                                }

                                // 合并模式：写入该组合的主工作簿
                                if (opt.Merge)
                                {
                                    var wb = mergedWbs[combo.Key];
                                    // The returned position is stored back so the next PDF's
                                    // section in this combo's workbook continues below the
                                    // previous one. `isFirst` is tied to the first file in the
                                    // list, not to the first file that had pages.
                                    mergedRows[combo.Key] = WriteMergedWorkbook(wb, baseName, pagesData, combo.PerSheet, mergedRows[combo.Key], i == 0);
                                }
                            }

                            // The warning text is shown later as the list of PDFs that yielded no
                            // text.
                            if (!parsedAnyText)
                                failed.Add(Path.GetFileName(pdf) + "：未提取到文本（可能是扫描件/图片型PDF，需OCR识别）");
                        }
                    }

                    // 保存每个组合对应的合并工作簿
                    if (opt.Merge)
                    {
                        foreach (var kv in mergedWbs)
                        {
                            // The combo is found again by key so the merged file gets the same
                            // suffix as the separate files would.
                            var combo = opt.Combos.First(c => c.Key == kv.Key);
                            string suffix = BuildSuffix(combo, opt);
                            string outPath = GetUniquePath(Path.Combine(opt.OutDir, "PDF转Excel_合并结果" + suffix + ".xlsx"));
                            kv.Value.SaveAs(outPath, Excel.XlFileFormat.xlOpenXMLWorkbook, Type.Missing, Type.Missing,
                                Type.Missing, Type.Missing, Excel.XlSaveAsAccessMode.xlNoChange,
                                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                            kv.Value.Close(false);
                            outputs.Add(outPath);
                        }
                        // Clearing the dictionary after every save stops the outer catch from
                        // closing workbooks that are already saved.
                        mergedWbs.Clear();
                    }
                }
                finally
                {
                    try { app.ScreenUpdating = oldUpdate; } catch { }
                }

                // The outputs list holds every saved path, covering separate files per PDF and
                // combo as well as merged files per combo.
                e.Result = Tuple.Create(outputs, failed.ToList());
            }
            catch (Exception ex)
            {
                // On failure, any merged workbook still open is closed without saving so nothing
                // half-written stays in the Excel session. Each close is guarded because a
                // workbook may already be closed.
                foreach (var wb in mergedWbs.Values)
                    try { wb.Close(false); } catch { }
                e.Result = ex;
            }
        }

        /// <summary>
        /// 根据组合（识别模式×工作表布局×页面范围）生成文件名后缀。
        /// 单次转换（无需区分）时不追加后缀，文件名保持为原始名称。
        /// </summary>
        private static string BuildSuffix(Combo combo, ConvertOptions opt)
        {
            var parts = new List<string>();
            if (opt.MultiModes) parts.Add(combo.Smart ? "智能表格" : "纯文本");
            if (opt.MultiLayouts) parts.Add(combo.PerSheet ? "每页分表" : "合并单表");
            if (combo.CustomPages) parts.Add("指定页");
            // A single-mode, single-layout, all-pages run gives "". A custom-pages combo always
            // adds its tag, so with both modes and custom pages the suffix is "_智能表格_指定页".
            return parts.Count > 0 ? "_" + string.Join("_", parts) : "";
        }

        /// <summary>
        /// 把一个PDF的提取结果写入合并工作簿的空行/工作表。
        /// mergedRows 是本组合此前已写入的总行数（0表示工作簿为空）。
        /// 返回写入后的新“下一行”位置。
        /// </summary>
        private int WriteMergedWorkbook(Excel.Workbook wb, string pdfName, List<object[][]> pagesData, bool perSheet, int mergedRows, bool isFirst)
        {
            // In the per-sheet layout, each page entry becomes a new sheet appended at the end,
            // including pages with no rows, which stay empty. In the single-sheet layout, the file
            // name is written as a heading row followed by its non-empty tables on the first
            // sheet.
            if (perSheet)
            {
                // 每页单独一个工作表
                Excel.Worksheet blank = null;
                // The empty starting sheet of the merged workbook is marked for removal only while
                // writing the first file in the list.
                if (isFirst && wb.Worksheets.Count == 1)
                    blank = (Excel.Worksheet)wb.Worksheets[1];
                for (int i = 0; i < pagesData.Count; i++)
                {
                    // Adding after the current last sheet keeps the sheets in file and page order.
                    Excel.Worksheet sheet = (Excel.Worksheet)wb.Worksheets.Add(Type.Missing, wb.Worksheets[wb.Worksheets.Count], Type.Missing, Type.Missing);
                    string name = SanitizeSheetName(pdfName + (pagesData.Count > 1 ? "_p" + (i + 1) : ""));
                    sheet.Name = name;
                    WriteTableToSheet(sheet, pagesData[i]);
                }
                // The starting sheet is deleted only after at least one new sheet exists, because
                // a workbook cannot be left without a visible sheet.
                if (blank != null && pagesData.Count > 0)
                    blank.Delete();
                // Per-sheet output needs no row tracking, so the counter stays 0.
                return 0;
            }
            else
            {
                // 所有表合并到“合并结果”工作表，每个PDF/页段之间空一行避免误判为同一表
                Excel.Worksheet ws = (Excel.Worksheet)wb.Worksheets[1];
                // The sheet is named once, on the first file. Later calls only append rows below.
                if (isFirst) ws.Name = SanitizeSheetName(Truncate("合并结果", 31));
                // Trace: on the first file the name goes in row 1, a 3-row table fills rows 2-4,
                // and the method returns 6. The next file starts at 6+1, plus one more for the
                // gap, so its name lands in row 8.
                int row = mergedRows + 1;
                if (mergedRows > 0) row++; // 不是第一个PDF时空一行
                ws.Cells[row, 1] = pdfName;
                row++;
                foreach (var table in pagesData)
                {
                    if (table.Length == 0) continue;
                    WriteTableAt(ws, table, ref row);
                    row++; // 表之间空一行
                }
                return row;
            }
        }

        /// <summary>
        /// Fills a fresh one-sheet workbook for one PDF and combo. Per-sheet reuses the existing
        /// first sheet for page 1 and appends sheets for the rest. Single-sheet stacks the
        /// non-empty tables on the first sheet with a blank row between them.
        /// </summary>
        private void FillWorkbook(Excel.Workbook wb, string pdfName, List<object[][]> pagesData, bool perSheet)
        {
            if (perSheet)
            {
                var ws = (Excel.Worksheet)wb.Worksheets[1];
                if (pagesData.Count > 0)
                {
                    // A single-page PDF keeps the bare base name. Multi-page output gets "_p1",
                    // "_p2" and so on, each cut to Excel's 31-character sheet-name limit.
                    ws.Name = SanitizeSheetName(pagesData.Count > 1 ? pdfName + "_p1" : Truncate(pdfName, 31));
                    WriteTableToSheet(ws, pagesData[0]);
                }
                for (int i = 1; i < pagesData.Count; i++)
                {
                    Excel.Worksheet s = (Excel.Worksheet)wb.Worksheets.Add(Type.Missing, wb.Worksheets[wb.Worksheets.Count], Type.Missing, Type.Missing);
                    s.Name = SanitizeSheetName(pdfName + "_p" + (i + 1));
                    WriteTableToSheet(s, pagesData[i]);
                }
            }
            else
            {
                // 所有表合并到第一个工作表，表之间空一行，避免被误判为同一表
                var ws = (Excel.Worksheet)wb.Worksheets[1];
                ws.Name = SanitizeSheetName(Truncate(pdfName, 31));
                // Trace: a 3-row table fills rows 1-3 and leaves row at 4. The next table then
                // skips to 5 and fills 5-6, so exactly one blank row separates the tables.
                int row = 1;
                foreach (var table in pagesData)
                {
                    if (table.Length == 0) continue;
                    if (row > 1) row++;
                    WriteTableAt(ws, table, ref row);
                }
            }
        }

        /// <summary>
        /// Writes a table from cell A1. Null or empty tables leave the sheet untouched.
        /// </summary>
        private static void WriteTableToSheet(Excel.Worksheet ws, object[][] table)
        {
            if (table == null || table.Length == 0) return;
            int row1 = 1;
            WriteTableAt(ws, table, ref row1);
        }

        /// <summary>
        /// Writes a jagged table as one rectangular block starting at column A of `startRow`, then
        /// moves `startRow` just past it. A table whose rows are all empty writes nothing and
        /// leaves `startRow` unchanged.
        /// </summary>
        private static void WriteTableAt(Excel.Worksheet ws, object[][] table, ref int startRow)
        {
            if (table == null || table.Length == 0) return;
            int rows = table.Length;
            // Width is the longest row, and shorter rows are padded with empty strings. Rows [a,b]
            // and [c] become a 2×2 block holding c and "".
            int cols = table.Max(r => r.Length);
            if (cols == 0) return;
            object[,] arr = new object[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    arr[r, c] = c < table[r].Length ? table[r][c] : "";
            Excel.Range start = (Excel.Range)ws.Cells[startRow, 1];
            Excel.Range end = (Excel.Range)ws.Cells[startRow + rows - 1, cols];
            // A single `Range.Value` assignment of the whole 2-D array pushes the block in one
            // interop call instead of one call per cell.
            ws.Range[start, end].Value[Excel.XlRangeValueDataType.xlRangeValueDefault] = arr;
            startRow += rows;
        }

        /// <summary>
        /// Returns the path unchanged if no file exists there. Otherwise it tries "name(1).ext"
        /// through "name(999).ext" and uses the first free one.
        /// </summary>
        private static string GetUniquePath(string path)
        {
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 1; i < 1000; i++)
            {
                string candidate = Path.Combine(dir, name + "(" + i + ")" + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            // When all 999 numbered names are taken, it falls back to a timestamp to the second,
            // which is not checked for existence.
            return Path.Combine(dir, name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ext);
        }

        private static string SanitizeSheetName(string name)
        {
            // Truncation happens before replacement, and replacing one character with another
            // keeps the length, so the result never exceeds 31 characters.
            name = Truncate(name, 31);
            foreach (var ch in new[] { '\\', '/', '?', '*', '[', ']', ':' })
                name = name.Replace(ch, '_');
            // An empty input would give an empty sheet name, which Excel rejects, so "Sheet" is
            // used instead.
            return name.Length == 0 ? "Sheet" : name;
        }

        private static string Truncate(string s, int max)
        {
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// Runs on the UI thread because the worker was started from it. The bar value is capped at
        /// 100.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            _progressBar.Value = Math.Min(e.ProgressPercentage, 100);
            _lblStatus.Text = (string)e.UserState;
        }

        /// <summary>
        /// Re-enables conversion and shows either the failure or a summary. The result is an
        /// Exception or the Tuple set at the end of `Worker_DoWork`.
        /// </summary>
        private void Worker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            _btnConvert.Enabled = true;
            _progressBar.Value = 100;

            // The exception is unwrapped through `ExceptionHelper` before its type name and
            // message are shown.
            if (e.Result is Exception ex)
            {
                _lblStatus.Text = "转换失败";
                _lblStatus.ForeColor = System.Drawing.Color.Red;
                var inner = ExceptionHelper.Unwrap(ex);
                MessageBox.Show(inner.GetType().Name + ": " + inner.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var tuple = (Tuple<List<string>, List<string>>)e.Result;
            var outputs = tuple.Item1;
            var failed = tuple.Item2;

            _lblStatus.Text = string.Format("转换完成，共生成 {0} 个Excel文件", outputs.Count);
            _lblStatus.ForeColor = System.Drawing.Color.FromArgb(0, 120, 0);

            string msg = "转换完成！共生成 " + outputs.Count + " 个Excel文件。";
            // The message lists at most the first 10 files that yielded no text, though the list
            // may hold more.
            if (failed.Count > 0)
                msg += "\r\n\r\n以下文件未提取到文本（可能是扫描件）：\r\n" + string.Join("\r\n", failed.Take(10));

            msg += "\r\n\r\n是否打开输出文件夹？";
            if (MessageBox.Show(msg, "完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try
                {
                    // Explorer opens with the first output file selected. When nothing was
                    // produced, it opens the output folder itself, and any launch failure is
                    // ignored.
                    string first = outputs.FirstOrDefault();
                    if (first != null) Process.Start("explorer.exe", "/select,\"" + first + "\"");
                    else Process.Start("explorer.exe", "\"" + _txtOutDir.Text + "\"");
                }
                catch { }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks for confirmation only while a conversion is running. Answering Yes lets the
            // form close without sending any cancel request to the worker.
            if (_worker.IsBusy)
            {
                if (MessageBox.Show("正在转换中，确定关闭？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// One combination of mode, layout and page scope.
        /// </summary>
        private class Combo
        {
            public bool Smart;
            public bool PerSheet;
            public bool CustomPages;
            /// <summary>
            /// Key is a three-letter code: S/T for smart or plain text, P/O for per-page or one
            /// sheet, C/A for custom or all pages. For example, smart, one sheet and custom pages
            /// gives "SOC", so each of the up to 8 combos has a distinct key.
            /// </summary>
            public string Key => (Smart ? "S" : "T") + (PerSheet ? "P" : "O") + (CustomPages ? "C" : "A");
        }

        /// <summary>
        /// Snapshot handed to the worker as its argument. `CustomPages` here is the parsed page
        /// list, separate from the flag of the same name on `Combo`.
        /// </summary>
        private class ConvertOptions
        {
            public List<string> Files;
            public string OutDir;
            public bool Separate;
            public bool Merge;
            public List<Combo> Combos;
            public List<int> CustomPages;
            public bool MultiModes;
            public bool MultiLayouts;
        }
    }
}
