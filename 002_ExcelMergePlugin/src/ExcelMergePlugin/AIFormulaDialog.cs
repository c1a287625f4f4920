/*
 * Provides a dialog that turns a plain-language request into an Excel formula or VBA code and then
 * writes that result into the active workbook. Generate reads the chosen sheet and range into a
 * tab-separated text sample with GetDataSample, sends it with the description and stored key to
 * AIService on a pool thread, and shows the returned text. Apply writes that text either as a cell
 * formula or into a new VBA module. Every background task reports back through BeginInvoke, and
 * SetLoading drives the shared _isGenerating flag that blocks closing while work is in flight.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class AIFormulaDialog : Form
    {
        /// <summary>
        /// Win32 SendMessage with a string lParam, so the cue text is marshalled as a native string
        /// pointer; CharSet.Auto picks the wide form on current Windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// Edit-control message that sets the grey placeholder text shown while a TextBox is empty.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Filled from the active workbook's worksheets each time the list drops down and once on
        /// Load.
        /// </summary>
        private ComboBox _cboDataSheet;
        /// <summary>
        /// Holds a relative A1 address; when empty, GetDataSample falls back to the sheet's
        /// UsedRange.
        /// </summary>
        private TextBox _txtRange;
        private Button _btnPickRange;
        /// <summary>
        /// Target address for a formula; it is resolved on the active sheet, not on the sheet
        /// chosen in _cboDataSheet.
        /// </summary>
        private TextBox _txtOutputRange;
        private Button _btnPickOutputRange;
        private TextBox _txtDescription;
        private RadioButton _rbFormula;
        private RadioButton _rbVBA;
        private Label _lblKeyStatus;
        private Button _btnSetKey;
        private Button _btnTestKey;
        private Button _btnGenerate;
        /// <summary>
        /// Read-only; BtnApply_Click reads its trimmed text as the code to apply.
        /// </summary>
        private TextBox _txtResult;
        /// <summary>
        /// Starts disabled and is enabled only after a successful generation returns non-empty
        /// content.
        /// </summary>
        private Button _btnApply;
        private Label _lblLoading;
        private Panel _loadingPanel;
        private Button _btnClose;

        /// <summary>
        /// True while SetLoading(true, ...) is in effect; the FormClosing handler cancels closing
        /// while it is set.
        /// </summary>
        private bool _isGenerating;

        /// <summary>
        /// Builds the layout first, because UpdateKeyStatus writes to controls that
        /// InitializeComponent creates.
        /// </summary>
        public AIFormulaDialog()
        {
            InitializeComponent();
            UpdateKeyStatus();
        }

        /// <summary>
        /// Lays controls out top to bottom with a running y offset. _s scales every design size by
        /// 0.7 and rounds, so the client area is _s(1100) by _s(1120)+40+_s(52), that is 770 by
        /// 784+40+36 = 860, and the side padding is 21, leaving a content width of 728. _f
        /// multiplies by 1.0, so font sizes stay as written. The Generate button and the loading
        /// panel share one position and SetLoading shows only one of them. Cue banners are set in
        /// Load, because they need window handles.
        /// </summary>
        private void InitializeComponent()
        {
            Func<int, int> _s = v => (int)Math.Round(v * 0.7);
            Func<float, float> _f = v => (float)(v * 1.0);

            Text = "AI写公式 - DZY办公方舟";
            ClientSize = new Size(_s(1100), _s(1120) + 40 + _s(52));
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(_s(900), _s(750));
            TopMost = true;
            Font = new Font("Microsoft YaHei UI", _f(10.5f));
            Padding = new Padding(_s(25));

            int padding = _s(30);
            int contentW = ClientSize.Width - padding * 2;
            int y = _s(20);

            var lblTitle = new Label
            {
                Text = "AI 写公式",
                Location = new Point(padding, y),
                Size = new Size(contentW, _s(35)),
                Font = new Font("Microsoft YaHei UI", _f(16f), FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblTitle);
            y += _s(45);

            var lblDesc = new Label
            {
                Text = "用自然语言描述需求，AI 自动生成 Excel 公式或 VBA 代码",
                Location = new Point(padding, y),
                Size = new Size(contentW, _s(24)),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", _f(10f)),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblDesc);
            y += _s(40);

            var divider1 = new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(padding, y), Size = new Size(contentW, _s(2)) };
            Controls.Add(divider1);
            y += _s(25);

            int labelW = _s(140);

            var lblDataSheet = new Label { Text = "数据工作表：", Location = new Point(padding, y), Size = new Size(labelW, _s(32)), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            Controls.Add(lblDataSheet);
            _cboDataSheet = new ComboBox { Location = new Point(padding + labelW + _s(30), y), Size = new Size(contentW - labelW - _s(140) - _s(60), _s(32)), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            _cboDataSheet.DropDown += (s, e) => RefreshSheetList();
            Controls.Add(_cboDataSheet);
            y += _s(52);

            var lblRange = new Label { Text = "数据区域：", Location = new Point(padding, y), Size = new Size(labelW, _s(32)), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            Controls.Add(lblRange);
            _txtRange = new TextBox { Location = new Point(padding + labelW + _s(30), y), Size = new Size(contentW - labelW - _s(140) - _s(60), _s(32)), Font = new Font("Consolas", _f(10.5f)) };
            Controls.Add(_txtRange);
            _btnPickRange = new Button { Text = "选择区域", Location = new Point(padding + contentW - _s(140), y), Size = new Size(_s(140), _s(32)), Font = new Font("Microsoft YaHei UI", _f(10f)) };
            _btnPickRange.Click += BtnPickRange_Click;
            Controls.Add(_btnPickRange);
            y += _s(52);

            var lblOutputRange = new Label { Text = "结果区域：", Location = new Point(padding, y), Size = new Size(labelW, _s(32)), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            Controls.Add(lblOutputRange);
            _txtOutputRange = new TextBox { Location = new Point(padding + labelW + _s(30), y), Size = new Size(contentW - labelW - _s(140) - _s(60), _s(32)), Font = new Font("Consolas", _f(10.5f)) };
            Controls.Add(_txtOutputRange);
            _btnPickOutputRange = new Button { Text = "选择区域", Location = new Point(padding + contentW - _s(140), y), Size = new Size(_s(140), _s(32)), Font = new Font("Microsoft YaHei UI", _f(10f)) };
            _btnPickOutputRange.Click += BtnPickOutputRange_Click;
            Controls.Add(_btnPickOutputRange);
            y += _s(52);

            var lblDesc2 = new Label { Text = "需求描述：", Location = new Point(padding, y), Size = new Size(labelW, _s(32)), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            Controls.Add(lblDesc2);
            y += _s(36);
            _txtDescription = new TextBox { Location = new Point(padding, y), Size = new Size(contentW, _s(140)), Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            Controls.Add(_txtDescription);
            y += _s(165);

            var lblOutput = new Label { Text = "输出类型：", Location = new Point(padding, y), Size = new Size(labelW, _s(32)), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            Controls.Add(lblOutput);
            y += _s(38);
            _rbFormula = new RadioButton { Text = "写入当前单元格公式", Location = new Point(padding + labelW, y), Size = new Size(_s(240), _s(28)), Checked = true, Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            Controls.Add(_rbFormula);
            _rbVBA = new RadioButton { Text = "写入 VBA 模块", Location = new Point(padding + labelW + _s(260), y), Size = new Size(_s(200), _s(28)), Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            Controls.Add(_rbVBA);
            y += _s(95);

            var lblKey = new Label { Text = "API Key：", Location = new Point(padding, y), Size = new Size(labelW, _s(32)), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            Controls.Add(lblKey);
            _lblKeyStatus = new Label { Location = new Point(padding + labelW, y), Size = new Size(_s(200), _s(32)), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", _f(10f)) };
            Controls.Add(_lblKeyStatus);
            _btnSetKey = new Button { Text = "设置 API Key", Location = new Point(padding + labelW + _s(220), y), Size = new Size(_s(170), _s(32)), Font = new Font("Microsoft YaHei UI", _f(10f)) };
            _btnSetKey.Click += BtnSetKey_Click;
            Controls.Add(_btnSetKey);
            _btnTestKey = new Button { Text = "测试连接", Location = new Point(padding + labelW + _s(220) + _s(185), y), Size = new Size(_s(130), _s(32)), Font = new Font("Microsoft YaHei UI", _f(10f)) };
            _btnTestKey.Click += BtnTestKey_Click;
            Controls.Add(_btnTestKey);

            y += _s(110);

            int loadingW = _s(400);
            int loadingX = (ClientSize.Width - loadingW) / 2;
            _btnGenerate = new Button
            {
                Text = "生成",
                Location = new Point(loadingX, y),
                Size = new Size(loadingW, _s(50)),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", _f(14f), FontStyle.Bold)
            };
            _btnGenerate.Click += BtnGenerate_Click;
            Controls.Add(_btnGenerate);

            _loadingPanel = new Panel
            {
                Location = new Point(loadingX, y),
                Size = new Size(loadingW, _s(50)),
                Visible = false,
                BackColor = Color.FromArgb(0, 120, 215)
            };
            _lblLoading = new Label
            {
                Text = "正在生成中，请稍候...",
                Location = new Point(0, 0),
                Size = new Size(loadingW, _s(50)),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", _f(13f), FontStyle.Bold)
            };
            _loadingPanel.Controls.Add(_lblLoading);
            Controls.Add(_loadingPanel);

            y += _s(65);

            var lblResultTitle = new Label { Text = "生成结果：", Location = new Point(padding, y), Size = new Size(_s(200), _s(32)), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", _f(10.5f)) };
            Controls.Add(lblResultTitle);
            y += _s(36);

            _txtResult = new TextBox
            {
                Location = new Point(padding, y),
                Size = new Size(contentW, _s(200)),
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                ReadOnly = true,
                Font = new Font("Consolas", _f(10f)),
                BackColor = Color.FromArgb(248, 248, 248)
            };
            Controls.Add(_txtResult);

            y += _s(220);
            int btnW = _s(240);
            int gap = _s(30);
            int totalW = btnW * 2 + gap;
            int btnX = (ClientSize.Width - totalW) / 2;

            _btnApply = new Button
            {
                Text = "应用",
                Location = new Point(btnX, y),
                Size = new Size(btnW, _s(45)),
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", _f(12f), FontStyle.Bold),
                Enabled = false
            };
            _btnApply.Click += BtnApply_Click;
            Controls.Add(_btnApply);

            _btnClose = new Button { Text = "关闭", Location = new Point(btnX + btnW + gap, y), Size = new Size(btnW, _s(45)), Font = new Font("Microsoft YaHei UI", _f(12f)) };
            _btnClose.Click += (s, e) => Close();
            Controls.Add(_btnClose);

            FormClosing += (s, e) =>
            {
                if (_isGenerating)
                {
                    MessageBox.Show("正在生成中，请等待完成后再关闭。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    e.Cancel = true;
                }
            };

            Load += (s, e) => {
                RefreshSheetList();
                SetCueBanner(_txtRange, "如 A1:C20，留空则取所选工作表的全部数据");
                SetCueBanner(_txtOutputRange, "如 D1:D20，或留空则写入当前选中单元格");
                SetCueBanner(_txtDescription, "例如：计算 B 列每个单元格中括号内的数字之和");
                SetCueBanner(_txtResult, "生成结果将显示在这里...");
            };

            var lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, ClientSize.Height - 35),
                Font = new Font("微软雅黑", 9f),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkVideo.LinkClicked += (s, e) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://video.example/ai-formula-demo",
                    UseShellExecute = true
                }); }
                catch { MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/ai-formula-demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            Controls.Add(lnkVideo);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Does nothing if the handle does not exist yet, which is why the callers run from the
        /// Load event.
        /// </summary>
        private static void SetCueBanner(TextBox textBox, string text)
        {
            if (textBox.IsHandleCreated)
                SendMessage(textBox.Handle, EM_SETCUEBANNER, IntPtr.Zero, text);
        }

        /// <summary>
        /// Copies the current Excel selection into the data range box and makes the selection's
        /// sheet the chosen data sheet.
        /// </summary>
        private void BtnPickRange_Click(object? sender, EventArgs e)
        {
            try
            {
                var app = ExcelDnaUtil.Application as Excel.Application;
                var sel = app?.Selection as Excel.Range;
                if (sel != null)
                {
                    // Passing false, false yields an address without dollar signs, such as A1:C20.
                    _txtRange.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                    // A failure to read the sheet name is ignored, so the address is kept even if
                    // the sheet cannot be selected.
                    try
                    {
                        var ws = sel.Worksheet as Excel.Worksheet;
                        var wsName = ws?.Name;
                        // The sheet is added to the list if missing, because the list may not have
                        // been refreshed since the sheet was created.
                        if (wsName != null && !_cboDataSheet.Items.Contains(wsName))
                            _cboDataSheet.Items.Add(wsName);
                        _cboDataSheet.SelectedItem = wsName;
                    }
                    catch { }
                }
                else
                {
                    MessageBox.Show("请先在 Excel 中选择一个数据区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法获取选区: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Like BtnPickRange_Click, but it stores only the address and leaves the sheet choice
        /// alone.
        /// </summary>
        private void BtnPickOutputRange_Click(object? sender, EventArgs e)
        {
            try
            {
                var app = ExcelDnaUtil.Application as Excel.Application;
                var sel = app?.Selection as Excel.Range;
                if (sel != null)
                    _txtOutputRange.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                else
                    MessageBox.Show("请先在 Excel 中选择一个结果区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法获取选区: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Mirrors whether a key is stored: the test button is usable only when one exists, and the
        /// set button's caption switches between setting and changing it.
        /// </summary>
        private void UpdateKeyStatus()
        {
            if (ApiKeyManager.HasKey())
            {
                _lblKeyStatus.Text = "已设置";
                _lblKeyStatus.ForeColor = Color.Green;
                _btnSetKey.Text = "修改 API Key";
                _btnTestKey.Enabled = true;
            }
            else
            {
                _lblKeyStatus.Text = "未设置";
                _lblKeyStatus.ForeColor = Color.OrangeRed;
                _btnSetKey.Text = "设置 API Key";
                _btnTestKey.Enabled = false;
            }
        }

        /// <summary>
        /// PromptApiKey returns null on cancel, so nothing changes; a blank or whitespace entry
        /// deletes the stored key, anything else is trimmed and saved.
        /// </summary>
        private void BtnSetKey_Click(object? sender, EventArgs e)
        {
            var input = PromptApiKey(ApiKeyManager.GetKey() ?? "");
            if (input == null) return;

            if (string.IsNullOrWhiteSpace(input))
            {
                ApiKeyManager.DeleteKey();
                MessageBox.Show("API Key 已清除。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                ApiKeyManager.SaveKey(input.Trim());
                MessageBox.Show("API Key 已保存。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Refreshed on both branches so the label and the test button match the new key state.
            UpdateKeyStatus();
        }

        private void BtnTestKey_Click(object? sender, EventArgs e)
        {
            var key = ApiKeyManager.GetKey();
            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show("请先设置 API Key。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Marks the form busy before queuing, so it cannot be closed while the test runs.
            SetLoading(true, "正在测试连接...");

            // The network test runs on a pool thread; BeginInvoke returns to the UI thread to
            // clear the busy state and report the result.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var result = AIService.TestConnection(key);
                this.BeginInvoke(new Action(() =>
                {
                    SetLoading(false, "");
                    if (result.Success)
                        MessageBox.Show("API Key 有效，连接成功！", "测试通过", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBox.Show("连接失败: " + result.ErrorMessage, "测试失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            });
        }

        /// <summary>
        /// Checks run in order: key, non-empty description, then a readable data sample; the first
        /// failure stops with a message.
        /// </summary>
        private void BtnGenerate_Click(object? sender, EventArgs e)
        {
            var key = ApiKeyManager.GetKey();
            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show("请先设置 API Key 后再使用此功能。\n点击「设置 API Key」按钮进行配置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var description = _txtDescription.Text.Trim();
            if (string.IsNullOrEmpty(description))
            {
                MessageBox.Show("请输入需求描述。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtDescription.Focus();
                return;
            }

            // GetDataSample shows its own error message and returns null, so a null result just
            // aborts here.
            var dataSample = GetDataSample();
            if (dataSample == null) return;

            // The output type is read here on the UI thread, before the worker starts, so the
            // worker never touches the radio buttons.
            bool generateVBA = _rbVBA.Checked;

            SetLoading(true, "正在调用 AI 生成中...");

            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // The values were checked non-null above, so the null-forgiving operators hold
                // when the closure runs.
                var result = AIService.Generate(key!, dataSample!, description, generateVBA);
                this.BeginInvoke(new Action(() =>
                {
                    SetLoading(false, "");

                    if (result.Success)
                    {
                        _txtResult.Text = result.Content;
                        // A success with empty content still leaves Apply disabled.
                        _btnApply.Enabled = !string.IsNullOrEmpty(result.Content);
                    }
                    else
                    {
                        _txtResult.Text = "";
                        _btnApply.Enabled = false;
                        MessageBox.Show("AI 生成失败: " + result.ErrorMessage, "生成失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }));
            });
        }

        /// <summary>
        /// Rebuilds the sheet list from the active workbook. The previous choice is kept if that
        /// sheet still exists, otherwise the active sheet is chosen, otherwise the first entry.
        /// With no active workbook the list is left as it was, and any COM error is swallowed.
        /// </summary>
        private void RefreshSheetList()
        {
            try
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                var wb = app.ActiveWorkbook;
                if (wb == null) return;

                string? prevSelected = _cboDataSheet.SelectedItem as string;
                // BeginUpdate holds off repainting while the items are replaced; EndUpdate sits in
                // finally so the control is redrawn even if enumeration throws.
                _cboDataSheet.BeginUpdate();
                try
                {
                    _cboDataSheet.Items.Clear();
                    foreach (Excel.Worksheet ws in wb.Worksheets)
                        _cboDataSheet.Items.Add(ws.Name ?? "");

                    string? activeName = null;
                    // ActiveSheet can be a chart sheet, so the cast gives null there, and any
                    // error leaves activeName null.
                    try { activeName = (app.ActiveSheet as Excel.Worksheet)?.Name; } catch { }

                    if (!string.IsNullOrEmpty(prevSelected) && _cboDataSheet.Items.Contains(prevSelected))
                        _cboDataSheet.SelectedItem = prevSelected;
                    else if (!string.IsNullOrEmpty(activeName) && _cboDataSheet.Items.Contains(activeName))
                        _cboDataSheet.SelectedItem = activeName;
                    else if (_cboDataSheet.Items.Count > 0)
                        _cboDataSheet.SelectedIndex = 0;
                }
                finally
                {
                    _cboDataSheet.EndUpdate();
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the text sample sent to the model: a sheet name line, an address line with full
        /// row and column counts, then up to 20 rows by 30 columns of tab-separated cell text. For
        /// A1:C50 it reports 50 rows × 3 columns, marks the content as partial, and emits 20 lines
        /// of 3 values each.
        /// </summary>
        private string? GetDataSample()
        {
            try
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                var wb = app.ActiveWorkbook;
                if (wb == null) throw new Exception("没有打开的工作簿。");

                Excel.Worksheet? ws = null;
                var selectedSheet = _cboDataSheet.SelectedItem as string;
                if (!string.IsNullOrEmpty(selectedSheet))
                {
                    // An unknown sheet name makes the indexer throw; that is caught, and the
                    // active sheet is used instead.
                    try { ws = wb.Worksheets[selectedSheet] as Excel.Worksheet; }
                    catch { }
                }
                ws ??= app.ActiveSheet as Excel.Worksheet;
                if (ws == null) throw new Exception("无法获取数据工作表。");

                string rangeAddr = _txtRange.Text.Trim();
                Excel.Range? range;
                if (!string.IsNullOrEmpty(rangeAddr))
                {
                    // The typed address is resolved on the chosen sheet; an invalid address throws
                    // and ends up in the catch below.
                    range = ws.get_Range(rangeAddr);
                }
                else
                {
                    range = ws.UsedRange;
                }

                if (range == null) throw new Exception($"无法解析区域: {rangeAddr}");

                var rows = range.Rows.Count;
                var cols = range.Columns.Count;

                const int MAX_ROWS = 20;
                const int MAX_COLS = 30;
                int sampleRows = Math.Min(rows, MAX_ROWS);
                int sampleCols = Math.Min(cols, MAX_COLS);

                var lines = new System.Text.StringBuilder();
                lines.AppendLine($"工作表：{ws.Name}");
                lines.AppendLine($"数据区域：{range.get_Address(false, false, Excel.XlReferenceStyle.xlA1)}（共 {rows} 行 × {cols} 列{(rows > sampleRows || cols > sampleCols ? "，以下为部分内容" : "")}）");

                // Range.Cells is 1-based and relative to the range, so r and c count from the
                // range's top-left corner rather than from A1.
                for (int r = 1; r <= sampleRows; r++)
                {
                    var colLines = new System.Collections.Generic.List<string>();
                    for (int c = 1; c <= sampleCols; c++)
                    {
                        try
                        {
                            var cell = range.Cells[r, c] as Excel.Range;
                            // Text gives the value as displayed in the cell, using its number
                            // format, rather than the raw stored value.
                            var val = cell?.Text?.ToString() ?? "";
                            colLines.Add(val);
                        }
                        catch { colLines.Add(""); }
                    }
                    lines.AppendLine(string.Join("\t", colLines));
                }

                return lines.ToString();
            }
            catch (Exception ex)
            {
                // Errors are reported here and turned into null, which tells BtnGenerate_Click to
                // stop.
                MessageBox.Show($"读取数据失败: {ex.Message}\n请确认区域地址正确（如 A1:C20），留空则取整个工作表。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
        }

        /// <summary>
        /// Applies the trimmed result. A formula is written at once on the UI thread; VBA is
        /// written on a pool thread while the loading panel is shown.
        /// </summary>
        private void BtnApply_Click(object? sender, EventArgs e)
        {
            var result = _txtResult.Text.Trim();
            if (string.IsNullOrEmpty(result))
            {
                MessageBox.Show("没有可应用的结果。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                if (_rbFormula.Checked)
                {
                    ApplyFormula(result);
                }
                else
                {
                    // VBA 写入放到后台线程，避免阻塞 UI
                    _btnApply.Enabled = false;
                    SetLoading(true, "正在写入 VBA 模块，请稍候...");
                    // Copies the text into a local so the worker uses the value taken at click
                    // time.
                    var code = result;
                    System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // Runs on the pool thread and posts its own message boxes; this callback
                        // then clears the loading state, re-enables Apply and shows the returned
                        // ErrorMessage on failure.
                        var vbaResult = ApplyVBACodeAsync(code);
                        this.BeginInvoke(new Action(() =>
                        {
                            SetLoading(false, "");
                            _btnApply.Enabled = true;
                            if (!vbaResult.Success)
                            {
                                MessageBox.Show(this, vbaResult.ErrorMessage, "VBA 写入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }));
                    });
                }
            }
            catch (Exception ex)
            {
                // This catch covers only work done synchronously here, mainly ApplyFormula and
                // queuing the worker.
                SetLoading(false, "");
                _btnApply.Enabled = true;
                MessageBox.Show(this, "应用失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Target choice: the output address resolved on the active sheet, else the current Excel
        /// selection; an address that cannot be parsed stops with a warning and no write.
        /// </summary>
        private void ApplyFormula(string formula)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            string outputRange = _txtOutputRange.Text.Trim();

            Excel.Range? targetCell = null;
            if (!string.IsNullOrEmpty(outputRange))
            {
                try
                {
                    targetCell = (app.ActiveSheet as Excel.Worksheet)?.get_Range(outputRange);
                }
                catch
                {
                    MessageBox.Show($"无法解析结果区域: {outputRange}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            if (targetCell == null)
            {
                targetCell = app.Selection as Excel.Range;
            }

            if (targetCell == null)
            {
                MessageBox.Show("请先在 Excel 中选中要写入公式的单元格，或在结果区域中指定范围。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A leading equals sign is added if missing, so a reply like SUM(A1:A3) becomes
            // =SUM(A1:A3).
            if (!formula.StartsWith("="))
                formula = "=" + formula;

            // Assigning to a multi-cell range puts the formula into every cell of it, with
            // relative references adjusted per cell.
            targetCell.Formula = formula;
            MessageBox.Show("公式已写入单元格 " + targetCell.get_Address(false, false, Excel.XlReferenceStyle.xlA1) + "。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs on a pool thread and posts each message to the UI thread with BeginInvoke. It
        /// checks the workbook file type, then VBA project access, then the lock state, then adds a
        /// standard module and inserts the code. It returns a VbaResult rather than throwing.
        /// </summary>
        private VbaResult ApplyVBACodeAsync(string code)
        {
            try
            {
                var excelApp = (Excel.Application)ExcelDnaUtil.Application;
                var wb = excelApp.ActiveWorkbook;

                var fullName = "";
                try { fullName = wb.FullName; } catch { }
                // The check is skipped only when FullName cannot be read; a name without an
                // extension fails it, as does .xlsx.
                if (!string.IsNullOrEmpty(fullName))
                {
                    var ext = System.IO.Path.GetExtension(fullName).ToLower();
                    if (ext != ".xlsm" && ext != ".xlsb" && ext != ".xls")
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            if (MessageBox.Show(this,
                                "当前工作簿不是启用宏的格式（.xlsm）。\n\nVBA 代码只能保存到启用宏的工作簿中。\n是否现在打开另存为对话框？",
                                "需要启用宏的工作簿",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning) == DialogResult.Yes)
                            {
                                excelApp.Dialogs[Excel.XlBuiltInDialog.xlDialogSaveAs].Show();
                            }
                        }));
                        return new VbaResult { Success = false, ErrorMessage = "请将工作簿另存为 .xlsm 格式后重试。" };
                    }
                }

                // Without access the method stops here and offers to open the macro security
                // settings.
                if (!HasVBAAccess())
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        if (MessageBox.Show(this,
                            "需要启用「信任对 VBA 项目对象模型的访问」选项。\n\n请按以下步骤操作：\n文件 → 选项 → 信任中心 → 信任中心设置 → 宏设置\n勾选「信任对 VBA 工程对象模型的访问」\n\n点击「确定」将为您打开信任中心设置。",
                            "需要启用 VBA 访问",
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.Information) == DialogResult.OK)
                        {
                            try
                            {
                                var cmdBars = ((dynamic)excelApp).CommandBars;
                                cmdBars.ExecuteMso("MacroSecurity");
                            }
                            catch { }
                        }
                    }));
                    return new VbaResult { Success = false, ErrorMessage = "请在 Excel 信任中心启用「信任对 VBA 工程对象模型的访问」后重试。" };
                }

                // The project is reached by late binding through reflection, so no VBA
                // extensibility interop types are needed.
                var vbProject = wb.GetType().InvokeMember("VBProject",
                    BindingFlags.GetProperty, null, wb, null);
                if (vbProject == null)
                {
                    return new VbaResult { Success = false, ErrorMessage = "无法访问 VBA 项目，请检查工作簿是否支持宏。" };
                }

                // If the protection state cannot be read, the error is ignored and the write is
                // still attempted.
                try
                {
                    var protection = vbProject.GetType().InvokeMember("Protection",
                        BindingFlags.GetProperty, null, vbProject, null);
                    if (protection != null)
                    {
                        int locked = (int)protection.GetType().InvokeMember("Locked",
                            BindingFlags.GetProperty, null, protection, null);
                        // A non-zero Locked value means the project is password locked, so nothing
                        // is written.
                        if (locked != 0)
                        {
                            this.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show(this,
                                    "VBA 项目已被锁定（密码保护）。\n请先解锁后再试。",
                                    "VBA 项目已锁定",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                            }));
                            return new VbaResult { Success = false, ErrorMessage = "VBA 项目已被密码保护，无法写入。" };
                        }
                    }
                }
                catch { }

                var vbComponents = vbProject.GetType().InvokeMember("VBComponents",
                    BindingFlags.GetProperty, null, vbProject, null);

                // Component type 1 is a standard code module; each call adds a new module rather
                // than reusing one.
                var module = vbComponents.GetType().InvokeMember("Add",
                    BindingFlags.InvokeMethod, null, vbComponents, new object[] { 1 });

                var codeModule = module.GetType().InvokeMember("CodeModule",
                    BindingFlags.GetProperty, null, module, null);

                codeModule.GetType().InvokeMember("AddFromString",
                    BindingFlags.InvokeMethod, null, codeModule, new object[] { code });

                // The module name only feeds the success message, so a failure to read it falls
                // back to a placeholder name.
                string moduleName = "";
                try
                {
                    moduleName = module.GetType().InvokeMember("Name",
                        BindingFlags.GetProperty, null, module, null) as string ?? "Module";
                }
                catch { moduleName = "Module"; }

                this.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(this, "VBA 代码已成功写入模块: " + moduleName, "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));

                return new VbaResult { Success = true };
            }
            catch (Exception ex)
            {
                this.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(this,
                        "VBA 代码写入失败: " + ex.Message + "\n请确认已启用\"信任对 VBA 项目对象模型的访问\"",
                        "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
                return new VbaResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Reading VBProject throws when programmatic access to VBA projects is not trusted, so any
        /// exception, including having no active workbook, counts as no access.
        /// </summary>
        private static bool HasVBAAccess()
        {
            try
            {
                var excelApp = (Excel.Application)ExcelDnaUtil.Application;
                var wb = excelApp.ActiveWorkbook;
                var vbProject = wb.GetType().InvokeMember("VBProject",
                    BindingFlags.GetProperty, null, wb, null);
                return vbProject != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Switches the busy state: shows the loading panel in place of the Generate button, greys
        /// out the result box, and sets _isGenerating, which the close guard reads. An empty text
        /// restores the default loading caption.
        /// </summary>
        private void SetLoading(bool loading, string text)
        {
            _isGenerating = loading;
            _btnGenerate.Visible = !loading;
            _loadingPanel.Visible = loading;
            _lblLoading.Text = string.IsNullOrEmpty(text) ? "正在生成中，请稍候..." : text;
            _btnGenerate.Enabled = !loading;
            _txtResult.Enabled = !loading;
        }

        /// <summary>
        /// Carries the outcome of a VBA write from the worker thread back to the UI callback.
        /// </summary>
        private class VbaResult
        {
            public bool Success { get; set; }
            public string? ErrorMessage { get; set; }
        }

        /// <summary>
        /// Shows a modal key entry form prefilled with the current key. It returns the raw text on
        /// Save and null on Cancel or close, which BtnSetKey_Click treats as leaving the key
        /// unchanged.
        /// </summary>
        private static string? PromptApiKey(string currentKey)
        {
            // The using declaration disposes the form when the method returns, after the text has
            // been read.
            using var form = new Form
            {
                Text = "设置 API Key",
                ClientSize = new Size(560, 290),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                TopMost = true,
                MaximizeBox = false,
                MinimizeBox = false,
                Font = new Font("Microsoft YaHei UI", 9.5f)
            };

            var lbl = new Label
            {
                Text = "请输入 DeepSeek API Key：\n（可从 https://www.deepseek.com/ 获取）",
                Location = new Point(30, 30),
                Size = new Size(500, 60),
                Font = new Font("Microsoft YaHei UI", 9.5f)
            };
            form.Controls.Add(lbl);

            var txtKey = new TextBox
            {
                Location = new Point(30, 105),
                Size = new Size(500, 30),
                Font = new Font("Consolas", 10f),
                PasswordChar = '*',
                Text = currentKey
            };
            form.Controls.Add(txtKey);

            var chkShow = new CheckBox { Text = "显示 Key", Location = new Point(30, 148), Size = new Size(120, 24) };
            // A PasswordChar of '\0' shows the key in plain text; '*' masks it again.
            chkShow.CheckedChanged += (s, e) => txtKey.PasswordChar = chkShow.Checked ? '\0' : '*';
            form.Controls.Add(chkShow);

            var btnOK = new Button
            {
                Text = "保存",
                Location = new Point(120, 220),
                Size = new Size(140, 38),
                DialogResult = DialogResult.OK,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10f)
            };
            form.Controls.Add(btnOK);

            var btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(280, 220),
                Size = new Size(140, 38),
                DialogResult = DialogResult.Cancel,
                Font = new Font("Microsoft YaHei UI", 10f)
            };
            form.Controls.Add(btnCancel);

            // Enter triggers Save and Escape triggers Cancel, each closing the form with the
            // button's DialogResult.
            form.AcceptButton = btnOK;
            form.CancelButton = btnCancel;

            return form.ShowDialog() == DialogResult.OK ? txtKey.Text : null;
        }
    }
}
