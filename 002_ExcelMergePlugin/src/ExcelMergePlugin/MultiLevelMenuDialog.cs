/*
 * A Windows Forms dialog collects Excel addresses for one to five levels of source data plus a
 * target cell range, then passes them to MultiLevelMenuService.Generate to build cascading
 * drop-down menus. Each pick button reads the range currently selected in Excel and stores its
 * address in a per-level slot, which a matching label then shows. The level count decides which
 * rows are visible, and hiding a row clears its stored address. The form disposes itself once it
 * is closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace ExcelMergePlugin
{
    public class MultiLevelMenuDialog : Form
    {
        private NumericUpDown _numLevels;
        private Label _lblTarget;
        private Button _btnPickTarget;
        private Button _btnGenerate;
        private Button _btnCancel;

        /// <summary>
        /// These three arrays are indexed by level, with 0 as the first level. Their size of 5
        /// matches the Maximum of _numLevels.
        /// </summary>
        private Label[] _lblRanges = new Label[5];
        private Button[] _btnPicks = new Button[5];
        private string[] _rangeAddresses = new string[5];
        private string _targetAddress = "";

        private const int LabelW = 360, BtnW = 80;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        public MultiLevelMenuDialog()
        {
            InitializeComponent();
            // Because the form disposes itself on close, a closed instance cannot be shown again;
            // callers must create a new dialog each time.
            this.FormClosed += (s, e) => this.Dispose();
        }

        private void InitializeComponent()
        {
            this.Text = "多级联动下拉菜单";
            this.TopMost = true;
            this.ClientSize = new Size(525, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei UI", 10F);

            int y = 15;
            int x = 25;
            int contentW = 470;

            // 标题
            var lblTitle = new Label { Text = "多级联动下拉菜单", Location = new Point(x, y), Size = new Size(300, 30), Font = new Font("Microsoft YaHei UI", 16F, FontStyle.Bold) };
            this.Controls.Add(lblTitle);
            y += 40;

            // 联级数量
            var lblLevelNum = new Label { Text = "联动级数（1-5）：", Location = new Point(x, y + 4), Size = new Size(130, 24) };
            this.Controls.Add(lblLevelNum);
            _numLevels = new NumericUpDown { Minimum = 1, Maximum = 5, Value = 3, Location = new Point(x + 135, y), Size = new Size(60, 26), Font = new Font("Microsoft YaHei UI", 11F) };
            _numLevels.ValueChanged += (_, _) => UpdateLevelVisibility();
            this.Controls.Add(_numLevels);
            y += 40;

            // 分隔线
            var sep1 = new Label { Text = "", Location = new Point(x, y), Size = new Size(contentW, 1), BorderStyle = BorderStyle.Fixed3D, Height = 2 };
            this.Controls.Add(sep1);
            y += 12;

            for (int i = 0; i < 5; i++)
            {
                int lvl = i;
                string label = i == 0 ? "一级数据源（唯一值列表，单列）：" :
                               i == 1 ? "二级数据源（上级关联列 + 当级值列，两列）：" :
                               $"第{GetChineseNum(i+1)}级数据源（上级关联列 + 当级值列，两列）：";

                var lbl = new Label { Text = label, Location = new Point(x, y + 2), Size = new Size(340, 22), AutoSize = false };
                this.Controls.Add(lbl);
                lbl.Tag = $"lbl_level{i}";
                y += 26;

                _lblRanges[i] = new Label { Text = "未选择", Location = new Point(x, y + 2), Size = new Size(LabelW, 26), ForeColor = Color.Gray, BackColor = Color.WhiteSmoke, BorderStyle = BorderStyle.FixedSingle, TextAlign = ContentAlignment.MiddleLeft };
                this.Controls.Add(_lblRanges[i]);
                _btnPicks[i] = new Button { Text = "选择", Location = new Point(x + LabelW + 12, y), Size = new Size(BtnW, 30), FlatStyle = FlatStyle.Flat };
                _btnPicks[i].Click += (_, _) => PickRangeForLevel(lvl);
                this.Controls.Add(_btnPicks[i]);
                y += 36;
            }

            // 分隔线
            var sep2 = new Label { Text = "", Location = new Point(x, y), Size = new Size(contentW, 1), BorderStyle = BorderStyle.Fixed3D, Height = 2 };
            this.Controls.Add(sep2);
            y += 12;

            // 目标区域
            var lblTargetPrompt = new Label { Text = "多级菜单单元格区域：", Location = new Point(x, y + 2), Size = new Size(250, 24) };
            this.Controls.Add(lblTargetPrompt);
            y += 28;

            _lblTarget = new Label { Text = "未选择", Location = new Point(x, y + 2), Size = new Size(LabelW, 26), ForeColor = Color.Gray, BackColor = Color.WhiteSmoke, BorderStyle = BorderStyle.FixedSingle, TextAlign = ContentAlignment.MiddleLeft };
            this.Controls.Add(_lblTarget);
            _btnPickTarget = new Button { Text = "选择", Location = new Point(x + LabelW + 12, y), Size = new Size(BtnW, 30), FlatStyle = FlatStyle.Flat };
            _btnPickTarget.Click += (_, _) => PickTargetRange();
            this.Controls.Add(_btnPickTarget);
            y += 40;

            // 说明
            var lblHint = new Label { Text = "数据格式说明：一级数据源为单列，二级及以上数据源为两列（第一列上级值，第二列当级值）", Location = new Point(x, y), Size = new Size(contentW, 40), ForeColor = Color.FromArgb(100, 100, 100), Font = new Font("Microsoft YaHei UI", 9F) };
            this.Controls.Add(lblHint);
            y += 48;

            // 按钮
            int btnW = 170, btnH = 36;
            int spacing = 15;
            int btnY = y + 4;
            int totalBtnW = btnW + spacing + 90;
            int startX = (525 - totalBtnW) / 2;

            _btnGenerate = new Button { Text = "生成多级菜单", Location = new Point(startX, btnY), Size = new Size(btnW, btnH), Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold), BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _btnGenerate.FlatAppearance.BorderSize = 0;
            _btnGenerate.Click += new EventHandler(BtnGenerate_Click);
            this.Controls.Add(_btnGenerate);

            _btnCancel = new Button { Text = "取  消", Location = new Point(startX + btnW + spacing, btnY), Size = new Size(90, btnH), Font = new Font("Microsoft YaHei UI", 11F), FlatStyle = FlatStyle.Flat };
            _btnCancel.Click += (_, _) => this.Close();
            this.Controls.Add(_btnCancel);

            // 视频教程链接
            var lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, btnY + 46),
                Font = new Font("微软雅黑", 9f),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkVideo.LinkClicked += (s, e) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://video.example/multilevel-menu", UseShellExecute = true }); }
                catch { MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/multilevel-menu", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            this.Controls.Add(lnkVideo);

            this.ClientSize = new Size(525, btnY + btnH + 15 + 40);
            UpdateLevelVisibility();
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Each level's caption label is found through the Tag string "lbl_level{i}" set in
        /// InitializeComponent, since no field holds it. Rows at or beyond the level count are
        /// hidden and reset. For example, going from 3 levels to 2 and back to 3 means the third
        /// range must be picked again.
        /// </summary>
        private void UpdateLevelVisibility()
        {
            int levels = (int)_numLevels.Value;
            for (int i = 0; i < 5; i++)
            {
                bool visible = i < levels;
                _lblRanges[i].Visible = visible;
                _btnPicks[i].Visible = visible;
                // 通过 Tag 同步控制 Label
                foreach (Control ctrl in this.Controls)
                {
                    if (ctrl.Tag?.ToString() == $"lbl_level{i}") { ctrl.Visible = visible; break; }
                }
                if (!visible)
                {
                    _rangeAddresses[i] = null;
                    _lblRanges[i].Text = "未选择";
                    _lblRanges[i].ForeColor = Color.Gray;
                }
            }
        }

        /// <summary>
        /// The range comes from Excel's current selection, so the user selects the cells in the
        /// sheet before clicking. get_Address(false, false) gives a relative A1 address such as
        /// B2:C10. If the selection is not a Range, nothing changes, and any COM error is silently
        /// ignored.
        /// </summary>
        private void PickRangeForLevel(int level)
        {
            try
            {
                var sel = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).Selection as Microsoft.Office.Interop.Excel.Range;
                if (sel != null)
                {
                    string addr = sel.get_Address(false, false,
                        Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
                    _rangeAddresses[level] = addr;
                    _lblRanges[level].Text = addr;
                    _lblRanges[level].ForeColor = Color.Black;
                }
            }
            catch { }
        }

        private void PickTargetRange()
        {
            try
            {
                var sel = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).Selection as Microsoft.Office.Interop.Excel.Range;
                if (sel != null)
                {
                    string addr = sel.get_Address(false, false,
                        Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
                    _targetAddress = addr;
                    _lblTarget.Text = addr;
                    _lblTarget.ForeColor = Color.Black;
                }
            }
            catch { }
        }

        /// <summary>
        /// Active levels are checked in order, and the check stops at the first missing one with a
        /// warning naming its 1-based number. Only after that is the target checked. If Generate
        /// throws, the dialog stays open, shows the error, and keeps its selections.
        /// </summary>
        private void BtnGenerate_Click(object sender, EventArgs e)
        {
            try
            {
                int levels = (int)_numLevels.Value;

                var srcRanges = new List<string>();
                for (int i = 0; i < levels; i++)
                {
                    if (string.IsNullOrWhiteSpace(_rangeAddresses[i]))
                    {
                        MessageBox.Show($"请先选择第{i+1}级数据源区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    srcRanges.Add(_rangeAddresses[i]);
                }

                if (string.IsNullOrWhiteSpace(_targetAddress))
                {
                    MessageBox.Show("请先选择多级菜单单元格区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                MultiLevelMenuService.Generate(
                    (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application,
                    levels,
                    srcRanges,
                    _targetAddress);

                // The dialog is hidden before the success message, so only the message box stays
                // on screen; the form is closed after the user confirms.
                this.Hide();
                MessageBox.Show(
                    $"多级联动下拉菜单生成成功！\n\n联动级数：{levels}\n目标区域：{_targetAddress}\n", "完成",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("生成失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only levels 3 to 5 call this, as i+1 for i ≥ 2. Values outside 1–5 fall back to plain
        /// digits.
        /// </summary>
        private static string GetChineseNum(int n)
        {
            switch (n)
            {
                case 1: return "一";
                case 2: return "二";
                case 3: return "三";
                case 4: return "四";
                case 5: return "五";
                default: return n.ToString();
            }
        }
    }
}
