/*
 * Shows a form for creating or editing one partner record. The constructor picks the mode from the
 * id and builds a fixed grid of labelled inputs. It then fills them either from the stored partner
 * or with a freshly numbered code, and passes the finished form to ScreenHelper. The _partner
 * object is the shared state: LoadData fetches or creates it, and BtnSave_Click copies every input
 * back into it. BtnSave_Click then calls UpdatePartner or AddPartner on
 * ContractDatabaseService.Instance. Callers read Saved or DialogResult to learn whether a write
 * went through.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelMergePlugin;
using JXCSystem.ERPSystem.合同管理系统.Models;
using JXCSystem.ERPSystem.合同管理系统.Services;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.合同管理系统.Forms
{
    /// <summary>
    /// 合作方编辑对话框
    /// </summary>
    public class PartnerEditDialog : Form
    {
        /// <summary>
        /// A positive id selects edit mode; zero or a negative id means a new partner. The id is
        /// kept so LoadData can fetch the record after the controls exist.
        /// </summary>
        private readonly int _partnerId;
        /// <summary>
        /// LoadData sets this and BtnSave_Click writes every input into it, so the same instance is
        /// what reaches the database service.
        /// </summary>
        private ContractPartner _partner;
        /// <summary>
        /// Worked out once from the id in the constructor, then read by the title text, LoadData
        /// and the save branch.
        /// </summary>
        private bool _isEdit;

        private TextBox txtCode;
        private TextBox txtName;
        private TextBox txtShortName;
        private ComboBox cboType;
        private TextBox txtContact;
        private TextBox txtPhone;
        private TextBox txtEmail;
        private TextBox txtAddress;
        private TextBox txtTaxNumber;
        private TextBox txtBankName;
        private TextBox txtBankAccount;
        private TextBox txtLegalPerson;
        private NumericUpDown numRating;
        private TextBox txtRemarks;
        private ModernButton btnSave;
        private ModernButton btnCancel;

        /// <summary>
        /// Set to true only after the database call returns without throwing. It stays false on
        /// cancel, on a failed required-field check and on a save exception.
        /// </summary>
        public bool Saved { get; private set; } = false;

        public PartnerEditDialog(int partnerId)
        {
            _partnerId = partnerId;
            _isEdit = partnerId > 0;
            // Order matters here: LoadData writes into the text boxes, combo box and spinner, so
            // the controls must exist first. ScreenHelper.Adapt receives the form only after it is
            // fully filled.
            InitializeForm();
            InitializeControls();
            LoadData();
            ScreenHelper.Adapt(this);
        }

        private void InitializeForm()
        {
            Text = _isEdit ? "编辑合作方" : "新建合作方";
            Size = new Size(800, 640);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("微软雅黑", 9F);
        }

        private void InitializeControls()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20)
            };
            Controls.Add(panel);

            // 标题
            var lblTitle = new Label
            {
                Text = _isEdit ? "编辑合作方" : "新建合作方",
                Font = new Font("微软雅黑", 14F, FontStyle.Bold),
                ForeColor = ThemeColors.Primary,
                Location = new Point(0, 0),
                AutoSize = true
            };
            panel.Controls.Add(lblTitle);

            // Rows sit 35 pixels apart starting at y 50, and CreateField places column 1 at x 1 ×
            // (90 + 250 + 20) = 360.
            int topY = 50;
            int rowHeight = 35;
            int labelWidth = 90;
            int inputWidth = 250;
            int colGap = 20;

            // Row 1: 编码 | 名称
            CreateField(panel, "合作方编码：", labelWidth, out txtCode, inputWidth, topY, 0, colGap);
            CreateField(panel, "合作方名称：", labelWidth, out txtName, inputWidth, topY, 1, colGap);

            // Row 2: 简称 | 类型
            CreateField(panel, "简称：", labelWidth, out txtShortName, inputWidth, topY + rowHeight, 0, colGap);
            CreateComboBoxField(panel, "类型：", labelWidth, out cboType, inputWidth, topY + rowHeight, 1, colGap);

            // DropDownList style makes these three texts the only values the box can hold.
            // SelectComboBoxItem later matches a stored PartnerType against them by exact text.
            cboType.Items.AddRange(new object[] { "客户", "供应商", "其他" });
            cboType.SelectedIndex = 0;

            // Row 3: 联系人 | 电话
            CreateField(panel, "联系人：", labelWidth, out txtContact, inputWidth, topY + rowHeight * 2, 0, colGap);
            CreateField(panel, "电话：", labelWidth, out txtPhone, inputWidth, topY + rowHeight * 2, 1, colGap);

            // Row 4: 邮箱 | 法人
            CreateField(panel, "邮箱：", labelWidth, out txtEmail, inputWidth, topY + rowHeight * 3, 0, colGap);
            CreateField(panel, "法人：", labelWidth, out txtLegalPerson, inputWidth, topY + rowHeight * 3, 1, colGap);

            // Row 5: 地址（全宽）
            CreateField(panel, "地址：", labelWidth, out txtAddress, inputWidth, topY + rowHeight * 4, 0, colGap, true);

            // Row 6: 税号 | 开户行
            CreateField(panel, "税号：", labelWidth, out txtTaxNumber, inputWidth, topY + rowHeight * 5, 0, colGap);
            CreateField(panel, "开户行：", labelWidth, out txtBankName, inputWidth, topY + rowHeight * 5, 1, colGap);

            // Row 7: 银行账号
            CreateField(panel, "银行账号：", labelWidth, out txtBankAccount, inputWidth, topY + rowHeight * 6, 0, colGap);

            // Row 7: 评级
            Label lblRating = new Label
            {
                Text = "评级：",
                Font = new Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(labelWidth + inputWidth + colGap + labelWidth, topY + rowHeight * 6 + 5),
                AutoSize = true
            };
            panel.Controls.Add(lblRating);

            // The rating pair is placed by hand in the second column of row 7. Its label sits at x
            // 90 + 250 + 20 + 90 = 450 and the spinner one label width further at 540, both at y
            // 50 + 35 × 6 = 260. Minimum 1 and Maximum 5 bound every value LoadData may assign.
            numRating = new NumericUpDown
            {
                Location = new Point(labelWidth + inputWidth + colGap + labelWidth + labelWidth, topY + rowHeight * 6),
                Size = new Size(60, 28),
                Font = new Font("微软雅黑", 9F),
                Minimum = 1,
                Maximum = 5,
                Value = 3
            };
            panel.Controls.Add(numRating);

            // Row 8: 备注（全宽）
            Label lblRemarks = new Label
            {
                Text = "备注：",
                Font = new Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(0, topY + rowHeight * 7 + 5),
                AutoSize = true
            };
            panel.Controls.Add(lblRemarks);

            // The remarks box starts at x 90, y 50 + 35 × 7 = 295, and is 250 × 2 + 20 = 520 wide
            // and 60 tall. The buttons sit 80 pixels below this row at y 375, which clears that
            // height.
            txtRemarks = new TextBox
            {
                Location = new Point(labelWidth, topY + rowHeight * 7),
                Size = new Size(inputWidth * 2 + colGap, 60),
                Font = new Font("微软雅黑", 9F),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle
            };
            panel.Controls.Add(txtRemarks);

            // 按钮
            btnSave = new ModernButton
            {
                Text = "保存",
                Style = ModernButton.ButtonStyle.Success,
                Size = new Size(100, 36),
                Font = new Font("微软雅黑", 10F),
                Location = new Point(labelWidth + inputWidth * 2 + colGap - 220, topY + rowHeight * 7 + 80)
            };
            // The buttons line up against x 90 + 500 + 20 = 610. Save starts at 610 − 220 = 390
            // and Cancel at 610 − 110 = 500; each is 100 wide, leaving a 10-pixel gap between
            // them.
            btnSave.Click += BtnSave_Click;
            panel.Controls.Add(btnSave);

            btnCancel = new ModernButton
            {
                Text = "取消",
                Style = ModernButton.ButtonStyle.Outline,
                Size = new Size(100, 36),
                Font = new Font("微软雅黑", 10F),
                Location = new Point(labelWidth + inputWidth * 2 + colGap - 110, topY + rowHeight * 7 + 80)
            };
            // DialogResult is set before Close so the caller sees Cancel; Saved stays false.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            panel.Controls.Add(btnCancel);
        }

        /// <summary>
        /// Builds one label and text box and hands the box back through the out parameter, so the
        /// caller can keep it in a field. The label is moved 5 pixels down to line up with the
        /// 28-pixel box, and doubleWidth stretches the box across both columns (520 pixels).
        /// </summary>
        private void CreateField(Panel parent, string labelText, int labelWidth,
            out TextBox txt, int inputWidth, int y, int col, int colGap = 20, bool doubleWidth = false)
        {
            int x = col * (labelWidth + inputWidth + colGap);

            var lbl = new Label
            {
                Text = labelText,
                Font = new Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(x, y + 5),
                AutoSize = true
            };
            parent.Controls.Add(lbl);

            txt = new TextBox
            {
                Location = new Point(x + labelWidth, y),
                Size = new Size(doubleWidth ? inputWidth * 2 + colGap : inputWidth, 28),
                Font = new Font("微软雅黑", 9F),
                BorderStyle = BorderStyle.FixedSingle
            };
            parent.Controls.Add(txt);
        }

        /// <summary>
        /// Uses the same geometry as CreateField, but the input is a drop-down list that accepts no
        /// typed text. The caller fills its items.
        /// </summary>
        private void CreateComboBoxField(Panel parent, string labelText, int labelWidth,
            out ComboBox cbo, int inputWidth, int y, int col, int colGap = 20)
        {
            int x = col * (labelWidth + inputWidth + colGap);

            var lbl = new Label
            {
                Text = labelText,
                Font = new Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(x, y + 5),
                AutoSize = true
            };
            parent.Controls.Add(lbl);

            cbo = new ComboBox
            {
                Location = new Point(x + labelWidth, y),
                Size = new Size(inputWidth, 28),
                Font = new Font("微软雅黑", 9F),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            parent.Controls.Add(cbo);
        }

        private void LoadData()
        {
            if (_isEdit)
            {
                // If the lookup returns null, every input keeps its default: empty text, the first
                // type and rating 3.
                _partner = ContractDatabaseService.Instance.GetPartnerById(_partnerId);
                if (_partner != null)
                {
                    txtCode.Text = _partner.PartnerCode;
                    txtName.Text = _partner.PartnerName;
                    txtShortName.Text = _partner.ShortName ?? "";
                    SelectComboBoxItem(cboType, _partner.PartnerType);
                    txtContact.Text = _partner.ContactPerson ?? "";
                    txtPhone.Text = _partner.Phone ?? "";
                    txtEmail.Text = _partner.Email ?? "";
                    txtAddress.Text = _partner.Address ?? "";
                    txtTaxNumber.Text = _partner.TaxNumber ?? "";
                    txtBankName.Text = _partner.BankName ?? "";
                    txtBankAccount.Text = _partner.BankAccount ?? "";
                    txtLegalPerson.Text = _partner.LegalPerson ?? "";
                    // Assigning a value outside the spinner's 1–5 range throws
                    // ArgumentOutOfRangeException, so a stored Rating must lie in that range.
                    numRating.Value = _partner.Rating;
                    txtRemarks.Text = _partner.Remarks ?? "";
                }
            }
            else
            {
                // A new partner starts from a fresh object. The suggested code is one above the
                // highest numeric suffix among returned codes that begin with "P-". Example:
                // P-0007, P-0012, X-3 and P-abc give maxNum 12, so the box shows P-0013; with no
                // matches it shows P-0001. D4 only pads to four digits, so 10000 prints in full.
                _partner = new ContractPartner { Rating = 3 };
                var existing = ContractDatabaseService.Instance.GetPartners(null, null);
                int maxNum = 0;
                foreach (var p in existing)
                {
                    if (p.PartnerCode.StartsWith("P-") &&
                        int.TryParse(p.PartnerCode.Substring(2), out int num))
                    {
                        if (num > maxNum) maxNum = num;
                    }
                }
                txtCode.Text = $"P-{(maxNum + 1):D4}";
            }
        }

        /// <summary>
        /// Selects the first item whose text equals value exactly. A null, empty or unmatched value
        /// leaves the current selection, which is index 0 after InitializeControls.
        /// </summary>
        private void SelectComboBoxItem(ComboBox cbo, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                if (cbo.Items[i]?.ToString() == value)
                {
                    cbo.SelectedIndex = i;
                    break;
                }
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Only the code and the name are required. The check rejects whitespace-only text, and
            // the trimmed values are what get stored.
            if (string.IsNullOrWhiteSpace(txtCode.Text))
            {
                MessageBox.Show("请输入合作方编码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCode.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("请输入合作方名称", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtName.Focus();
                return;
            }

            try
            {
                _partner.PartnerCode = txtCode.Text.Trim();
                _partner.PartnerName = txtName.Text.Trim();
                _partner.ShortName = txtShortName.Text.Trim();
                // Falls back to the first type text if nothing is selected.
                _partner.PartnerType = cboType.SelectedItem?.ToString() ?? "客户";
                _partner.ContactPerson = txtContact.Text.Trim();
                _partner.Phone = txtPhone.Text.Trim();
                _partner.Email = txtEmail.Text.Trim();
                _partner.Address = txtAddress.Text.Trim();
                _partner.TaxNumber = txtTaxNumber.Text.Trim();
                _partner.BankName = txtBankName.Text.Trim();
                _partner.BankAccount = txtBankAccount.Text.Trim();
                _partner.LegalPerson = txtLegalPerson.Text.Trim();
                _partner.Rating = (int)numRating.Value;
                _partner.Remarks = txtRemarks.Text.Trim();

                // Edit mode sends the instance to UpdatePartner, otherwise to AddPartner. Any
                // exception lands in the catch below, which keeps the dialog open with Saved still
                // false.
                if (_isEdit)
                    ContractDatabaseService.Instance.UpdatePartner(_partner);
                else
                    ContractDatabaseService.Instance.AddPartner(_partner);

                Saved = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
