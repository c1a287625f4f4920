/*
 * Builds a fixed-size tabbed dialog with seven cell-processing actions on the current Excel
 * selection, and runs the chosen one through DataProcessingService. Tabs, descriptions, execute
 * buttons and result labels are all matched by tab index, so the name and description arrays and
 * the hard-coded count of seven must stay the same length. Each execute button's click handler
 * passes its tab index to ExecuteFunction. That method reads any inputs specific to the tab, calls
 * the matching service method, and reports the returned cell count, or the error, in both the
 * tab's result label and a message box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Holds no processing logic itself; every action works on the Excel.Application passed in at
    /// construction, which is never replaced.
    /// </summary>
    public class DataProcessingDialog : Form
    {
        private readonly Excel.Application _excelApp;
        /// <summary>
        /// Applied only once, during InitializeComponent; later switching goes through SelectTab.
        /// </summary>
        private readonly int _initialTabIndex;

        private TabControl _tabControl;
        /// <summary>
        /// Indexed by tab position 0 to 6; SetupTabPage fills one slot of each array per tab.
        /// </summary>
        private Button[] _btnExecutes;
        private Label[] _lblResults;
        private Label[] _lblDescs;

        /// <summary>
        /// These inputs exist only on tab 1 (case type) and tab 3 (password and mode), and stay
        /// null until SetupTabPage builds those tabs, which InitializeComponent always does.
        /// </summary>
        private ComboBox _cmbCaseType;
        private TextBox _txtPassword;
        private CheckBox _chkEncrypt;

        /// <summary>
        /// The order sets the tab index that ExecuteFunction switches on, so reordering here
        /// changes which service method each tab runs.
        /// </summary>
        private string[] _tabNames = new string[]
        {
            "删除空单元格", "字母大小写转换", "金额大小写转换",
            "加密/解密", "向上求和", "向下求和", "处理假空单元格"
        };

        private string[] _descriptions = new string[]
        {
            "删除选中区域内所有空白单元格，下方单元格会自动上移填补空缺。\r\n请在Excel中选中要处理的区域，然后点击【执行】按钮。",
            "将选中区域内的英文字母转换为大写、小写或首字母大写。\r\n请在Excel中选中要处理的区域，选择转换方式后点击【执行】。",
            "将选中区域内的数字金额转换为中文大写金额（或反向转换）。\r\n请在Excel中选中要处理的区域，然后点击【执行】按钮。",
            "对选中区域内的内容进行加密或解密处理。\r\n请输入密码，勾选【加密】则加密，取消勾选则解密。\r\n请在Excel中选中要处理的区域后点击【执行】。",
            "在选中的列区域中，对每列空单元格上方的数据求和，\r\n结果填入空单元格。请在Excel中选中列区域后点击【执行】。",
            "在选中的列区域中，对每列空单元格下方的数据求和，\r\n结果填入空单元格。请在Excel中选中列区域后点击【执行】。",
            "将选中区域内看起来是空白但实际包含空格、\r\n不可见字符等的【假空】单元格彻底清空。\r\n请在Excel中选中要处理的区域后点击【执行】。"
        };

        /// <summary>
        /// The initial index is stored before InitializeComponent runs because that method reads it
        /// to pick the starting tab.
        /// </summary>
        public DataProcessingDialog(Excel.Application excelApp, int initialTabIndex = 0)
        {
            _excelApp = excelApp;
            _initialTabIndex = initialTabIndex;
            InitializeComponent();
        }

        /// <summary>
        /// All seven tabs are created before SelectedIndex is set, so the index refers to an
        /// existing page; unlike SelectTab, this assignment is not range-checked. Owner-draw mode
        /// hands header painting to TabControl_DrawItem, and ScreenHelper.Adapt runs last, after
        /// every control exists.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "数据处理工具";
            this.ClientSize = new Size(860, 560);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;

            _tabControl = new TabControl
            {
                Location = new Point(10, 10),
                Size = new Size(840, 540),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular),
                DrawMode = TabDrawMode.OwnerDrawFixed,
                ItemSize = new Size(100, 32)
            };
            _tabControl.DrawItem += TabControl_DrawItem;

            _btnExecutes = new Button[7];
            _lblResults = new Label[7];
            _lblDescs = new Label[7];

            for (int i = 0; i < 7; i++)
            {
                TabPage tab = new TabPage(_tabNames[i]);
                SetupTabPage(tab, i);
                _tabControl.TabPages.Add(tab);
            }

            _tabControl.SelectedIndex = _initialTabIndex;
            this.Controls.Add(_tabControl);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Out-of-range indexes are ignored silently instead of raising an error.
        /// </summary>
        public void SelectTab(int index)
        {
            if (_tabControl != null && index >= 0 && index < _tabControl.TabCount)
            {
                _tabControl.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Lays out one tab from top to bottom: the description, then any extra input rows, each
        /// pushing yPos down 45 pixels, then the execute button and result label. For example, tab
        /// 3 adds two rows, which moves the button from y 130 to 220.
        /// </summary>
        private void SetupTabPage(TabPage tab, int index)
        {
            _lblDescs[index] = new Label
            {
                Text = _descriptions[index],
                Location = new Point(25, 25),
                Size = new Size(780, 80),
                Font = new Font("Microsoft YaHei UI", 10F),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            tab.Controls.Add(_lblDescs[index]);

            int yPos = 120;

            // Only the case-conversion tab gets the conversion-type drop-down; its item order
            // matches the index checks in ExecuteFunction.
            if (index == 1)
            {
                Label lblType = new Label
                {
                    Text = "转换方式：",
                    Location = new Point(25, yPos),
                    Size = new Size(90, 30),
                    Font = new Font("Microsoft YaHei UI", 10F),
                    TextAlign = ContentAlignment.MiddleRight
                };
                tab.Controls.Add(lblType);

                _cmbCaseType = new ComboBox
                {
                    Location = new Point(125, yPos),
                    Size = new Size(200, 32),
                    Font = new Font("Microsoft YaHei UI", 10F),
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                _cmbCaseType.Items.AddRange(new object[] { "全部大写", "全部小写", "首字母大写" });
                _cmbCaseType.SelectedIndex = 0;
                tab.Controls.Add(_cmbCaseType);
                yPos += 45;
            }

            // Only the encryption tab gets the password box and mode check box; the box starts
            // checked, so encryption is the default.
            if (index == 3)
            {
                Label lblPwd = new Label
                {
                    Text = "密码：",
                    Location = new Point(25, yPos),
                    Size = new Size(90, 30),
                    Font = new Font("Microsoft YaHei UI", 10F),
                    TextAlign = ContentAlignment.MiddleRight
                };
                tab.Controls.Add(lblPwd);

                _txtPassword = new TextBox
                {
                    Location = new Point(125, yPos),
                    Size = new Size(250, 32),
                    Font = new Font("Microsoft YaHei UI", 10F),
                    PasswordChar = '*'
                };
                tab.Controls.Add(_txtPassword);
                yPos += 45;

                _chkEncrypt = new CheckBox
                {
                    Text = "加密模式（取消勾选则为解密）",
                    Location = new Point(25, yPos),
                    Size = new Size(350, 30),
                    Font = new Font("Microsoft YaHei UI", 10F),
                    Checked = true
                };
                tab.Controls.Add(_chkEncrypt);
                yPos += 45;
            }

            _btnExecutes[index] = new Button
            {
                Text = "执  行",
                Location = new Point(25, yPos + 10),
                Size = new Size(140, 45),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnExecutes[index].FlatAppearance.BorderSize = 0;
            // The lambda captures this call's own index parameter, so each button runs its own
            // tab's action.
            _btnExecutes[index].Click += (s, e) => ExecuteFunction(index);
            tab.Controls.Add(_btnExecutes[index]);

            _lblResults[index] = new Label
            {
                Text = "",
                Location = new Point(185, yPos + 15),
                Size = new Size(620, 35),
                Font = new Font("Microsoft YaHei UI", 10F),
                ForeColor = Color.FromArgb(0, 140, 80)
            };
            tab.Controls.Add(_lblResults[index]);
        }

        /// <summary>
        /// Paints each tab header because owner-draw mode is on. The selected tab gets a blue fill,
        /// white text and a 2-pixel darker border; the others get a grey fill, black text and a
        /// 1-pixel light border.
        /// </summary>
        private void TabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            TabControl tc = sender as TabControl;
            if (tc == null) return;

            TabPage tp = tc.TabPages[e.Index];
            Rectangle tabRect = tc.GetTabRect(e.Index);

            bool isSelected = (e.Index == tc.SelectedIndex);
            Color bgColor = isSelected ? Color.FromArgb(0, 120, 215) : Color.FromArgb(238, 238, 238);
            Color textColor = isSelected ? Color.White : Color.Black;

            using (SolidBrush brush = new SolidBrush(bgColor))
            {
                e.Graphics.FillRectangle(brush, tabRect);
            }

            if (isSelected)
            {
                using (Pen pen = new Pen(Color.FromArgb(0, 90, 180), 2))
                {
                    // Width and height are reduced by one so the outline stays inside the tab
                    // rectangle.
                    e.Graphics.DrawRectangle(pen, tabRect.X, tabRect.Y, tabRect.Width - 1, tabRect.Height - 1);
                }
            }
            else
            {
                using (Pen pen = new Pen(Color.FromArgb(200, 200, 200), 1))
                {
                    e.Graphics.DrawRectangle(pen, tabRect.X, tabRect.Y, tabRect.Width - 1, tabRect.Height - 1);
                }
            }

            StringFormat sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            using (SolidBrush brush = new SolidBrush(textColor))
            {
                e.Graphics.DrawString(tp.Text, tc.Font, brush, tabRect, sf);
            }
        }

        /// <summary>
        /// Any exception from a service call is caught here, so a failing action leaves the dialog
        /// open and shows the message instead of propagating.
        /// </summary>
        private void ExecuteFunction(int index)
        {
            try
            {
                int count = 0;
                switch (index)
                {
                    case 0:
                        count = DataProcessingService.DeleteEmptyCells(_excelApp);
                        break;
                    case 1:
                        // Maps the drop-down index to a conversion type: 1 gives lower case, 2
                        // gives first-letter capitals, and anything else stays upper case.
                        DataProcessingService.CaseConvertType ct = DataProcessingService.CaseConvertType.ToUpper;
                        if (_cmbCaseType.SelectedIndex == 1) ct = DataProcessingService.CaseConvertType.ToLower;
                        else if (_cmbCaseType.SelectedIndex == 2) ct = DataProcessingService.CaseConvertType.CapitalizeFirst;
                        count = DataProcessingService.ConvertCase(_excelApp, ct);
                        break;
                    case 2:
                        count = DataProcessingService.ConvertAmount(_excelApp);
                        break;
                    case 3:
                        count = DataProcessingService.EncryptDecrypt(_excelApp, _txtPassword.Text, _chkEncrypt.Checked);
                        break;
                    case 4:
                        count = DataProcessingService.SumAbove(_excelApp);
                        break;
                    case 5:
                        count = DataProcessingService.SumBelow(_excelApp);
                        break;
                    case 6:
                        count = DataProcessingService.FixFakeEmptyCells(_excelApp);
                        break;
                }
                // The count is whatever the service method returned. The colour is reset to green
                // because an earlier failure on this tab may have turned it red.
                _lblResults[index].Text = "执行成功！共处理了 " + count + " 个单元格。";
                _lblResults[index].ForeColor = Color.FromArgb(0, 140, 80);
                MessageBox.Show("执行成功！共处理了 " + count + " 个单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _lblResults[index].Text = "执行失败：" + ex.Message;
                _lblResults[index].ForeColor = Color.Red;
                // The label shows the outer exception's message, while the message box shows the
                // type name and message of ExceptionHelper.Unwrap's result.
                MessageBox.Show(ExceptionHelper.Unwrap(ex).GetType().Name + ": " + ExceptionHelper.Unwrap(ex).Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
