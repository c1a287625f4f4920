/*
 * Builds a fixed-size dialog where the user picks a scope (the active worksheet or every
 * worksheet) and any of ten clear actions, then runs them through ClearFormatService. On execute,
 * the checkbox states are folded into a ClearOptions flag value and the Excel application is taken
 * from ExcelDnaUtil. The step count the service returns is shown in the green result label and in
 * a message box, and a failure turns the label red. ScreenHelper.Adapt runs last in
 * InitializeComponent, after every control has been added.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 清除格式对话框
    /// </summary>
    public class ClearFormatDialog : Form
    {
        /// <summary>
        /// Both radio buttons sit in one GroupBox, so exactly one is checked; only _rbAllSheets is
        /// read when executing.
        /// </summary>
        private RadioButton _rbCurrentSheet;
        private RadioButton _rbAllSheets;
        /// <summary>
        /// Each of the ten checkboxes maps to one ClearOptions bit in GetSelectedOptions.
        /// </summary>
        private CheckBox _chkClearFilter;
        private CheckBox _chkClearGroup;
        private CheckBox _chkClearSubtotal;
        private CheckBox _chkClearColor;
        private CheckBox _chkClearHidden;
        private CheckBox _chkFormulaToValue;
        private CheckBox _chkClearHyperlink;
        private CheckBox _chkClearComment;
        private CheckBox _chkClearConditionFormat;
        private CheckBox _chkClearDataValidation;
        private Button _btnExecute;
        private Button _btnCancel;
        private Label _lblResult;

        public ClearFormatDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "清除格式";
            ClientSize = new Size(600, 620);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9F);

            int sectionY = 15;

            // ── 生效范围 ──
            var grpScope = new GroupBox
            {
                Text = "生效范围",
                Location = new Point(18, sectionY),
                Size = new Size(484, 140)
            };

            _rbCurrentSheet = new RadioButton
            {
                Text = "当前工作表",
                Location = new Point(25, 40),
                Size = new Size(200, 24),
                Checked = true
            };
            _rbAllSheets = new RadioButton
            {
                Text = "当前工作簿中所有工作表",
                Location = new Point(25, 80),
                Size = new Size(400, 24)
            };
            grpScope.Controls.Add(_rbCurrentSheet);
            grpScope.Controls.Add(_rbAllSheets);
            Controls.Add(grpScope);

            sectionY += 155;

            // ── 选择要清除的内容 ──
            var grpOptions = new GroupBox
            {
                Text = "选择要清除的内容",
                Location = new Point(18, sectionY),
                Size = new Size(484, 300)
            };

            int itemY = 25;
            int itemH = 32;
            int leftX = 25;
            int rightX = 260;

            _chkClearFilter = new CheckBox { Text = "取消筛选", Location = new Point(leftX, itemY), Size = new Size(200, itemH) };
            itemY += itemH;
            _chkClearGroup = new CheckBox { Text = "取消组合", Location = new Point(leftX, itemY), Size = new Size(200, itemH) };
            itemY += itemH;
            _chkClearSubtotal = new CheckBox { Text = "取消分类汇总", Location = new Point(leftX, itemY), Size = new Size(200, itemH) };
            itemY += itemH;
            _chkClearColor = new CheckBox { Text = "取消颜色", Location = new Point(leftX, itemY), Size = new Size(200, itemH) };
            itemY += itemH;
            _chkClearHidden = new CheckBox { Text = "取消隐藏行/列", Location = new Point(leftX, itemY), Size = new Size(200, itemH) };

            itemY = 25;
            _chkFormulaToValue = new CheckBox { Text = "公式粘贴文本", Location = new Point(rightX, itemY), Size = new Size(200, itemH) };
            itemY += itemH;
            _chkClearHyperlink = new CheckBox { Text = "取消超链接", Location = new Point(rightX, itemY), Size = new Size(200, itemH) };
            itemY += itemH;
            _chkClearComment = new CheckBox { Text = "取消批注", Location = new Point(rightX, itemY), Size = new Size(200, itemH) };
            itemY += itemH;
            _chkClearConditionFormat = new CheckBox { Text = "取消条件格式", Location = new Point(rightX, itemY), Size = new Size(200, itemH) };
            itemY += itemH;
            _chkClearDataValidation = new CheckBox { Text = "取消数据验证/有效性", Location = new Point(rightX, itemY), Size = new Size(200, itemH) };

            grpOptions.Controls.Add(_chkClearFilter);
            grpOptions.Controls.Add(_chkClearGroup);
            grpOptions.Controls.Add(_chkClearSubtotal);
            grpOptions.Controls.Add(_chkClearColor);
            grpOptions.Controls.Add(_chkClearHidden);
            grpOptions.Controls.Add(_chkFormulaToValue);
            grpOptions.Controls.Add(_chkClearHyperlink);
            grpOptions.Controls.Add(_chkClearComment);
            grpOptions.Controls.Add(_chkClearConditionFormat);
            grpOptions.Controls.Add(_chkClearDataValidation);

            int allBtnW = 100;
            int allBtnSpacing = 20;
            int allBtnStartX = (484 - allBtnW * 2 - allBtnSpacing) / 2;
            int allBtnY = 262;

            var btnCheckAll = new Button
            {
                Text = "全选",
                Location = new Point(allBtnStartX, allBtnY),
                Size = new Size(allBtnW, 28),
                Font = new Font("Microsoft YaHei UI", 9F),
                FlatStyle = FlatStyle.Flat
            };

            var btnUncheckAll = new Button
            {
                Text = "全不选",
                Location = new Point(allBtnStartX + allBtnW + allBtnSpacing, allBtnY),
                Size = new Size(allBtnW, 28),
                Font = new Font("Microsoft YaHei UI", 9F),
                FlatStyle = FlatStyle.Flat
            };

            btnCheckAll.Click += (_, _) =>
            {
                _chkClearFilter.Checked = _chkClearGroup.Checked = _chkClearSubtotal.Checked =
                _chkClearColor.Checked = _chkClearHidden.Checked =
                _chkFormulaToValue.Checked = _chkClearHyperlink.Checked = _chkClearComment.Checked =
                _chkClearConditionFormat.Checked = _chkClearDataValidation.Checked = true;
            };

            btnUncheckAll.Click += (_, _) =>
            {
                _chkClearFilter.Checked = _chkClearGroup.Checked = _chkClearSubtotal.Checked =
                _chkClearColor.Checked = _chkClearHidden.Checked =
                _chkFormulaToValue.Checked = _chkClearHyperlink.Checked = _chkClearComment.Checked =
                _chkClearConditionFormat.Checked = _chkClearDataValidation.Checked = false;
            };

            grpOptions.Controls.Add(btnCheckAll);
            grpOptions.Controls.Add(btnUncheckAll);

            Controls.Add(grpOptions);
            sectionY += 315;

            // ── 结果提示 ──
            _lblResult = new Label
            {
                Text = "",
                Location = new Point(18, sectionY),
                Size = new Size(484, 24),
                ForeColor = Color.FromArgb(0, 140, 80)
            };
            Controls.Add(_lblResult);
            sectionY += 35;

            // ── 执行按钮 ──
            _btnExecute = new Button
            {
                Text = "执  行",
                Location = new Point(180, sectionY),
                Size = new Size(140, 42),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnExecute.FlatAppearance.BorderSize = 0;
            _btnExecute.Click += BtnExecute_Click;
            Controls.Add(_btnExecute);

            // ── 取消按钮 ──
            _btnCancel = new Button
            {
                Text = "取  消",
                Location = new Point(340, sectionY),
                Size = new Size(100, 42),
                Font = new Font("Microsoft YaHei UI", 11F),
                FlatStyle = FlatStyle.Flat
            };
            _btnCancel.Click += (_, _) => { Close(); };
            Controls.Add(_btnCancel);

            // ── 视频演示链接 ──
            var lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 572),
                Font = new Font("微软雅黑", 9f),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/clear-format-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/clear-format-demo",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.Add(lnkVideo);

            // 自动适配高 DPI 显示器
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// ORs in one bit per checked box; for example, checking filter and comment gives 1 | 128 =
        /// 129, and checking nothing leaves None.
        /// </summary>
        private ClearFormatService.ClearOptions GetSelectedOptions()
        {
            var options = ClearFormatService.ClearOptions.None;
            if (_chkClearFilter.Checked) options |= ClearFormatService.ClearOptions.取消筛选;
            if (_chkClearGroup.Checked) options |= ClearFormatService.ClearOptions.取消组合;
            if (_chkClearSubtotal.Checked) options |= ClearFormatService.ClearOptions.取消分类汇总;
            if (_chkClearColor.Checked) options |= ClearFormatService.ClearOptions.取消颜色;
            if (_chkClearHidden.Checked) options |= ClearFormatService.ClearOptions.取消隐藏行列;
            if (_chkFormulaToValue.Checked) options |= ClearFormatService.ClearOptions.公式粘贴文本;
            if (_chkClearHyperlink.Checked) options |= ClearFormatService.ClearOptions.取消超链接;
            if (_chkClearComment.Checked) options |= ClearFormatService.ClearOptions.取消批注;
            if (_chkClearConditionFormat.Checked) options |= ClearFormatService.ClearOptions.取消条件格式;
            if (_chkClearDataValidation.Checked) options |= ClearFormatService.ClearOptions.取消数据验证;
            return options;
        }

        private void BtnExecute_Click(object? sender, EventArgs e)
        {
            try
            {
                var options = GetSelectedOptions();
                // With no bits set, the service is not called at all.
                if (options == ClearFormatService.ClearOptions.None)
                {
                    MessageBox.Show("请至少选择一项要清除的内容。",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
                bool allSheets = _rbAllSheets.Checked;

                int count = ClearFormatService.Execute(app, options, allSheets);
                _lblResult.Text = $"执行成功！共处理了 {count} 项。";
                _lblResult.ForeColor = Color.Green;
                string range = allSheets ? "所有工作表" : "当前工作表";
                MessageBox.Show($"清除格式完成！\n\n生效范围：{range}\n共处理了 {count} 项操作。",
                    "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The label shows the unwrapped exception's type and message, while the message
                // box below uses the outer exception's message.
                _lblResult.Text = $"执行失败: {ExceptionHelper.Unwrap(ex).GetType().Name}: {ExceptionHelper.Unwrap(ex).Message}";
                _lblResult.ForeColor = Color.Red;
                MessageBox.Show($"执行失败：{ex.Message}",
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
