/*
 * Lets the user print from a running Excel instance in one of two modes: checked worksheets of the
 * active workbook, or checked open workbooks together with workbook files picked from disk. The
 * constructor builds the controls and then fills both checked lists from Excel. The radio buttons
 * toggle which group of controls is visible and move the shared refresh button. The print button
 * routes to PrintSheets or PrintWorkbooks by mode; each asks for confirmation, hides the dialog,
 * turns off Excel screen updating and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 批量打印对话框：支持打印当前工作簿中的工作表，或选择指定工作簿进行批量打印。
    /// </summary>
    public class BatchPrintDialog : Form
    {
        /// <summary>
        /// Excel instance every list is read from and every print goes through; it is supplied by
        /// the caller and is not released here.
        /// </summary>
        private readonly Excel.Application _excelApp;
        /// <summary>
        /// Full paths of picked files, kept in step with _lbFileWorkbooks, which shows only file
        /// names, so both must always be added to and cleared together.
        /// </summary>
        private readonly List<string> _fileWorkbookPaths = new List<string>();

        // ==================== 控件 ====================
        private Label _lblMode;              // 打印对象模式标签
        /// <summary>
        /// Both radio buttons share OnModeChanged, so a switch raises it twice, once for each
        /// button.
        /// </summary>
        private RadioButton _rbSheets;       // 工作表模式单选
        private RadioButton _rbWorkbooks;    // 工作簿模式单选
        /// <summary>
        /// The same button serves both modes; ShowSheetMode and ShowWorkbookMode move it under
        /// whichever list is visible.
        /// </summary>
        private Button _btnRefresh;          // 刷新列表按钮

        // 工作表列表
        private Label _lblSheets;
        /// <summary>
        /// Items are plain sheet-name strings; PrintSheets later looks each sheet up by this name.
        /// </summary>
        private CheckedListBox _clbSheets;
        private Button _btnSelectAllSheets;
        private Button _btnDeselectAllSheets;

        // 已打开工作簿列表
        private Label _lblOpenWbs;
        /// <summary>
        /// Items are workbook Name values that PrintWorkbooks resolves again through
        /// Workbooks[name] at print time.
        /// </summary>
        private CheckedListBox _clbOpenWorkbooks;
        private Button _btnSelectAllWbs;
        private Button _btnDeselectAllWbs;

        // 未打开的工作簿文件列表
        private GroupBox _groupFile;
        private ListBox _lbFileWorkbooks;
        private Button _btnAddFiles;
        private Button _btnClearFiles;

        // 打印选项
        private GroupBox _groupPrintOptions;

        // 操作按钮
        private Button _btnPrint;
        private Button _btnExit;
        private LinkLabel _lnkVideo;

        // ==================== 构造 ====================
        public BatchPrintDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            // Both lists start empty here, so the refresh rule checks every item on first load.
            RefreshSheets();
            RefreshOpenWorkbooks();
        }

        // ==================== 界面初始化 ====================
        private void InitializeComponent()
        {
            // ---- 窗口属性 ----
            this.Text = "批量打印";
            this.ClientSize = new System.Drawing.Size(900, 800);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 10f);

            // ---- 打印对象模式选择 ----
            _lblMode = new Label
            {
                Text = "打印对象：",
                Location = new System.Drawing.Point(16, 16),
                AutoSize = true
            };
            this.Controls.Add(_lblMode);

            _rbSheets = new RadioButton
            {
                Text = "工作表(S)",
                Location = new System.Drawing.Point(36, 62),
                Size = new System.Drawing.Size(180, 38),
                Checked = true
            };
            _rbSheets.CheckedChanged += OnModeChanged;
            this.Controls.Add(_rbSheets);

            _rbWorkbooks = new RadioButton
            {
                Text = "工作簿(W)",
                Location = new System.Drawing.Point(36, 116),
                Size = new System.Drawing.Size(180, 38)
            };
            _rbWorkbooks.CheckedChanged += OnModeChanged;
            this.Controls.Add(_rbWorkbooks);

            // ---- 工作表列表（左侧） ----
            const int LeftX = 16;
            const int ListTopY = 280;
            const int ListWidth = 440;
            const int ListHeight = 260;

            _lblSheets = new Label
            {
                Text = "选择要打印的工作表：",
                Location = new System.Drawing.Point(LeftX, ListTopY - 55),
                AutoSize = true,
                Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold)
            };
            this.Controls.Add(_lblSheets);

            _clbSheets = new CheckedListBox
            {
                Location = new System.Drawing.Point(LeftX, ListTopY),
                Size = new System.Drawing.Size(ListWidth, ListHeight),
                CheckOnClick = true,
                BorderStyle = BorderStyle.FixedSingle,
                ScrollAlwaysVisible = true
            };
            this.Controls.Add(_clbSheets);

            _btnSelectAllSheets = new Button
            {
                Text = "全选",
                Location = new System.Drawing.Point(LeftX, ListTopY + ListHeight + 10),
                Size = new System.Drawing.Size(100, 40),
                FlatStyle = FlatStyle.Flat
            };
            _btnSelectAllSheets.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(30, 130, 76);
            _btnSelectAllSheets.FlatAppearance.BorderSize = 1;
            _btnSelectAllSheets.Click += (s, e) =>
            {
                SetAllSheetChecked(true);
                HighlightButton(_btnSelectAllSheets, _btnDeselectAllSheets);
            };
            this.Controls.Add(_btnSelectAllSheets);

            _btnDeselectAllSheets = new Button
            {
                Text = "全不选",
                Location = new System.Drawing.Point(LeftX + 112, ListTopY + ListHeight + 10),
                Size = new System.Drawing.Size(120, 40),
                FlatStyle = FlatStyle.Flat
            };
            _btnDeselectAllSheets.FlatAppearance.BorderColor = System.Drawing.Color.Gray;
            _btnDeselectAllSheets.FlatAppearance.BorderSize = 1;
            _btnDeselectAllSheets.Click += (s, e) =>
            {
                SetAllSheetChecked(false);
                HighlightButton(_btnDeselectAllSheets, _btnSelectAllSheets);
            };
            this.Controls.Add(_btnDeselectAllSheets);

            _btnRefresh = new Button
            {
                Text = "刷新列表",
                Location = new System.Drawing.Point(LeftX + 246, ListTopY + ListHeight + 10),
                Size = new System.Drawing.Size(130, 40)
            };
            _btnRefresh.Click += (s, e) => { RefreshSheets(); RefreshOpenWorkbooks(); };
            this.Controls.Add(_btnRefresh);

            // ---- 已打开工作簿列表（左侧，工作簿模式显示） ----
            const int WbListHeight = 220;

            _lblOpenWbs = new Label
            {
                Text = "已打开的工作簿：",
                Location = new System.Drawing.Point(LeftX, ListTopY - 55),
                AutoSize = true,
                Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold)
            };
            this.Controls.Add(_lblOpenWbs);

            _clbOpenWorkbooks = new CheckedListBox
            {
                Location = new System.Drawing.Point(LeftX, ListTopY),
                Size = new System.Drawing.Size(ListWidth, WbListHeight),
                CheckOnClick = true,
                BorderStyle = BorderStyle.FixedSingle,
                ScrollAlwaysVisible = true
            };
            this.Controls.Add(_clbOpenWorkbooks);

            _btnSelectAllWbs = new Button
            {
                Text = "全选",
                Location = new System.Drawing.Point(LeftX, ListTopY + WbListHeight + 10),
                Size = new System.Drawing.Size(100, 40),
                FlatStyle = FlatStyle.Flat
            };
            _btnSelectAllWbs.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(30, 130, 76);
            _btnSelectAllWbs.FlatAppearance.BorderSize = 1;
            _btnSelectAllWbs.Click += (s, e) =>
            {
                SetAllOpenWbChecked(true);
                HighlightButton(_btnSelectAllWbs, _btnDeselectAllWbs);
            };
            this.Controls.Add(_btnSelectAllWbs);

            _btnDeselectAllWbs = new Button
            {
                Text = "全不选",
                Location = new System.Drawing.Point(LeftX + 112, ListTopY + WbListHeight + 10),
                Size = new System.Drawing.Size(120, 40),
                FlatStyle = FlatStyle.Flat
            };
            _btnDeselectAllWbs.FlatAppearance.BorderColor = System.Drawing.Color.Gray;
            _btnDeselectAllWbs.FlatAppearance.BorderSize = 1;
            _btnDeselectAllWbs.Click += (s, e) =>
            {
                SetAllOpenWbChecked(false);
                HighlightButton(_btnDeselectAllWbs, _btnSelectAllWbs);
            };
            this.Controls.Add(_btnDeselectAllWbs);

            // 未打开工作簿（通过文件选择）
            const int FileGroupTopY = ListTopY + WbListHeight + 10 + 56;

            _groupFile = new GroupBox
            {
                Text = "未打开的工作簿（通过文件选择）",
                Location = new System.Drawing.Point(LeftX, FileGroupTopY),
                Size = new System.Drawing.Size(440, 160)
            };
            this.Controls.Add(_groupFile);

            _lbFileWorkbooks = new ListBox
            {
                Location = new System.Drawing.Point(12, 28),
                Size = new System.Drawing.Size(330, 110),
                BorderStyle = BorderStyle.FixedSingle,
                HorizontalScrollbar = true
            };
            _groupFile.Controls.Add(_lbFileWorkbooks);

            _btnAddFiles = new Button
            {
                Text = "添加文件",
                Location = new System.Drawing.Point(350, 28),
                Size = new System.Drawing.Size(80, 32)
            };
            _btnAddFiles.Click += (s, e) => AddWorkbookFiles();
            _groupFile.Controls.Add(_btnAddFiles);

            _btnClearFiles = new Button
            {
                Text = "清除",
                Location = new System.Drawing.Point(350, 78),
                Size = new System.Drawing.Size(80, 32)
            };
            _btnClearFiles.Click += (s, e) =>
            {
                _fileWorkbookPaths.Clear();
                _lbFileWorkbooks.Items.Clear();
            };
            _groupFile.Controls.Add(_btnClearFiles);

            // ---- 右侧：打印选项 ----
            _groupPrintOptions = new GroupBox
            {
                Text = "打印选项",
                Location = new System.Drawing.Point(480, 105),
                Size = new System.Drawing.Size(390, 480)
            };
            this.Controls.Add(_groupPrintOptions);

            var lblInfo = new Label
            {
                Text = "提示：\n\n" +
                    "• 工作表模式：可选择当前工作簿中的\n  部分工作表进行批量打印。\n\n" +
                    "• 工作簿模式：可选择已打开的工作簿，\n  或通过添加文件按钮指定未打开的\n  工作簿进行批量打印。\n\n" +
                    "• 请确保打印机设置正确后再执行打印。\n\n" +
                    "• 未打开的工作簿在打印时会自动以只读\n  方式打开，打印后自动关闭。",
                Location = new System.Drawing.Point(16, 40),
                Size = new System.Drawing.Size(360, 400),
                ForeColor = System.Drawing.Color.Gray
            };
            _groupPrintOptions.Controls.Add(lblInfo);

            // ---- 底部按钮 ----
            _btnPrint = new Button
            {
                Text = "开始打印",
                Location = new System.Drawing.Point(605, 690),
                Size = new System.Drawing.Size(130, 42),
                BackColor = System.Drawing.Color.FromArgb(30, 130, 76),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnPrint.FlatAppearance.BorderSize = 0;
            _btnPrint.Click += (s, e) => ExecutePrint();
            this.Controls.Add(_btnPrint);

            _btnExit = new Button
            {
                Text = "退出",
                Location = new System.Drawing.Point(750, 690),
                Size = new System.Drawing.Size(130, 42)
            };
            _btnExit.Click += (s, e) => this.Close();
            this.Controls.Add(_btnExit);

            // ---- 操作视频链接（底部最左侧） ----
            _lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new System.Drawing.Point(16, 770),
                Font = new System.Drawing.Font("微软雅黑", 9F),
                LinkColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ActiveLinkColor = System.Drawing.Color.FromArgb(0, 90, 170),
                VisitedLinkColor = System.Drawing.Color.FromArgb(100, 100, 100),
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            _lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://videos.example/demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/demo", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(_lnkVideo);

            // 初始化显示 sheet 模式
            ShowSheetMode(true);
            ShowWorkbookMode(false);
            ScreenHelper.Adapt(this);
        }

        // ==================== 模式切换 ====================
        private void OnModeChanged(object sender, EventArgs e)
        {
            // Only _rbSheets is read, so both CheckedChanged calls give the same layout.
            bool sheetMode = _rbSheets.Checked;
            ShowSheetMode(sheetMode);
            ShowWorkbookMode(!sheetMode);
        }

        private void ShowSheetMode(bool visible)
        {
            _clbSheets.Visible = visible;
            _btnSelectAllSheets.Visible = visible;
            _btnDeselectAllSheets.Visible = visible;
            _lblSheets.Visible = visible;

            if (visible)
            {
                // 工作表模式下将刷新按钮定位到工作表列表底部
                const int ListTopY = 280;
                const int ListHeight = 260;
                const int LeftX = 16;
                // The position is 16+246=262 by 280+260+10=550, just under the sheet list and
                // matching the constructor.
                _btnRefresh.Location = new System.Drawing.Point(LeftX + 246, ListTopY + ListHeight + 10);
            }
        }

        private void ShowWorkbookMode(bool visible)
        {
            _clbOpenWorkbooks.Visible = visible;
            _btnSelectAllWbs.Visible = visible;
            _btnDeselectAllWbs.Visible = visible;
            // The file group is shown only in workbook mode, placed at y 566 below the
            // open-workbook buttons.
            _groupFile.Visible = visible;
            _lblOpenWbs.Visible = visible;

            if (visible)
            {
                // 工作簿模式下将刷新按钮定位到已打开工作簿列表底部
                const int ListTopY = 280;
                const int WbListHeight = 220;
                const int LeftX = 16;
                // The position is 262 by 280+220+10=510, under the shorter workbook list.
                _btnRefresh.Location = new System.Drawing.Point(LeftX + 246, ListTopY + WbListHeight + 10);
            }
        }

        // ==================== 刷新列表 ====================
        private void RefreshSheets()
        {
            try
            {
                // 保存当前选中状态
                var checkedSheets = new HashSet<string>();
                // Checked names are remembered before clearing, so a refresh keeps the user's
                // choices by name rather than by index.
                for (int i = 0; i < _clbSheets.Items.Count; i++)
                {
                    if (_clbSheets.GetItemChecked(i))
                        checkedSheets.Add(_clbSheets.Items[i].ToString());
                }

                // Items are added as the loop goes, so if a later step throws, the list keeps the
                // names added so far.
                _clbSheets.Items.Clear();

                var activeWb = _excelApp.ActiveWorkbook;
                // With no active workbook the list stays empty.
                if (activeWb == null) return;

                foreach (Excel.Worksheet ws in activeWb.Sheets)
                {
                    // An empty set means nothing was checked, which checks everything; for
                    // example, after the user unchecks all sheets, a refresh checks every sheet
                    // again.
                    bool isChecked = checkedSheets.Count == 0 || checkedSheets.Contains(ws.Name);
                    _clbSheets.Items.Add(ws.Name, isChecked);
                }
            }
            catch
            {
                // 忽略获取失败
            }
        }

        private void RefreshOpenWorkbooks()
        {
            try
            {
                var checkedNames = new HashSet<string>();
                for (int i = 0; i < _clbOpenWorkbooks.Items.Count; i++)
                {
                    if (_clbOpenWorkbooks.GetItemChecked(i))
                        checkedNames.Add(_clbOpenWorkbooks.Items[i].ToString());
                }

                _clbOpenWorkbooks.Items.Clear();

                foreach (Excel.Workbook wb in _excelApp.Workbooks)
                {
                    // Same rule as for sheets: with no previous checks every workbook comes in
                    // checked, otherwise only names checked before stay checked.
                    bool isChecked = checkedNames.Count == 0 || checkedNames.Contains(wb.Name);
                    _clbOpenWorkbooks.Items.Add(wb.Name, isChecked);
                }
            }
            catch
            {
                // 忽略获取失败
            }
        }

        // ==================== 全选 / 全不选 ====================
        private void SetAllSheetChecked(bool isChecked)
        {
            // Used by the select-all and deselect-all buttons, which also call HighlightButton to
            // mark the one last pressed.
            for (int i = 0; i < _clbSheets.Items.Count; i++)
                _clbSheets.SetItemChecked(i, isChecked);
        }

        private void SetAllOpenWbChecked(bool isChecked)
        {
            for (int i = 0; i < _clbOpenWorkbooks.Items.Count; i++)
                _clbOpenWorkbooks.SetItemChecked(i, isChecked);
        }

        // ==================== 文件选择 ====================
        private void AddWorkbookFiles()
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "选择要打印的工作簿";
                ofd.Filter = "Excel文件|*.xls;*.xlsx;*.xlsm;*.xlsb|所有文件|*.*";
                // Several files can be picked at once.
                ofd.Multiselect = true;

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    foreach (string path in ofd.FileNames)
                    {
                        // List.Contains compares exact strings, so the same file reached by a
                        // differently cased path is added twice.
                        if (!_fileWorkbookPaths.Contains(path))
                        {
                            _fileWorkbookPaths.Add(path);
                            // Only the file name is shown, so two files with the same name in
                            // different folders appear with identical labels.
                            _lbFileWorkbooks.Items.Add(System.IO.Path.GetFileName(path));
                        }
                    }
                }
            }
        }

        // ==================== 执行打印 ====================
        private void ExecutePrint()
        {
            try
            {
                // The mode is read at click time, so only the visible list is printed.
                if (_rbSheets.Checked)
                {
                    PrintSheets();
                }
                else
                {
                    PrintWorkbooks();
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown by either print path, such as a failed sheet lookup; the
                // finally blocks have already shown the dialog again.
                ShowMessageBox("打印失败: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 打印当前工作簿中被选中的工作表。
        /// </summary>
        private void PrintSheets()
        {
            var activeWb = _excelApp.ActiveWorkbook;
            if (activeWb == null)
            {
                ShowMessageBox("没有活动的工作簿。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Names are collected in list order, which sets the order of the selection.
            var selectedSheets = new List<string>();
            for (int i = 0; i < _clbSheets.Items.Count; i++)
            {
                if (_clbSheets.GetItemChecked(i))
                    selectedSheets.Add(_clbSheets.Items[i].ToString());
            }

            if (selectedSheets.Count == 0)
            {
                ShowMessageBox("没有选中要打印的工作表。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var result = ShowMessageBox(
                $"将批量打印当前工作簿中的 {selectedSheets.Count} 个工作表，是否继续？",
                "确认打印", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            // Any answer other than Yes stops before the dialog is hidden or Excel is changed.
            if (result != DialogResult.Yes) return;

            // 隐藏窗口使其不影响打印
            this.Hide();
            // The previous setting is saved so the finally block restores it rather than forcing
            // it on.
            bool originalUpdating = _excelApp.ScreenUpdating;
            _excelApp.ScreenUpdating = false;

            try
            {
                // 选中所有要打印的工作表
                var sheetsToPrint = new Excel.Worksheet[selectedSheets.Count];
                for (int i = 0; i < selectedSheets.Count; i++)
                {
                    // Each sheet is looked up by its listed name in the active workbook.
                    sheetsToPrint[i] = activeWb.Sheets[selectedSheets[i]] as Excel.Worksheet;
                }

                if (sheetsToPrint.Length > 0)
                {
                    // Select(true) replaces the selection with the first sheet and Select(false)
                    // adds each further one, so SelectedSheets then holds exactly the chosen
                    // sheets and one PrintOutEx call prints them together; the selection stays
                    // changed afterwards.
                    sheetsToPrint[0].Select(true);
                    for (int i = 1; i < sheetsToPrint.Length; i++)
                    {
                        sheetsToPrint[i].Select(false);
                    }

                    // 批量打印所有选中的工作表
                    _excelApp.ActiveWindow.SelectedSheets.PrintOutEx(Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
            }
            finally
            {
                // Runs even if printing throws, so Excel updating and the dialog always come back.
                _excelApp.ScreenUpdating = originalUpdating;
                this.Show();
            }

            // The count is what was sent to the print call, not a confirmation from the printer.
            ShowMessageBox($"已发送 {selectedSheets.Count} 个工作表到打印机。", "打印完成",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// 批量打印选定的工作簿。
        /// 来自已打开的工作簿：直接打印（保留打开状态）；
        /// 来自文件添加的工作簿：以只读方式打开后打印再关闭。
        /// </summary>
        private void PrintWorkbooks()
        {
            // 收集已打开的工作簿
            var openWorkbooks = new List<Excel.Workbook>();
            for (int i = 0; i < _clbOpenWorkbooks.Items.Count; i++)
            {
                if (_clbOpenWorkbooks.GetItemChecked(i))
                {
                    string wbName = _clbOpenWorkbooks.Items[i].ToString();
                    try
                    {
                        // A name that no longer resolves, such as a workbook closed since the last
                        // refresh, is skipped without counting as a failure.
                        Excel.Workbook wb = _excelApp.Workbooks[wbName] as Excel.Workbook;
                        if (wb != null)
                            openWorkbooks.Add(wb);
                    }
                    catch
                    {
                        // 工作簿可能已被关闭
                    }
                }
            }

            // Every added path counts here whether or not it can later be opened.
            int fileCount = _fileWorkbookPaths.Count;
            // Example: 2 checked open workbooks plus 3 files gives 5 in the confirmation text.
            int totalCount = openWorkbooks.Count + fileCount;

            if (totalCount == 0)
            {
                ShowMessageBox("没有选中要打印的工作簿。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var result = ShowMessageBox(
                $"将批量打印 {totalCount} 个工作簿（{openWorkbooks.Count} 个已打开，{fileCount} 个文件），是否继续？",
                "确认打印", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result != DialogResult.Yes) return;

            // 隐藏窗口
            this.Hide();
            int successCount = 0;
            int failCount = 0;
            bool originalUpdating = _excelApp.ScreenUpdating;
            _excelApp.ScreenUpdating = false;

            try
            {
                // 1) 打印已打开的工作簿（不打开不关闭）
                foreach (var wb in openWorkbooks)
                {
                    // Each workbook has its own try, so one failure is counted and the loop goes
                    // on.
                    try
                    {
                        wb.PrintOutEx(Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        successCount++;
                    }
                    catch
                    {
                        failCount++;
                    }
                }

                // 2) 打印通过文件添加的工作簿（只读方式打开 → 打印 → 关闭）
                foreach (var filePath in _fileWorkbookPaths)
                {
                    // Starts as null so the finally block can tell whether Open succeeded.
                    Excel.Workbook wb = null;
                    try
                    {
                        // The third argument opens the file read-only.
                        wb = _excelApp.Workbooks.Open(filePath, Type.Missing, true, // ReadOnly
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                        wb.PrintOutEx(Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        successCount++;
                    }
                    catch
                    {
                        failCount++;
                    }
                    finally
                    {
                        if (wb != null)
                        {
                            // Close(false) closes without saving, and ReleaseComObject drops this
                            // side's COM reference; open workbooks from the list are never closed.
                            wb.Close(false, Type.Missing, Type.Missing);
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(wb);
                        }
                    }
                }
            }
            finally
            {
                _excelApp.ScreenUpdating = originalUpdating;
                this.Show();
            }

            // Example: with 5 confirmed, 4 printed and 1 failed reads success 4, failure 1; a
            // skipped closed workbook is counted in neither.
            ShowMessageBox($"打印完成！\n成功: {successCount} 个\n失败: {failCount} 个",
                "打印完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ==================== 辅助方法 ====================

        /// <summary>高亮激活按钮（绿色），非激活按钮恢复默认颜色。</summary>
        private void HighlightButton(Button active, Button inactive)
        {
            // The same green as the print button and the select-all border.
            active.BackColor = System.Drawing.Color.FromArgb(30, 130, 76);
            active.ForeColor = System.Drawing.Color.White;
            inactive.BackColor = System.Drawing.SystemColors.Control;
            inactive.ForeColor = System.Drawing.SystemColors.ControlText;
        }

        /// <summary>MessageBox 前后保护 TopMost 状态，防止弹窗被主窗口遮挡。</summary>
        private DialogResult ShowMessageBox(string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // TopMost is dropped while the box is up so it is not hidden behind this dialog, then
            // set back.
            this.TopMost = false;
            var result = MessageBox.Show(text, caption, buttons, icon);
            this.TopMost = true;
            return result;
        }
    }
}
