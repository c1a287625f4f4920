/*
 * Builds a fixed-size dialog that collects formula-visibility settings: a scope, a list of
 * authorised computer names and a remove flag. A FormulaConfig passed in prefills the controls,
 * and clicking OK copies the choices into the read-only properties.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 指定电脑显示公式对话框
    /// </summary>
    public class FormulaByComputerDialog : Form
    {
        // 控件
        private RadioButton _rbCurrentSheet;
        private RadioButton _rbAllSheets;
        private TextBox _txtComputers;
        private CheckBox _chkRemove;
        private Button _btnOK, _btnCancel;
        private Label _lblCurrentPC;

        /// <summary>选中的作用范围（W=全部工作表, N=当前表）</summary>
        public bool AllSheets { get; private set; }

        /// <summary>授权电脑名称列表</summary>
        public string[] ComputerNames { get; private set; }

        /// <summary>是否选中移除设置</summary>
        public bool RemoveSetting { get; private set; }

        public FormulaByComputerDialog(string currentPC, FormulaConfig existing)
        {
            InitializeComponent(currentPC, existing);
        }

        /// <summary>
        /// OK splits the text on line breaks, commas (ASCII or full-width) and semicolons, trims
        /// each entry, and stays open if none remain; with removal checked, ComputerNames is left
        /// unset.
        /// </summary>
        private void InitializeComponent(string currentPC, FormulaConfig existing)
        {
            Text = "指定电脑显示公式";
            ClientSize = new Size(360, 400);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            Font = new Font("Microsoft YaHei UI", 9f);

            int y = 12;
            int left = 15;

            // 范围选择
            GroupBox gbScope = new GroupBox
            {
                Text = "应用范围",
                Location = new Point(left, y),
                Size = new Size(330, 55)
            };
            Controls.Add(gbScope);

            _rbCurrentSheet = new RadioButton
            {
                Text = "当前工作表",
                Location = new Point(15, 22),
                AutoSize = true,
                Checked = true
            };
            gbScope.Controls.Add(_rbCurrentSheet);

            _rbAllSheets = new RadioButton
            {
                Text = "当前工作簿所有工作表",
                Location = new Point(150, 22),
                AutoSize = true
            };
            gbScope.Controls.Add(_rbAllSheets);

            y += 65;

            // 当前电脑显示
            Label lblPC = new Label
            {
                Text = "当前电脑名称：",
                Location = new Point(left, y),
                AutoSize = true
            };
            Controls.Add(lblPC);

            _lblCurrentPC = new Label
            {
                Text = currentPC,
                Location = new Point(110, y),
                AutoSize = true,
                ForeColor = Color.FromArgb(0, 102, 204),
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold)
            };
            Controls.Add(_lblCurrentPC);

            y += 25;

            // 电脑名称文本框
            Label lblComp = new Label
            {
                Text = "授权电脑名称（每行一个或逗号分隔）：",
                Location = new Point(left, y),
                AutoSize = true
            };
            Controls.Add(lblComp);

            y += 22;

            _txtComputers = new TextBox
            {
                Location = new Point(left, y),
                Size = new Size(330, 80),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true
            };
            Controls.Add(_txtComputers);

            y += 90;

            // 移除选项
            _chkRemove = new CheckBox
            {
                Text = "移除设置（恢复所有电脑可见公式）",
                Location = new Point(left, y),
                AutoSize = true
            };
            _chkRemove.CheckedChanged += (s, e) =>
            {
                bool isRemove = _chkRemove.Checked;
                _rbCurrentSheet.Enabled = !isRemove;
                _rbAllSheets.Enabled = !isRemove;
                _txtComputers.Enabled = !isRemove;
            };
            Controls.Add(_chkRemove);

            y += 30;

            // 说明
            Label lblNote = new Label
            {
                Text = "说明：授权电脑可查看和编辑公式，\r\n" +
                       "其他电脑打开时公式转为数值，\r\n" +
                       "可自由编辑，完全不弹窗。需保存后生效。",
                Location = new Point(left + 5, y),
                Size = new Size(320, 55),
                ForeColor = Color.FromArgb(100, 100, 100)
            };
            Controls.Add(lblNote);

            // 按钮
            int btnY = 350;
            int btnW = 200;
            int cx = (ClientSize.Width - btnW) / 2;

            _btnOK = new Button
            {
                Text = "确定",
                Location = new Point(cx, btnY),
                Size = new Size(90, 36),
                BackColor = Color.FromArgb(0, 122, 204),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold)
            };
            _btnOK.Click += (s, e) =>
            {
                RemoveSetting = _chkRemove.Checked;
                AllSheets = _rbAllSheets.Checked;

                if (!RemoveSetting)
                {
                    // 解析电脑名称
                    string[] names = _txtComputers.Text.Replace("\r", "\n")
                        .Split(new[] { '\n', ',', '，', ';' }, StringSplitOptions.RemoveEmptyEntries);

                    var list = new System.Collections.Generic.List<string>();
                    foreach (string n in names)
                    {
                        string trimmed = n.Trim();
                        if (trimmed.Length > 0)
                            list.Add(trimmed);
                    }

                    if (list.Count == 0)
                    {
                        MessageBox.Show("请至少输入一个授权电脑名称。", "提示",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    ComputerNames = list.ToArray();
                }

                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(_btnOK);

            _btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(cx + 90 + 20, btnY),
                Size = new Size(90, 36),
                Font = new Font("Microsoft YaHei UI", 9f)
            };
            _btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(_btnCancel);

            // 载入已有配置
            if (existing != null)
            {
                if (existing.Scope == "W")
                    _rbAllSheets.Checked = true;
                else
                    _rbCurrentSheet.Checked = true;

                if (existing.Computers != null && existing.Computers.Length > 0)
                    _txtComputers.Text = string.Join("\r\n", existing.Computers);
            }
            else
            {
                // 默认填入当前电脑名
                _txtComputers.Text = currentPC;
            }

            ScreenHelper.Adapt(this);
        }
    }

    public class FormulaConfig
    {
        public string Scope;        // W / N
        public string SheetName;    // 当Scope=N时生效
        public string[] Computers;  // 授权电脑名列表
    }
}
