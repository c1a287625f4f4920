/*
 * A dialog that collects two Excel range addresses, a target range and a data source range, for
 * the quick-input setting. Each address can be typed or copied from Excel's current selection. The
 * constructor builds the controls and then fills them from the given config, or from a new one
 * when null is passed. Empty boxes show grey hint text, which GetConfig turns back into empty
 * strings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 快速输入配置对话框 - 启用快速输入模式
    /// </summary>
    public class QuickInputConfigDialog : Form
    {
        private QuickInputConfig _config;
        private readonly Excel.Application _excelApp;
        
        private TextBox _txtTargetRange;
        private Button _btnPickTargetRange;
        
        private TextBox _txtDataSourceRange;
        private Button _btnPickDataSourceRange;
        
        private Button _btnEnable;
        private Button _btnDisable;
        
        /// <summary>
        /// True only after the enable button closes the dialog; closing it any other way leaves it
        /// false.
        /// </summary>
        public bool UserChoseEnable { get; private set; }

        public QuickInputConfigDialog(Excel.Application excelApp, QuickInputConfig config)
        {
            _excelApp = excelApp;
            _config = config ?? new QuickInputConfig();
            InitializeComponent();
            // Must follow InitializeComponent because it writes into the text boxes created there;
            // empty config values keep the grey hint.
            LoadConfig();
        }

        private void InitializeComponent()
        {
            this.Text = "快速输入设置";
            this.ClientSize = new System.Drawing.Size(420, 200);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.White;
            this.ShowInTaskbar = false;
            this.TopMost = true;

            int y = 15;
            int labelWidth = 100;
            int textBoxWidth = 220;
            int buttonWidth = 60;
            int rowHeight = 25;
            int spacing = 8;

            // 目标区域行
            Label lblTarget = new Label
            {
                Text = "生效范围：",
                Location = new System.Drawing.Point(15, y),
                Size = new System.Drawing.Size(labelWidth, 20),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F)
            };
            this.Controls.Add(lblTarget);

            _txtTargetRange = new TextBox
            {
                Location = new System.Drawing.Point(120, y),
                Size = new System.Drawing.Size(textBoxWidth, rowHeight),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F)
            };
            _txtTargetRange.Text = "如：A1:C100";
            _txtTargetRange.ForeColor = Color.Gray;
            _txtTargetRange.GotFocus += (s, e) => {
                if (_txtTargetRange.Text == "如：A1:C100")
                {
                    _txtTargetRange.Text = "";
                    _txtTargetRange.ForeColor = Color.Black;
                }
            };
            _txtTargetRange.LostFocus += (s, e) => {
                if (string.IsNullOrEmpty(_txtTargetRange.Text))
                {
                    _txtTargetRange.Text = "如：A1:C100";
                    _txtTargetRange.ForeColor = Color.Gray;
                }
            };
            this.Controls.Add(_txtTargetRange);

            _btnPickTargetRange = new Button
            {
                Text = "获取选区",
                Location = new System.Drawing.Point(345, y),
                Size = new System.Drawing.Size(buttonWidth, rowHeight),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 8F)
            };
            _btnPickTargetRange.FlatAppearance.BorderSize = 0;

            _btnPickTargetRange.Click += (s, e) => {
                PickRange(_txtTargetRange);
            };
            this.Controls.Add(_btnPickTargetRange);

            y += rowHeight + spacing;

            // 数据源行
            Label lblDataSource = new Label
            {
                Text = "数据范围：",
                Location = new System.Drawing.Point(15, y),
                Size = new System.Drawing.Size(labelWidth, 20),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F)
            };
            this.Controls.Add(lblDataSource);

            _txtDataSourceRange = new TextBox
            {
                Location = new System.Drawing.Point(120, y),
                Size = new System.Drawing.Size(textBoxWidth, rowHeight),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F)
            };
            _txtDataSourceRange.Text = "如：Sheet2!A1:A100";
            _txtDataSourceRange.ForeColor = Color.Gray;
            _txtDataSourceRange.GotFocus += (s, e) => {
                if (_txtDataSourceRange.Text == "如：Sheet2!A1:A100")
                {
                    _txtDataSourceRange.Text = "";
                    _txtDataSourceRange.ForeColor = Color.Black;
                }
            };
            _txtDataSourceRange.LostFocus += (s, e) => {
                if (string.IsNullOrEmpty(_txtDataSourceRange.Text))
                {
                    _txtDataSourceRange.Text = "如：Sheet2!A1:A100";
                    _txtDataSourceRange.ForeColor = Color.Gray;
                }
            };
            this.Controls.Add(_txtDataSourceRange);

            _btnPickDataSourceRange = new Button
            {
                Text = "获取选区",
                Location = new System.Drawing.Point(345, y),
                Size = new System.Drawing.Size(buttonWidth, rowHeight),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 8F)
            };
            _btnPickDataSourceRange.FlatAppearance.BorderSize = 0;

            _btnPickDataSourceRange.Click += (s, e) => {
                PickRange(_txtDataSourceRange);
            };
            this.Controls.Add(_btnPickDataSourceRange);

            y += rowHeight + spacing + 20;

            // 按钮行（两个主按钮并排居中）
            int buttonActionWidth = 110;
            int buttonActionHeight = 30;
            int buttonSpacing = 20;
            int totalButtonWidth = buttonActionWidth * 2 + buttonSpacing;
            int buttonStartX = (this.ClientSize.Width - totalButtonWidth) / 2;

            _btnEnable = new Button
            {
                Text = "开启快速输入",
                Location = new System.Drawing.Point(buttonStartX, y),
                Size = new System.Drawing.Size(buttonActionWidth, buttonActionHeight),
                BackColor = Color.FromArgb(0, 120, 200),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Bold)
            };
            _btnEnable.FlatAppearance.BorderSize = 0;
            _btnEnable.Click += (s, e) => {
                UserChoseEnable = true;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(_btnEnable);

            _btnDisable = new Button
            {
                Text = "取消快速输入",
                Location = new System.Drawing.Point(buttonStartX + buttonActionWidth + buttonSpacing, y),
                Size = new System.Drawing.Size(buttonActionWidth, buttonActionHeight),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F)
            };
            _btnDisable.FlatAppearance.BorderSize = 0;
            _btnDisable.Click += (s, e) => {
                UserChoseEnable = false;
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            this.Controls.Add(_btnDisable);

            // 视频指引超链接（底部左侧）
            LinkLabel linkVideo = new LinkLabel();
            linkVideo.Text = "查看操作视频演示";
            linkVideo.AutoSize = true;
            linkVideo.Location = new System.Drawing.Point(14, 141);
            linkVideo.Font = new System.Drawing.Font("微软雅黑", 9F);
            linkVideo.LinkColor = System.Drawing.Color.FromArgb(0, 120, 215);  // 蓝色超链接
            linkVideo.ActiveLinkColor = System.Drawing.Color.FromArgb(0, 90, 170);
            linkVideo.VisitedLinkColor = System.Drawing.Color.FromArgb(100, 100, 100);  // 访问过的颜色
            linkVideo.Cursor = Cursors.Hand;
            linkVideo.LinkClicked += (s, e) => {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://videos.example/quick-input-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/quick-input-demo", 
                                  "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkVideo);

            ScreenHelper.Adapt(this);
        }

        private void PickRange(TextBox targetTextBox)
        {
            try
            {
                // The `as` cast gives null when the selection is not a cell range, such as a chart
                // or shape, which leads to the prompt below.
                Excel.Range selection = _excelApp.Selection as Excel.Range;
                if (selection != null)
                {
                    // Arguments false, false give relative A1 text without a sheet name, e.g.
                    // "B2:D10" rather than "$B$2:$D$10".
                    string address = selection.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                    targetTextBox.Text = address;
                    targetTextBox.ForeColor = Color.Black;
                }
                else
                {
                    MessageBox.Show("请先在Excel中选择单元格区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"获取选区失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void LoadConfig()
        {
            if (!string.IsNullOrEmpty(_config.TargetRange))
            {
                _txtTargetRange.Text = _config.TargetRange;
                _txtTargetRange.ForeColor = Color.Black;
            }
            if (!string.IsNullOrEmpty(_config.DataSourceRange))
            {
                _txtDataSourceRange.Text = _config.DataSourceRange;
                _txtDataSourceRange.ForeColor = Color.Black;
            }
        }

        public QuickInputConfig GetConfig()
        {
            // These literals must match the hint strings set in InitializeComponent, or the hint
            // text would be returned as a range.
            string targetRange = _txtTargetRange.Text == "如：A1:C100" ? "" : _txtTargetRange.Text;
            string dataSourceRange = _txtDataSourceRange.Text == "如：Sheet2!A1:A100" ? "" : _txtDataSourceRange.Text;
            return new QuickInputConfig
            {
                TargetRange = targetRange.Trim(),
                DataSourceRange = dataSourceRange.Trim()
            };
        }
    }
}
