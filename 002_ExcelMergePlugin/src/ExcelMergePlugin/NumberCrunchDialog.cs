/*
 * Provides a fixed-size, always-on-top WinForms dialog in an Excel-DNA add-in. It reads numbers
 * from a worksheet range, accepts one or more target values, and lists the combinations that
 * NumberCruncher.FindCombinations returns for each target. The pick buttons copy the current Excel
 * selection into the range box, or append its cell texts to the target box. Generate parses both
 * inputs on the UI thread, runs the search on a thread-pool thread, and marshals the results back
 * with Invoke into _allResults and the grid. Write-back reads _allResults, copy reads the grid,
 * and _isGenerating blocks closing while a search runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Every control is built in code by InitializeComponent, which the constructor calls, so every
    /// handler can assume the fields are set.
    /// </summary>
    public class NumberCrunchDialog : Form
    {
        /// <summary>
        /// Used only to send EM_SETCUEBANNER, with the banner text passed as the string lParam.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// Win32 edit-control message that sets the gray placeholder text shown while the box is
        /// empty.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Holds an address string that goes straight to get_Range, so a hand-typed address Excel
        /// accepts works as well as a picked one.
        /// </summary>
        private TextBox _txtRange;
        private Button _btnPickRange;
        /// <summary>
        /// Holds targets separated by ASCII or full-width commas or semicolons; parts that fail
        /// double.TryParse are silently dropped.
        /// </summary>
        private TextBox _txtTarget;
        private Button _btnPickTarget;
        /// <summary>
        /// Only _rbAllowRepeat.Checked is read; this button just makes "no repeat" the default.
        /// </summary>
        private RadioButton _rbNoRepeat;
        private RadioButton _rbAllowRepeat;
        /// <summary>
        /// Range 10 to 100000, default 100; passed unchanged as maxResults to each FindCombinations
        /// call.
        /// </summary>
        private NumericUpDown _numMaxResults;
        private Button _btnGenerate;
        private DataGridView _gridResults;
        private Label _lblStatus;
        /// <summary>
        /// Starts disabled, is disabled again at the start of every run, and is re-enabled only
        /// after a run that produced at least one combination.
        /// </summary>
        private Button _btnWriteBack;
        private Button _btnClose;

        /// <summary>
        /// Occupies exactly the bounds of _btnGenerate; SetLoading shows one or the other.
        /// </summary>
        private Panel _loadingPanel;
        private Label _lblLoading;
        /// <summary>
        /// Written only on the UI thread through SetLoading; FormClosing cancels the close while it
        /// is true.
        /// </summary>
        private bool _isGenerating;
        /// <summary>
        /// Assigned on the worker thread just before the Invoke, holding only targets that produced
        /// combinations; it stays null until the first run finishes, and a run that throws leaves
        /// the previous list in place.
        /// </summary>
        private List<TargetResult> _allResults;

        public NumberCrunchDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lays out controls top to bottom by advancing a running y. B scales design pixels by 0.8
        /// and rounds, e.g. B(1000)=800, B(45)=36. SF enlarges font sizes by 10%, e.g. 9f becomes
        /// 9.9f. It also wires CellFormatting: rows tagged "header" turn light blue and bold, and a
        /// column-3 cell holding the exact-match marker turns green. Cue banners are set in Load,
        /// once the text boxes have handles, and ScreenHelper.Adapt runs last, after every control
        /// exists.
        /// </summary>
        private void InitializeComponent()
        {
            Func<int, int> B = v => (int)Math.Round(v * 0.8);
            Func<float, float> SF = v => (float)(v * 1.1);

            Text = "凑数 - DZY办公方舟";
            ClientSize = new Size(B(1000), B(1050));
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(B(1000), B(1010));
            MaximumSize = new Size(B(1000), B(1010));
            TopMost = true;
            Font = new Font("Microsoft YaHei UI", SF(9f));

            int pad = B(45);
            int contentW = ClientSize.Width - pad * 2;
            int y = B(30);
            int labelW = B(120);
            int inputW = B(500);
            int btnW = B(120);
            int rowH = B(32);
            int labelY = B(75);
            int gap = B(15);

            var titleLabel = new Label
            {
                Text = "凑数",
                Location = new Point(pad, y),
                Size = new Size(contentW, B(34)),
                Font = new Font("Microsoft YaHei UI", SF(14f), FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(titleLabel);
            y += B(46);

            var descLabel = new Label
            {
                Text = "选择数值区域，输入目标值，自动找出和等于或最接近目标值的所有组合",
                Location = new Point(pad, y),
                Size = new Size(contentW, B(22)),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", SF(9f)),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(descLabel);
            y += B(36);

            var line1 = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                Location = new Point(pad, y),
                Size = new Size(contentW, B(2))
            };
            Controls.Add(line1);
            y += B(20);

            var lblRange = new Label
            {
                Text = "数据区域：",
                Location = new Point(pad, y + B(4)),
                Size = new Size(labelW, rowH),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblRange);

            _txtRange = new TextBox
            {
                Location = new Point(pad + labelW + gap, y),
                Size = new Size(inputW, rowH),
                Font = new Font("Consolas", SF(9f))
            };
            Controls.Add(_txtRange);

            _btnPickRange = new Button
            {
                Text = "选择区域",
                Location = new Point(pad + contentW - btnW, y),
                Size = new Size(btnW, rowH)
            };
            _btnPickRange.Click += BtnPickRange_Click;
            Controls.Add(_btnPickRange);

            y += labelY;

            var lblTarget = new Label
            {
                Text = "目标值",
                Location = new Point(pad, y + B(4)),
                Size = new Size(labelW, rowH),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblTarget);

            _txtTarget = new TextBox
            {
                Location = new Point(pad + labelW + gap, y),
                Size = new Size(inputW, rowH),
                Font = new Font("Consolas", SF(9f))
            };
            Controls.Add(_txtTarget);

            _btnPickTarget = new Button
            {
                Text = "选择目标",
                Location = new Point(pad + contentW - btnW, y),
                Size = new Size(btnW, rowH)
            };
            _btnPickTarget.Click += BtnPickTarget_Click;
            Controls.Add(_btnPickTarget);

            var hintTarget = new Label
            {
                Text = "支持多个目标值，用逗号分隔，如：100, 200, 300",
                Location = new Point(pad + labelW + gap, y + rowH + B(3)),
                Size = new Size(inputW + btnW + B(10), B(26)),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", SF(8f))
            };
            Controls.Add(hintTarget);

            y += labelY + B(25);

            var lblMax = new Label
            {
                Text = "显示结果数：",
                Location = new Point(pad, y + B(4)),
                Size = new Size(labelW, rowH),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblMax);

            _numMaxResults = new NumericUpDown
            {
                Location = new Point(pad + labelW + gap, y),
                Size = new Size(B(100), rowH),
                Minimum = 10,
                Maximum = 100000,
                Value = 100
            };
            Controls.Add(_numMaxResults);

            var lblMaxHint = new Label
            {
                Text = "每个目标值显示的最接近结果数量",
                Location = new Point(pad + labelW + gap + B(115), y + B(5)),
                Size = new Size(B(300), B(30)),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", SF(8f))
            };
            Controls.Add(lblMaxHint);

            y += labelY;

            var lblMode = new Label
            {
                Text = "使用模式：",
                Location = new Point(pad, y),
                Size = new Size(labelW, B(28)),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblMode);

            _rbNoRepeat = new RadioButton
            {
                Text = "不重复使用（每个数值只能使用一次）",
                Location = new Point(pad + labelW + gap, y),
                Size = new Size(B(700), B(28)),
                Checked = true
            };
            Controls.Add(_rbNoRepeat);

            y += B(36);

            _rbAllowRepeat = new RadioButton
            {
                Text = "允许重复使用（每个数值可多次使用）",
                Location = new Point(pad + labelW + gap, y),
                Size = new Size(B(700), B(28))
            };
            Controls.Add(_rbAllowRepeat);

            y += B(44);

            var hintLabel = new Label
            {
                Text = "提示：数值个数越多，计算量越大。支持多目标值自动依次计算。",
                Location = new Point(pad, y),
                Size = new Size(contentW, B(30)),
                ForeColor = Color.FromArgb(180, 120, 0),
                Font = new Font("Microsoft YaHei UI", SF(8f))
            };
            Controls.Add(hintLabel);

            y += B(40);

            int btnH = B(42);
            int btnGenW = B(720);
            int btnGenX = (ClientSize.Width - btnGenW) / 2;

            _btnGenerate = new Button
            {
                Text = "开始凑数",
                Location = new Point(btnGenX, y),
                Size = new Size(btnGenW, btnH),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", SF(11f), FontStyle.Bold)
            };
            _btnGenerate.Click += BtnGenerate_Click;
            Controls.Add(_btnGenerate);

            _loadingPanel = new Panel
            {
                Location = new Point(btnGenX, y),
                Size = new Size(btnGenW, btnH),
                Visible = false,
                BackColor = Color.FromArgb(0, 120, 215)
            };
            _lblLoading = new Label
            {
                Text = "正在计算中，请稍候...",
                Location = new Point(0, 0),
                Size = new Size(btnGenW, btnH),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", SF(11f), FontStyle.Bold)
            };
            _loadingPanel.Controls.Add(_lblLoading);
            Controls.Add(_loadingPanel);

            y += B(48);

            _lblStatus = new Label
            {
                Text = "",
                Location = new Point(pad, y),
                Size = new Size(contentW, B(30)),
                ForeColor = Color.FromArgb(0, 140, 80),
                Font = new Font("Microsoft YaHei UI", SF(9f))
            };
            Controls.Add(_lblStatus);

            y += B(52);

            _gridResults = new DataGridView
            {
                Location = new Point(pad, y),
                Size = new Size(contentW, B(280)),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Microsoft YaHei UI", SF(9f)),
                ColumnHeadersHeight = B(36)
            };
            _gridResults.Columns.Add("GroupLabel", "组/序号");
            _gridResults.Columns.Add("Value", "数值");
            _gridResults.Columns.Add("Sum", "合计");
            _gridResults.Columns.Add("Diff", "差值");
            _gridResults.Columns["GroupLabel"].Width = B(70);
            _gridResults.Columns["GroupLabel"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _gridResults.Columns["Value"].Width = B(220);
            _gridResults.Columns["Value"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _gridResults.Columns["Value"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _gridResults.Columns["Sum"].Width = B(140);
            _gridResults.Columns["Sum"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _gridResults.Columns["Sum"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _gridResults.Columns["Diff"].Width = B(140);
            _gridResults.Columns["Diff"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _gridResults.Columns["Diff"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            _gridResults.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                var row = _gridResults.Rows[e.RowIndex];
                if (row.Tag != null && row.Tag.ToString() == "header")
                {
                    e.CellStyle.BackColor = Color.FromArgb(220, 235, 252);
                    e.CellStyle.Font = new Font("Microsoft YaHei UI", SF(9f), FontStyle.Bold);
                }
                else if (e.ColumnIndex == 3)
                {
                    var val = row.Cells[3].Value;
                    if (val != null && val.ToString() == "完全匹配")
                    {
                        e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);
                        e.CellStyle.ForeColor = Color.FromArgb(0, 120, 0);
                    }
                }
            };

            Controls.Add(_gridResults);

            y += B(296);

            int btnActionW = B(220);
            int btnActionH = B(38);
            int gapBtn = B(25);
            int totalBtnW = btnActionW * 3 + gapBtn * 2;
            int btnAx = (ClientSize.Width - totalBtnW) / 2;

            _btnWriteBack = new Button
            {
                Text = "写入Excel",
                Location = new Point(btnAx, y),
                Size = new Size(btnActionW, btnActionH),
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", SF(9f), FontStyle.Bold),
                Enabled = false
            };
            _btnWriteBack.Click += BtnWriteBack_Click;
            Controls.Add(_btnWriteBack);

            var btnCopy = new Button
            {
                Text = "复制结果",
                Location = new Point(btnAx + btnActionW + gapBtn, y),
                Size = new Size(btnActionW, btnActionH)
            };
            btnCopy.Click += BtnCopy_Click;
            Controls.Add(btnCopy);

            _btnClose = new Button
            {
                Text = "关闭",
                Location = new Point(btnAx + btnActionW * 2 + gapBtn * 2, y),
                Size = new Size(btnActionW, btnActionH)
            };
            _btnClose.Click += (s, e) => Close();
            Controls.Add(_btnClose);

            FormClosing += (s, e) =>
            {
                if (_isGenerating) e.Cancel = true;
            };

            Load += (s, e) =>
            {
                SetCueBanner(_txtRange, "如 A1:A20，请先在 Excel 中选中数值区域后点击「选择区域」");
                SetCueBanner(_txtTarget, "输入目标值，多个用逗号分隔，如：100, 200");
            };

            // 操作视频链接按钮（固定左下角，不跟随窗口大小）
            var videoLink = new LinkLabel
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
            videoLink.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.Add(videoLink);

            ScreenHelper.Adapt(this);
        }

        private void SetCueBanner(TextBox txt, string text)
        {
            // Reading txt.Handle forces the handle into existence; wParam zero makes the banner
            // disappear when the box gets focus.
            SendMessage(txt.Handle, EM_SETCUEBANNER, IntPtr.Zero, text);
        }

        /// <summary>
        /// Writes the selection's address with relative rows and columns and no sheet name, e.g.
        /// A1:A20, so get_Range later resolves it against the active sheet.
        /// </summary>
        private void BtnPickRange_Click(object sender, EventArgs e)
        {
            try
            {
                Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;
                // A selected chart or shape is not a Range, so that case falls through to the hint
                // message.
                if (excelApp.Selection is Microsoft.Office.Interop.Excel.Range sel)
                {
                    _txtRange.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                }
                else
                {
                    MessageBox.Show(this, "请先在 Excel 中选择数值区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // COM failures while reading the selection end here, and the box keeps its old
                // text.
                MessageBox.Show(this, "无法获取选区: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Visits the selection through the single-index Cells[i] form, for i from 1 to Count,
        /// collecting each cell's displayed text.
        /// </summary>
        private void BtnPickTarget_Click(object sender, EventArgs e)
        {
            try
            {
                Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;
                if (excelApp.Selection is Microsoft.Office.Interop.Excel.Range sel)
                {
                    var values = new List<string>();
                    int total = sel.Count;
                    for (int i = 1; i <= total; i++)
                    {
                        try
                        {
                            var cell = sel.Cells[i, Type.Missing] as Microsoft.Office.Interop.Excel.Range;
                            if (cell != null)
                            {
                                // 优先使用 Text 属性获取单元格显示文本（包含小数格式化）
                                string cellText = cell.Text?.ToString();
                                // Text is the formatted display text; a value that parses is
                                // reformatted with "0.##", so a cell showing 3.14159 contributes
                                // "3.14" and one showing 12.50 contributes "12.5".
                                if (double.TryParse(cellText, out double d))
                                {
                                    values.Add(d.ToString("0.##"));
                                    continue;
                                }
                            }
                            // 无法解析为数字时，尝试读取文本值
                            if (cell != null && !string.IsNullOrWhiteSpace(cell.Text?.ToString()))
                            {
                                // Non-blank text that is not numeric is still appended, trimmed;
                                // BtnGenerate_Click later drops it if it does not parse.
                                values.Add(cell.Text.ToString().Trim());
                            }
                        }
                        catch
                        {
                        }
                    }

                    // A selection of only blank cells adds nothing and shows the hint instead of
                    // altering the box.
                    if (values.Count > 0)
                    {
                        // 如果输入框已有内容，追加新值；否则直接设置
                        string existing = _txtTarget.Text.Trim();
                        if (string.IsNullOrEmpty(existing))
                        {
                            _txtTarget.Text = string.Join(", ", values);
                        }
                        else
                        {
                            // Joining with ", " keeps the separator the generate parser splits on,
                            // e.g. "100" plus picked 200 and 300 becomes "100, 200, 300".
                            _txtTarget.Text = existing + ", " + string.Join(", ", values);
                        }
                    }
                    else
                    {
                        MessageBox.Show(this, "所选区域中没有有效的数值。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    MessageBox.Show(this, "请先在 Excel 中选择目标值所在的单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法获取选区: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Validates both boxes, reads every cell through COM on the UI thread, then hands only
        /// plain values, targets and options to a worker thread.
        /// </summary>
        private void BtnGenerate_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_txtRange.Text))
            {
                MessageBox.Show(this, "请先选择数据区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(_txtTarget.Text))
            {
                MessageBox.Show(this, "请输入目标值。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;
                var range = excelApp.get_Range(_txtRange.Text);

                int rows = range.Rows.Count;
                int cols = range.Columns.Count;
                var values = new List<double>();

                // Rows outer and columns inner, so values are collected row by row across the
                // range.
                for (int r = 1; r <= rows; r++)
                {
                    for (int c = 1; c <= cols; c++)
                    {
                        try
                        {
                            var cell = range.Cells[r, c] as Microsoft.Office.Interop.Excel.Range;
                            if (cell != null && cell.Value != null)
                            {
                                // Value 如果是 double 类型说明是数值
                                if (cell.Value is double)
                                {
                                    double val = (double)cell.Value;
                                    values.Add(val);
                                }
                                else if (double.TryParse(cell.Value.ToString(), out double d))
                                {
                                    values.Add(d);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Stops before touching the grid, so earlier results stay visible.
                if (values.Count == 0)
                {
                    MessageBox.Show(this, "所选区域中没有有效的数值。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // "100，200; 300" yields 100, 200 and 300; RemoveEmptyEntries drops gaps such as
                // ",,", and duplicate targets are each computed separately.
                string[] targetParts = _txtTarget.Text.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
                var targets = new List<double>();
                foreach (string part in targetParts)
                {
                    if (double.TryParse(part.Trim(), out double t))
                    {
                        targets.Add(t);
                    }
                }

                if (targets.Count == 0)
                {
                    MessageBox.Show(this, "请输入有效的目标值。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Every control value is read here, before the worker starts, because controls
                // must be touched only on the UI thread.
                int maxResults = (int)_numMaxResults.Value;
                _gridResults.Rows.Clear();
                _lblStatus.Text = "";
                _btnWriteBack.Enabled = false;

                SetLoading(true, $"正在计算 {targets.Count} 个目标值，请稍候...");

                // Copied into a local so the worker never reads the radio button.
                bool allowRepeat = _rbAllowRepeat.Checked;

                // Targets are processed one after another on a single pool thread;
                // values.ToArray() hands each FindCombinations call a fresh array.
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var allResults = new List<TargetResult>();
                        foreach (double target in targets)
                        {
                            var crunchResult = NumberCruncher.FindCombinations(values.ToArray(), target, maxResults, allowRepeat);
                            // Targets with a failed or empty result are left out, so the status
                            // count is of targets that produced combinations, not targets entered.
                            if (crunchResult.Success && crunchResult.Combinations != null && crunchResult.Combinations.Count > 0)
                            {
                                allResults.Add(new TargetResult
                                {
                                    Target = target,
                                    Combinations = crunchResult.Combinations
                                });
                            }
                        }

                        _allResults = allResults;

                        // Invoke blocks the worker until display finishes; the form cannot close
                        // meanwhile, because _isGenerating is still true.
                        this.Invoke(new Action(() =>
                        {
                            SetLoading(false, "");
                            DisplayResults(allResults);

                            // Since only non-empty results were added, this holds whenever
                            // allResults has any entry.
                            if (allResults.Any(r => r.Combinations != null && r.Combinations.Count > 0))
                            {
                                _btnWriteBack.Enabled = true;
                                // E.g. two targets yielding 3 and 5 combinations report 2 targets
                                // and 8 combinations.
                                int totalCombinations = allResults.Sum(r => r.Combinations?.Count ?? 0);
                                _lblStatus.Text = $"计算完成，共找到 {allResults.Count} 组目标值的 {totalCombinations} 个组合。";
                            }
                            else
                            {
                                _lblStatus.Text = "未找到符合条件的组合。";
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        // On failure the grid stays cleared and write-back stays disabled.
                        this.Invoke(new Action(() =>
                        {
                            SetLoading(false, "");
                            MessageBox.Show(this, "计算错误: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }));
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches errors while preparing data, such as an address get_Range rejects; no
                // loading state has been set yet here.
                MessageBox.Show(this, "准备数据时出错: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Swaps the generate button for the loading panel in the same spot and disables Close; the
        /// FormClosing check also covers the title-bar close button.
        /// </summary>
        private void SetLoading(bool loading, string message = "")
        {
            _isGenerating = loading;
            _btnGenerate.Visible = !loading;
            _loadingPanel.Visible = loading;
            _lblLoading.Text = message;
            _btnClose.Enabled = !loading;
        }

        /// <summary>
        /// Each combination becomes a block of a header row tagged "header", one row per number, a
        /// sum row and a difference row, so three numbers take six rows. groupIndex runs across all
        /// targets, so group numbers keep counting from one target to the next.
        /// </summary>
        private void DisplayResults(List<TargetResult> allResults)
        {
            _gridResults.Rows.Clear();

            int groupIndex = 0;
            foreach (var targetResult in allResults)
            {
                if (targetResult.Combinations != null)
                {
                    foreach (var combo in targetResult.Combinations)
                    {
                        groupIndex++;

                        // 组标题行（分组背景色）
                        var headerRow = new DataGridViewRow();
                        headerRow.CreateCells(_gridResults);
                        headerRow.Cells[0].Value = $"第{groupIndex}组（目标: {targetResult.Target}）";
                        headerRow.Cells[1].Value = "";
                        headerRow.Cells[2].Value = "";
                        headerRow.Cells[3].Value = "";
                        headerRow.Tag = "header";
                        _gridResults.Rows.Add(headerRow);

                        // The comma-split Indices are paired by position with Numbers; a number
                        // without a matching index gets a blank first cell.
                        string[] indexParts = combo.Indices.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                        // 数值行
                        for (int i = 0; i < combo.Numbers.Count; i++)
                        {
                            var row = new DataGridViewRow();
                            row.CreateCells(_gridResults);
                            row.Cells[0].Value = i < indexParts.Length ? indexParts[i] : "";
                            // Up to eight decimals, with no thousands separators and no trailing
                            // zeros, e.g. 12.5 rather than 12.50000000.
                            row.Cells[1].Value = combo.Numbers[i].ToString("0.########");
                            row.Cells[2].Value = "";
                            row.Cells[3].Value = "";
                            _gridResults.Rows.Add(row);
                        }

                        // 合计行
                        var sumRow = new DataGridViewRow();
                        sumRow.CreateCells(_gridResults);
                        sumRow.Cells[0].Value = "合计";
                        sumRow.Cells[1].Value = combo.Sum.ToString("0.########");
                        sumRow.Cells[2].Value = "";
                        sumRow.Cells[3].Value = "";
                        _gridResults.Rows.Add(sumRow);

                        // 差值行（绿色背景表示完全匹配）
                        var diffRow = new DataGridViewRow();
                        diffRow.CreateCells(_gridResults);
                        diffRow.Cells[0].Value = "差值";
                        diffRow.Cells[1].Value = combo.Difference.ToString("0.########");
                        diffRow.Cells[2].Value = "";
                        // Only an exact zero is marked; CellFormatting colours the cell by
                        // matching this text.
                        diffRow.Cells[3].Value = (combo.Difference == 0) ? "完全匹配" : "";
                        _gridResults.Rows.Add(diffRow);
                    }
                }
            }

            _gridResults.AutoResizeColumns();
        }

        /// <summary>
        /// Writes each group as a two-column block beside the last, three columns apart. From a
        /// selection at B2 with three numbers, the first group takes B2:C8 (header at row 2, labels
        /// at 3, numbers at 4 to 6, sum at 7, difference at 8) and the next starts in column E.
        /// </summary>
        private void BtnWriteBack_Click(object sender, EventArgs e)
        {
            if (_allResults == null || _allResults.Count == 0 || _allResults.All(r => r.Combinations.Count == 0))
            {
                MessageBox.Show(this, "没有可写入的结果。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;
                Microsoft.Office.Interop.Excel.Worksheet ws = excelApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                if (ws == null)
                {
                    throw new Exception("无法获取当前工作表。");
                }

                // A selection that is not a Range, such as a shape, makes writing start at A1.
                var sel = excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
                int startRow, startCol;
                if (sel != null)
                {
                    // Row and Column give the top-left cell of the selection, whatever its size.
                    startRow = sel.Row;
                    startCol = sel.Column;
                }
                else
                {
                    startRow = 1;
                    startCol = 1;
                }

                // 分组写回：每组结果横向排列
                int hOffset = startCol;
                int groupIndex = 0;
                foreach (var targetResult in _allResults)
                {
                    foreach (var combo in targetResult.Combinations)
                    {
                        groupIndex++;

                        // 组标题行
                        var header = ws.Cells[startRow, hOffset] as Microsoft.Office.Interop.Excel.Range;
                        header.Value = $"第{groupIndex}组（目标: {targetResult.Target}）";
                        header.Font.Bold = true;
                        header.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(0, 120, 215));
                        header.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);

                        // 列头行
                        ws.Cells[startRow + 1, hOffset] = "序号";
                        ws.Cells[startRow + 1, hOffset + 1] = "数值";
                        var headerRange = ws.get_Range(ws.Cells[startRow + 1, hOffset], ws.Cells[startRow + 1, hOffset + 1]);
                        headerRange.Font.Bold = true;
                        headerRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(220, 235, 252));

                        string[] indexParts = combo.Indices.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < combo.Numbers.Count; i++)
                        {
                            string idx = i < indexParts.Length ? indexParts[i] : "";
                            ws.Cells[startRow + 2 + i, hOffset] = idx;
                            // Numbers are written as doubles so Excel stores real numbers; indices
                            // are written as strings.
                            ws.Cells[startRow + 2 + i, hOffset + 1] = combo.Numbers[i];
                        }

                        // 合计行
                        int sumRowIdx = startRow + 2 + combo.Numbers.Count;
                        ws.Cells[sumRowIdx, hOffset] = "合计";
                        ws.Cells[sumRowIdx, hOffset + 1] = combo.Sum;

                        // 差值行
                        ws.Cells[sumRowIdx + 1, hOffset] = "差值";
                        ws.Cells[sumRowIdx + 1, hOffset + 1] = combo.Difference;
                        // Spans the sum and difference rows across both columns, so both rows turn
                        // bold.
                        var diffRange = ws.get_Range(ws.Cells[sumRowIdx, hOffset], ws.Cells[sumRowIdx + 1, hOffset + 1]);
                        diffRange.Font.Bold = true;
                        if (combo.Difference == 0)
                        {
                            // Only exact matches get the green fill.
                            diffRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(200, 255, 200));
                        }

                        var groupRange = ws.get_Range(ws.Cells[startRow, hOffset], ws.Cells[sumRowIdx + 1, hOffset + 1]);
                        // AutoFit runs per group over just its own two columns.
                        groupRange.Columns.AutoFit();

                        hOffset += 3; // 下一组横偏移
                    }
                }

                // groupIndex now equals the number of groups written.
                MessageBox.Show(this, $"已将 {groupIndex} 组结果写入到 {ws.Name} 工作表。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "写入失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds tab-separated text from the grid, not from _allResults, so header, sum and
        /// difference rows are copied exactly as shown and paste into Excel as columns.
        /// </summary>
        private void BtnCopy_Click(object sender, EventArgs e)
        {
            // Zero rows means no results are shown, since AllowUserToAddRows is off and there is
            // no blank new-row line.
            if (_gridResults.Rows.Count == 0)
            {
                MessageBox.Show(this, "没有可复制的结果。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                var lines = new System.Text.StringBuilder();
                for (int c = 0; c < _gridResults.Columns.Count; c++)
                {
                    if (c > 0) lines.Append("\t");
                    lines.Append(_gridResults.Columns[c].HeaderText);
                }
                lines.AppendLine();
                foreach (DataGridViewRow row in _gridResults.Rows)
                {
                    for (int c = 0; c < _gridResults.Columns.Count; c++)
                    {
                        if (c > 0) lines.Append("\t");
                        DataGridViewCell cell = row.Cells[c];
                        lines.Append(cell.Value?.ToString() ?? "");
                    }
                    lines.AppendLine();
                }
                // Runs on the UI thread, which Clipboard requires, and the text always holds at
                // least the column-header line.
                Clipboard.SetText(lines.ToString());
                MessageBox.Show(this, "结果已复制到剪贴板。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "复制失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Pairs one target with its combinations; BtnGenerate_Click creates one only for a
        /// non-empty list.
        /// </summary>
        public class TargetResult
        {
            public double Target { get; set; }
            public List<NumberCombination> Combinations { get; set; }
        }
    }
}
