/*
 * A Windows Forms dialog asks how to split a document with a known page count: either every N
 * pages, or by ranges the user types one per line. Toggling the radio buttons runs
 * UpdateModeState, which enables the matching input and refreshes the placeholder and the preview
 * label. Each edit re-runs UpdatePreview, and in range mode that re-parses the text through
 * ValidateRanges. The OK handler validates again and closes with DialogResult.OK only on success,
 * after which callers read Mode, PagesPerFile or GetCustomRanges.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AlmeRia
{
    /// <summary>
    /// 按页拆分对话框：支持「固定页数」和「自定义页码范围」两种模式。
    /// </summary>
    internal class SplitByPageDialog : Form
    {
        /// <summary>拆分模式：固定页数 或 自定义范围</summary>
        public enum SplitMode
        {
            FixedPages,    // 每N页拆分一个
            CustomRanges   // 自定义页码范围
        }

        private RadioButton _rbFixed;
        private RadioButton _rbCustom;
        private TextBox _txtPages;
        private TextBox _txtRanges;
        private Label _lblPlaceholder;
        private Label _lblFixedPreview;
        private Label _lblCustomPreview;
        private Button _btnOK;
        private Button _btnCancel;
        /// <summary>
        /// Assigned only in BtnOK_Click after range mode validates, so GetCustomRanges returns null
        /// in fixed mode or before OK succeeds.
        /// </summary>
        private List<(int start, int end)> _customRanges;

        public SplitMode Mode => _rbFixed.Checked ? SplitMode.FixedPages : SplitMode.CustomRanges;
        public int TotalPages { get; }

        /// <summary>每固定拆分的页数（仅 FixedPages 模式有效）</summary>
        public int PagesPerFile
        {
            get
            {
                int v;
                // Empty, non-numeric, zero or overflowing text falls back to 1, so this never
                // returns less than 1.
                return int.TryParse(_txtPages.Text.Trim(), out v) && v >= 1 ? v : 1;
            }
        }

        /// <summary>自定义页码范围列表（仅 CustomRanges 模式有效）</summary>
        public List<(int start, int end)> GetCustomRanges() => _customRanges;

        public SplitByPageDialog(int totalPages)
        {
            TotalPages = totalPages;
            InitializeComponent();
            // The fixed radio button is checked before its CheckedChanged handler is attached, so
            // no event fires; this call sets the initial enabled state and preview text, and it
            // must run after the controls exist.
            UpdateModeState();
        }

        private void InitializeComponent()
        {
            this.Text = "按页拆分文档 - DZY办公方舟";
            this.ClientSize = new Size(660, 460);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.FromArgb(245, 247, 250);

            // ========== 标题提示 ==========
            var lblTitle = new Label
            {
                Text = $"文档共 {TotalPages} 页，请选择拆分方式：",
                Location = new Point(20, 15),
                Size = new Size(620, 24),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215)
            };
            this.Controls.Add(lblTitle);

            // ========== 模式1：固定页数 ==========
            _rbFixed = new RadioButton
            {
                Text = "每固定页数拆分一个文档",
                Location = new Point(30, 50),
                Size = new Size(300, 24),
                Checked = true,
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            _rbFixed.CheckedChanged += (s, e) => UpdateModeState();
            this.Controls.Add(_rbFixed);

            var lblEvery = new Label
            {
                Text = "每隔",
                Location = new Point(60, 88),
                Size = new Size(35, 24),
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            this.Controls.Add(lblEvery);

            _txtPages = new TextBox
            {
                Location = new Point(97, 85),
                Size = new Size(45, 24),
                Text = "1",
                Font = new Font("Microsoft YaHei UI", 10F),
                TextAlign = HorizontalAlignment.Center
            };
            _txtPages.KeyPress += (s, e) =>
            {
                e.Handled = !char.IsDigit(e.KeyChar) && e.KeyChar != (char)Keys.Back;
            };
            _txtPages.TextChanged += (s, e) => UpdatePreview();
            this.Controls.Add(_txtPages);

            var lblPagesUnit = new Label
            {
                Text = "页拆分为一个文档",
                Location = new Point(150, 88),
                Size = new Size(160, 24),
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            this.Controls.Add(lblPagesUnit);

            _lblFixedPreview = new Label
            {
                Location = new Point(55, 115),
                Size = new Size(570, 22),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            this.Controls.Add(_lblFixedPreview);

            // ========== 模式2：自定义页码范围 ==========
            _rbCustom = new RadioButton
            {
                Text = "自定义页码范围拆分",
                Location = new Point(30, 150),
                Size = new Size(300, 24),
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            _rbCustom.CheckedChanged += (s, e) => UpdateModeState();
            this.Controls.Add(_rbCustom);

            _txtRanges = new TextBox
            {
                Location = new Point(55, 180),
                Size = new Size(570, 170),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 10F),
                BackColor = Color.White
            };

            // Placeholder 相关
            _txtRanges.TextChanged += (s, e) =>
            {
                UpdatePlaceholder();
                UpdatePreview();
            };
            _txtRanges.GotFocus += (s, e) => UpdatePlaceholder();
            _txtRanges.LostFocus += (s, e) => UpdatePlaceholder();

            this.Controls.Add(_txtRanges);

            // Placeholder 标签（叠加在文本框上）
            _lblPlaceholder = new Label
            {
                Text = "每行输入一个页码范围，例如：\n1-7\n8-20\n21-25\n\n也可单独输入页码，例如：\n5",
                Location = new Point(60, 185),
                Size = new Size(540, 160),
                ForeColor = Color.Silver,
                BackColor = Color.White,
                Font = new Font("Consolas", 10F),
                Cursor = Cursors.IBeam
            };
            _lblPlaceholder.Click += (s, e) => _txtRanges.Focus();
            this.Controls.Add(_lblPlaceholder);

            _lblCustomPreview = new Label
            {
                Location = new Point(55, 360),
                Size = new Size(570, 22),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            this.Controls.Add(_lblCustomPreview);

            // ========== 按钮 ==========
            _btnOK = new Button
            {
                Text = "确定",
                Location = new Point(215, 400),
                Size = new Size(100, 36),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            _btnOK.FlatAppearance.BorderColor = Color.FromArgb(0, 120, 215);
            _btnOK.Click += BtnOK_Click;
            this.Controls.Add(_btnOK);

            _btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(335, 400),
                Size = new Size(100, 36),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Microsoft YaHei UI", 9.5F),
                DialogResult = DialogResult.Cancel
            };
            this.Controls.Add(_btnCancel);

            CancelButton = _btnCancel;
        }

        private void UpdatePlaceholder()
        {
            // The label covers the text box, so it is shown only in range mode while the box is
            // empty and unfocused; otherwise it would hide typing.
            bool showPlaceholder = _rbCustom.Checked && string.IsNullOrEmpty(_txtRanges.Text) && !_txtRanges.Focused;
            _lblPlaceholder.Visible = showPlaceholder;
        }

        private void UpdateModeState()
        {
            _txtPages.Enabled = _rbFixed.Checked;
            _txtRanges.Enabled = _rbCustom.Checked;
            UpdatePlaceholder();
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            if (_rbFixed.Checked)
            {
                int ppf = PagesPerFile;
                if (ppf < 1) ppf = 1;
                // Ceiling division gives the file count, e.g. 25 pages with 10 per file gives (25
                // + 9) / 10 = 3.
                int fileCount = (TotalPages + ppf - 1) / ppf;

                int firstEnd = Math.Min(ppf, TotalPages);
                if (fileCount <= 1)
                {
                    _lblFixedPreview.Text = $"将拆分为 1 个文档（第1-{TotalPages}页）";
                }
                else
                {
                    // For 25 pages and 10 per file, the preview reads pages 1-10 as the first file
                    // and 11-20 as the second.
                    int secondEnd = Math.Min(ppf * 2, TotalPages);
                    _lblFixedPreview.Text = $"将拆分为 {fileCount} 个文档（如：第1-{firstEnd}页为第1个、第{ppf + 1}-{secondEnd}页为第2个…）";
                }
            }
            else
            {
                List<(int start, int end)> ranges;
                string error;
                // Empty text validates with zero ranges, so the preview shows a gray prompt
                // instead of an error.
                if (ValidateRanges(out ranges, out error))
                {
                    _lblCustomPreview.ForeColor = Color.Gray;
                    if (ranges.Count == 0)
                        _lblCustomPreview.Text = "请输入页码范围";
                    else
                        _lblCustomPreview.Text = $"将拆分为 {ranges.Count} 个文档";
                }
                else
                {
                    _lblCustomPreview.ForeColor = Color.FromArgb(200, 40, 40);
                    _lblCustomPreview.Text = error;
                }
            }
        }

        /// <summary>
        /// 解析并校验自定义页码范围
        /// </summary>
        private bool ValidateRanges(out List<(int start, int end)> result, out string error)
        {
            result = new List<(int start, int end)>();
            error = null;

            // The counter also advances on blank lines, so line numbers in messages match the rows
            // the user sees.
            var lines = _txtRanges.Lines;
            int lineNum = 0;
            foreach (var line in lines)
            {
                lineNum++;
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                // 支持 "1-7" 格式
                var rangeMatch = Regex.Match(trimmed, @"^\s*(\d+)\s*-\s*(\d+)\s*$");
                if (rangeMatch.Success)
                {
                    int s = int.Parse(rangeMatch.Groups[1].Value);
                    int e = int.Parse(rangeMatch.Groups[2].Value);
                    // The pattern allows no sign, so this catches only a start of 0, e.g. "0-3".
                    if (s < 1)
                    {
                        error = $"第{lineNum}行：起始页码不能小于 1";
                        return false;
                    }
                    if (e < s)
                    {
                        error = $"第{lineNum}行：结束页码 {e} 不能小于起始页码 {s}";
                        return false;
                    }
                    // Only the end is checked against the total, since start is already at most
                    // end; overlapping or repeated ranges are kept as separate entries.
                    if (e > TotalPages)
                    {
                        error = $"第{lineNum}行：页码 {e} 超出文档总页数 {TotalPages}";
                        return false;
                    }
                    result.Add((s, e));
                    continue;
                }

                // 支持纯数字 "5" 格式（单页）
                int pageNum;
                // int.TryParse accepts a leading sign, so "+5" becomes page 5 and "-3" reaches the
                // check below.
                if (int.TryParse(trimmed, out pageNum))
                {
                    if (pageNum < 1)
                    {
                        error = $"第{lineNum}行：页码不能小于 1";
                        return false;
                    }
                    if (pageNum > TotalPages)
                    {
                        error = $"第{lineNum}行：页码 {pageNum} 超出文档总页数 {TotalPages}";
                        return false;
                    }
                    result.Add((pageNum, pageNum));
                    continue;
                }

                // Parsing stops at the first bad line; the caller discards the partly filled list
                // because false is returned.
                error = $"第{lineNum}行：格式有误，请使用如 1-7 或 5 的格式";
                return false;
            }
            return true;
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            if (_rbFixed.Checked)
            {
                if (PagesPerFile < 1)
                {
                    WordHelper.Error("页数必须大于 0");
                    return;
                }
            }
            else
            {
                List<(int start, int end)> ranges;
                string error;
                if (!ValidateRanges(out ranges, out error))
                {
                    WordHelper.Error(error);
                    return;
                }
                // An empty list is rejected only here, not in ValidateRanges, so the live preview
                // can prompt without showing an error.
                if (ranges.Count == 0)
                {
                    WordHelper.Error("请输入至少一个页码范围");
                    return;
                }
                _customRanges = ranges;
            }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
