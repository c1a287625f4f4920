/*
 * Modal form for starting or stopping workbook logging and choosing which open Excel workbooks to
 * monitor, or all of them. The constructor sets StartLogging to the opposite of the current state.
 * Open workbooks are pre-checked from the saved names, ignoring case. The action button demands a
 * selection only when starting, then closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 记录日志对话框 - 选择监控哪些工作簿（支持跨会话持久化）。
    /// </summary>
    public class LoggingDialog : Form
    {
        private CheckBox _chkAll;
        private CheckedListBox _lstWorkbooks;
        private Label _lblStatus;
        private Button _btnAction;

        /// <summary>用户点击后是否应该开始/停止记录</summary>
        public bool StartLogging { get; private set; }

        /// <summary>是否监控所有工作簿</summary>
        public bool MonitorAll { get; private set; }

        /// <summary>用户勾选的工作簿名称列表（MonitorAll=false 时有效）</summary>
        public List<string> SelectedWorkbookNames { get; private set; }

        public LoggingDialog(bool isCurrentlyLogging, bool currentMonitorAll, List<string> monitoredNames)
        {
            StartLogging = !isCurrentlyLogging;
            MonitorAll = currentMonitorAll;
            SelectedWorkbookNames = new List<string>();
            InitializeComponent(isCurrentlyLogging, currentMonitorAll, monitoredNames);
        }

        private void InitializeComponent(bool isCurrentlyLogging, bool currentMonitorAll, List<string> monitoredNames)
        {
            var monitored = new HashSet<string>(monitoredNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            this.Text = "记录日志";
            this.ClientSize = new Size(700, 660);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Microsoft YaHei UI", 9f);

            string statusText = isCurrentlyLogging ? "日志记录正在运行中..." : "日志记录已停止";
            _lblStatus = new Label
            {
                Text = statusText,
                Location = new Point(20, 15),
                Size = new Size(660, 30),
                Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(_lblStatus);

            _chkAll = new CheckBox
            {
                Text = "所有工作簿（包括后续新建的）",
                Location = new Point(30, 60),
                Size = new Size(640, 35),
                Checked = currentMonitorAll,
                Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold)
            };
            _chkAll.CheckedChanged += (s, e) =>
            {
                _lstWorkbooks.Enabled = !_chkAll.Checked;
            };
            this.Controls.Add(_chkAll);

            var lblSelect = new Label
            {
                Text = "选择要记录的工作簿（勾选即生效）：",
                Location = new Point(30, 100),
                Size = new Size(640, 34),
                ForeColor = Color.DimGray
            };
            this.Controls.Add(lblSelect);

            _lstWorkbooks = new CheckedListBox
            {
                Location = new Point(30, 155),
                Size = new Size(640, 180),
                Font = new Font("Microsoft YaHei UI", 9f),
                CheckOnClick = true,
                Enabled = !currentMonitorAll
            };

            // 加载当前打开的工作簿，已监控的名称自动勾选
            try
            {
                var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
                foreach (Microsoft.Office.Interop.Excel.Workbook wb in app.Workbooks)
                {
                    try
                    {
                        string wbName = wb.Name;
                        bool isChecked = currentMonitorAll || monitored.Contains(wbName);
                        _lstWorkbooks.Items.Add(wbName, isChecked);
                    }
                    catch { }
                }
            }
            catch { }

            this.Controls.Add(_lstWorkbooks);

            // 持久化提示
            var lblHint = new Label
            {
                Text = "指定工作簿的记录设置重启后自动保持。\n" + "勾选的工作簿修改时记录日志，未勾选的不记录。",
                Location = new Point(30, 440),
                Size = new Size(640, 60),
                Font = new Font("Microsoft YaHei UI", 8f),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblHint);

            // 开始/停止按钮
            string btnText = isCurrentlyLogging ? "停止记录" : "开始记录";
            _btnAction = new Button
            {
                Text = btnText,
                Location = new Point(250, 510),
                Size = new Size(200, 42),
                Font = new Font("Microsoft YaHei UI", 10f),
                BackColor = isCurrentlyLogging ? Color.FromArgb(220, 70, 50) : Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnAction.Click += (s, e) =>
            {
                if (!isCurrentlyLogging && !_chkAll.Checked && _lstWorkbooks.CheckedItems.Count == 0)
                {
                    MessageBox.Show("请至少选择一个工作簿，或勾选\"所有工作簿\"。",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            this.Controls.Add(_btnAction);

            this.AcceptButton = _btnAction;

            // "查看操作视频演示" 超链接
            var lnkTuto = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 625),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkTuto.LinkClicked += (s, e) =>
            {
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://tutorial.example/logging-demo",
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://tutorial.example/logging-demo",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(lnkTuto);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Results are copied only on OK. A cancelled dialog keeps the incoming MonitorAll and an
        /// empty name list. Names are taken from the checked items' text.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (this.DialogResult == DialogResult.OK)
            {
                MonitorAll = _chkAll.Checked;
                SelectedWorkbookNames.Clear();
                if (!MonitorAll)
                {
                    foreach (var item in _lstWorkbooks.CheckedItems)
                    {
                        SelectedWorkbookNames.Add(item.ToString());
                    }
                }
            }
            base.OnFormClosing(e);
        }
    }
}
