/*
 * Builds a fixed-size dialog for creating or editing one contract, lays out its input controls on
 * an absolute grid, fills them and saves the result through ContractDatabaseService. The
 * constructor decides between new and edit from the id, builds the controls, then LoadData fills
 * the category and partner lists, sets defaults and, when editing, overwrites them from the stored
 * contract. BtnSave_Click checks the two required fields, copies every control back onto the same
 * _contract object, then adds or updates it and writes a log entry. Saved and DialogResult.OK are
 * set only after both database calls return without throwing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.合同管理系统.Models;
using JXCSystem.ERPSystem.合同管理系统.Services;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Models;

namespace JXCSystem.ERPSystem.合同管理系统.Forms
{
    public class ContractEditDialog : Form
    {
        /// <summary>
        /// Any id above zero means edit mode; zero or a negative id opens a blank new contract.
        /// </summary>
        private readonly int _contractId;
        private readonly User _currentUser;
        /// <summary>
        /// Holds the loaded contract in edit mode or a fresh Contract in new mode; saving writes
        /// onto this same object, so properties the form never shows, such as its Id, keep their
        /// loaded values.
        /// </summary>
        private Contract _contract;
        private bool _isEdit;
        /// <summary>
        /// Becomes true only after a save fully succeeds; cancelling, closing the window or a
        /// failed save leaves it false.
        /// </summary>
        public bool Saved { get; private set; }

        private TextBox txtContractNo, txtContractName;
        private ComboBox cboCategory, cboContractType, cboPartner, cboSignSide;
        private TextBox txtAmount;
        private ComboBox cboCurrency;
        private DateTimePicker dtpSignDate, dtpStartDate, dtpEndDate;
        private TextBox txtDepartment, txtSigner, txtHandler;
        private ComboBox cboStatus;
        private TextBox txtPaymentMethod, txtDeliveryDate;
        private TextBox txtTags, txtDescription, txtRemarks;
        private ModernButton btnSave, btnCancel;

        public ContractEditDialog(int contractId, User currentUser)
        {
            _contractId = contractId;
            _currentUser = currentUser;
            _isEdit = contractId > 0;

            // The order matters: LoadData writes into controls that InitializeControls creates,
            // and Adapt runs last, once every control exists and holds its data.
            InitializeForm();
            InitializeControls();
            LoadData();
            ExcelMergePlugin.ScreenHelper.Adapt(this);
        }

        private void InitializeForm()
        {
            this.Text = _isEdit ? "编辑合同" : "新建合同";
            this.Size = new Size(900, 720);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            this.Font = new Font("微软雅黑", 9f);
        }

        private void InitializeControls()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };
            this.Controls.Add(panel);

            Label lblTitle = new Label
            {
                Text = _isEdit ? "编辑合同" : "新建合同",
                Font = new Font("微软雅黑", 14f, FontStyle.Bold),
                ForeColor = ThemeColors.Primary,
                Location = new Point(0, 0),
                AutoSize = true
            };
            panel.Controls.Add(lblTitle);

            // Rows are placed by hand: row k sits at y + her * k, so with y = 60 and her = 35 the
            // ninth row (k = 8) lands at 340 and the description row (k = 9) at 375.
            int y = 60;
            int her = 35;
            int leftLabelW = 90, leftTxtW = 280;
            int colGap = 20;

            // 第一行：合同编号 + 合同名称
            CreateField(panel, "合同编号：", leftLabelW, out txtContractNo, leftTxtW, y, 0, colGap);
            // Column 1 starts at x = 1 * (90 + 280 + 20) = 390, which puts its input box at 480
            // after the label width.
            CreateField(panel, "合同名称：", leftLabelW, out txtContractName, leftTxtW, y, 1, colGap);

            // 第二行：合同分类 + 合同类型
            CreateComboBoxField(panel, "合同分类：", leftLabelW, out cboCategory, leftTxtW, y + her, 0, colGap);
            CreateComboBoxField(panel, "合同类型：", leftLabelW, out cboContractType, leftTxtW, y + her, 1, colGap);
            // These fixed items must be added before LoadData, which selects index 0 in each of
            // these lists without checking the count.
            cboContractType.Items.AddRange(new string[] { "采购合同", "销售合同", "服务合同", "租赁合同", "劳动合同", "工程合同", "合作协议", "其他" });

            // 第三行：合作方 + 签订方
            CreateComboBoxField(panel, "合作方：", leftLabelW, out cboPartner, leftTxtW, y + her * 2, 0, colGap);
            CreateComboBoxField(panel, "签订方：", leftLabelW, out cboSignSide, leftTxtW, y + her * 2, 1, colGap);
            cboSignSide.Items.AddRange(new string[] { "我方", "对方", "双方" });

            // 第四行：合同金额 + 币种
            CreateField(panel, "合同金额：", leftLabelW, out txtAmount, leftTxtW, y + her * 3, 0, colGap);
            CreateComboBoxField(panel, "币种：", leftLabelW, out cboCurrency, leftTxtW, y + her * 3, 1, colGap);
            cboCurrency.Items.AddRange(new string[] { "CNY", "USD", "EUR", "HKD", "JPY" });

            // 第五行：签订日期 + 生效日期
            CreateDatePickerField(panel, "签订日期：", leftLabelW, out dtpSignDate, leftTxtW, y + her * 4, 0, colGap);
            CreateDatePickerField(panel, "生效日期：", leftLabelW, out dtpStartDate, leftTxtW, y + her * 4, 1, colGap);

            // 第六行：到期日期 + 所属部门
            CreateDatePickerField(panel, "到期日期：", leftLabelW, out dtpEndDate, leftTxtW, y + her * 5, 0, colGap);
            CreateField(panel, "所属部门：", leftLabelW, out txtDepartment, leftTxtW, y + her * 5, 1, colGap);

            // 第七行：签订人 + 经办人
            CreateField(panel, "签订人：", leftLabelW, out txtSigner, leftTxtW, y + her * 6, 0, colGap);
            CreateField(panel, "经办人：", leftLabelW, out txtHandler, leftTxtW, y + her * 6, 1, colGap);

            // 第八行：合同状态 + 付款方式
            CreateComboBoxField(panel, "合同状态：", leftLabelW, out cboStatus, leftTxtW, y + her * 7, 0, colGap);
            CreateField(panel, "付款方式：", leftLabelW, out txtPaymentMethod, leftTxtW, y + her * 7, 1, colGap);
            cboStatus.Items.AddRange(new string[] { "草稿", "待审批", "已审批", "执行中", "已完成", "已终止", "已归档" });

            // 第九行：交付日期 + 标签
            CreateField(panel, "交付日期：", leftLabelW, out txtDeliveryDate, leftTxtW, y + her * 8, 0, colGap);
            CreateField(panel, "标签：", leftLabelW, out txtTags, leftTxtW, y + her * 8, 1, colGap);

            // 第十行：合同描述（跨两列）
            Label lblDesc = new Label
            {
                Text = "合同描述：",
                Font = new Font("微软雅黑", 9f),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(0, y + her * 9 + 5),
                AutoSize = true
            };
            panel.Controls.Add(lblDesc);

            // Spans 280 * 2 + 20 = 580 pixels starting at x = 90, so it ends at 670; its 60-pixel
            // height covers 375 to 435.
            txtDescription = new TextBox
            {
                Location = new Point(leftLabelW, y + her * 9),
                Size = new Size(leftTxtW * 2 + colGap, 60),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("微软雅黑", 9f)
            };
            panel.Controls.Add(txtDescription);

            // 第十一行：备注（跨两列）
            Label lblRemarks = new Label
            {
                Text = "备注：",
                Font = new Font("微软雅黑", 9f),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(0, y + her * 9 + 75),
                AutoSize = true
            };
            panel.Controls.Add(lblRemarks);

            // Sits 70 pixels below the description, at 445, leaving a 10-pixel gap under the
            // description's bottom edge at 435.
            txtRemarks = new TextBox
            {
                Location = new Point(leftLabelW, y + her * 9 + 70),
                Size = new Size(leftTxtW * 2 + colGap, 50),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("微软雅黑", 9f)
            };
            panel.Controls.Add(txtRemarks);

            // 按钮
            btnSave = new ModernButton
            {
                Text = "保存",
                Style = ModernButton.ButtonStyle.Success,
                Size = new Size(100, 36),
                Font = new Font("微软雅黑", 10f),
                Location = new Point(leftLabelW + leftTxtW * 2 + colGap - 220, y + her * 9 + 135)
            };
            btnSave.Click += BtnSave_Click;
            panel.Controls.Add(btnSave);

            btnCancel = new ModernButton
            {
                Text = "取消",
                Style = ModernButton.ButtonStyle.Outline,
                Size = new Size(100, 36),
                Font = new Font("微软雅黑", 10f),
                Location = new Point(leftLabelW + leftTxtW * 2 + colGap - 110, y + her * 9 + 135)
            };
            // Cancel closes without touching Saved, so the caller sees both DialogResult.Cancel
            // and Saved = false.
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            panel.Controls.Add(btnCancel);
        }

        private void CreateField(Panel parent, string labelText, int labelWidth, out TextBox txt, int inputWidth, int y, int col, int colGap = 20)
        {
            // Column index becomes an x offset: col 0 is at 0 and col 1 at labelWidth + inputWidth
            // + colGap; the label is moved down 5 pixels so its text lines up with the
            // 28-pixel-high box beside it.
            int x = col * (labelWidth + inputWidth + colGap);
            
            Label lbl = new Label
            {
                Text = labelText,
                Font = new Font("微软雅黑", 9f),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(x, y + 5),
                AutoSize = true
            };
            parent.Controls.Add(lbl);

            txt = new TextBox
            {
                Location = new Point(x + labelWidth, y),
                Size = new Size(inputWidth, 28),
                Font = new Font("微软雅黑", 9f),
                BorderStyle = BorderStyle.FixedSingle
            };
            parent.Controls.Add(txt);
        }

        private void CreateComboBoxField(Panel parent, string labelText, int labelWidth, out ComboBox cbo, int inputWidth, int y, int col, int colGap = 20)
        {
            int x = col * (labelWidth + inputWidth + colGap);
            
            Label lbl = new Label
            {
                Text = labelText,
                Font = new Font("微软雅黑", 9f),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(x, y + 5),
                AutoSize = true
            };
            parent.Controls.Add(lbl);

            // DropDownList stops free typing, so the value read back on save is always one of the
            // loaded items, or null when nothing is selected.
            cbo = new ComboBox
            {
                Location = new Point(x + labelWidth, y),
                Size = new Size(inputWidth, 28),
                Font = new Font("微软雅黑", 9f),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            parent.Controls.Add(cbo);
        }

        private void CreateDatePickerField(Panel parent, string labelText, int labelWidth, out DateTimePicker dtp, int inputWidth, int y, int col, int colGap = 20)
        {
            int x = col * (labelWidth + inputWidth + colGap);
            
            Label lbl = new Label
            {
                Text = labelText,
                Font = new Font("微软雅黑", 9f),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(x, y + 5),
                AutoSize = true
            };
            parent.Controls.Add(lbl);

            dtp = new DateTimePicker
            {
                Location = new Point(x + labelWidth, y),
                Size = new Size(inputWidth, 28),
                Font = new Font("微软雅黑", 9f),
                Format = DateTimePickerFormat.Short
            };
            parent.Controls.Add(dtp);
        }

        /// <summary>
        /// Categories and partners come from the database as id/name pairs; the first entry is
        /// selected only when the list is not empty, so an empty table leaves the box with no
        /// selection.
        /// </summary>
        private void LoadData()
        {
            // 加载分类
            foreach (var cat in ContractDatabaseService.Instance.GetCategories(null))
            {
                cboCategory.Items.Add(new ComboBoxItem(cat.Id, cat.CategoryName));
            }
            if (cboCategory.Items.Count > 0)
                cboCategory.SelectedIndex = 0;

            // 加载合作方
            foreach (var partner in ContractDatabaseService.Instance.GetPartners(null, null))
            {
                cboPartner.Items.Add(new ComboBoxItem(partner.Id, partner.PartnerName));
            }
            if (cboPartner.Items.Count > 0)
                cboPartner.SelectedIndex = 0;

            // 设置默认值
            cboContractType.SelectedIndex = 0;
            cboSignSide.SelectedIndex = 0;
            cboCurrency.SelectedIndex = 0;
            cboStatus.SelectedIndex = 0;
            dtpSignDate.Value = DateTime.Today;
            dtpStartDate.Value = DateTime.Today;
            dtpEndDate.Value = DateTime.Today.AddYears(1);

            if (_isEdit)
            {
                // When no contract is found, the controls keep their defaults and _contract stays
                // null.
                _contract = ContractDatabaseService.Instance.GetContractById(_contractId);
                if (_contract != null)
                {
                    txtContractNo.Text = _contract.ContractNo;
                    txtContractName.Text = _contract.ContractName;
                    SelectComboBoxItem(cboContractType, _contract.ContractType);
                    // Category and partner are matched by display name, not by id, so a renamed
                    // category or partner in the database falls back to the first entry.
                    SelectComboBoxItem(cboCategory, _contract.CategoryName);
                    SelectComboBoxItem(cboPartner, _contract.PartnerName);
                    SelectComboBoxItem(cboSignSide, _contract.SignSide);
                    // F2 shows the amount with two decimals, for example 1500 becomes "1500.00".
                    txtAmount.Text = _contract.Amount.ToString("F2");
                    SelectComboBoxItem(cboCurrency, _contract.Currency);
                    dtpSignDate.Value = _contract.SignDate;
                    dtpStartDate.Value = _contract.StartDate;
                    dtpEndDate.Value = _contract.EndDate;
                    txtDepartment.Text = _contract.Department ?? "";
                    txtSigner.Text = _contract.Signer ?? "";
                    txtHandler.Text = _contract.Handler ?? "";
                    SelectComboBoxItem(cboStatus, _contract.Status);
                    txtPaymentMethod.Text = _contract.PaymentMethod ?? "";
                    txtDeliveryDate.Text = _contract.DeliveryDate ?? "";
                    txtTags.Text = _contract.Tags ?? "";
                    txtDescription.Text = _contract.Description ?? "";
                    txtRemarks.Text = _contract.Remarks ?? "";
                }
            }
            else
            {
                _contract = new Contract();
                // The number is generated from the contract type selected at load time, which is
                // the first item, "采购合同"; no handler is attached to the type list, so choosing
                // another type later does not regenerate it.
                txtContractNo.Text = ContractDatabaseService.Instance.GenerateContractNo(cboContractType.SelectedItem?.ToString());
                // The ?? chain falls back to Username only when RealName is null; an empty
                // RealName is still used as is.
                txtHandler.Text = _currentUser?.RealName ?? _currentUser?.Username ?? "";
                txtDepartment.Text = _currentUser?.Department ?? "";
            }
        }

        /// <summary>
        /// A null or empty value leaves the current selection alone. Otherwise the first item whose
        /// text matches exactly is selected, comparing ComboBoxItem.Text for database-backed items
        /// and ToString() for the plain string items, and a value with no match changes nothing.
        /// </summary>
        private void SelectComboBoxItem(ComboBox cbo, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            for (int i = 0; i < cbo.Items.Count; i++)
            {
                if (cbo.Items[i] is ComboBoxItem item)
                {
                    if (item.Text == value)
                    {
                        cbo.SelectedIndex = i;
                        return;
                    }
                }
                else if (cbo.Items[i]?.ToString() == value)
                {
                    cbo.SelectedIndex = i;
                    return;
                }
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Only the contract number and name are required, and each is checked after whitespace
            // is stripped; a failing field gets focus and the dialog stays open.
            if (string.IsNullOrWhiteSpace(txtContractNo.Text))
            {
                MessageBox.Show("请输入合同编号", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtContractNo.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtContractName.Text))
            {
                MessageBox.Show("请输入合同名称", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtContractName.Focus();
                return;
            }

            try
            {
                _contract.ContractNo = txtContractNo.Text.Trim();
                _contract.ContractName = txtContractName.Text.Trim();
                // These fallbacks apply only when a list has no selection, for example "其他" for
                // the type.
                _contract.ContractType = cboContractType.SelectedItem?.ToString() ?? "其他";
                
                // With no category or partner selected, the earlier ids and names on _contract are
                // left as they are rather than cleared.
                if (cboCategory.SelectedItem is ComboBoxItem cat)
                {
                    _contract.CategoryId = cat.Id;
                    _contract.CategoryName = cat.Text;
                }
                
                if (cboPartner.SelectedItem is ComboBoxItem partner)
                {
                    _contract.PartnerId = partner.Id;
                    _contract.PartnerName = partner.Text;
                }
                
                _contract.SignSide = cboSignSide.SelectedItem?.ToString() ?? "我方";
                // The return value is ignored, so an amount that does not parse, such as "abc" or
                // an empty box, is stored as 0.
                decimal.TryParse(txtAmount.Text, out decimal amount);
                _contract.Amount = amount;
                _contract.Currency = cboCurrency.SelectedItem?.ToString() ?? "CNY";
                // .Date drops the time part the picker may carry, so only the calendar day is
                // saved.
                _contract.SignDate = dtpSignDate.Value.Date;
                _contract.StartDate = dtpStartDate.Value.Date;
                _contract.EndDate = dtpEndDate.Value.Date;
                _contract.Department = txtDepartment.Text.Trim();
                _contract.Signer = txtSigner.Text.Trim();
                _contract.Handler = txtHandler.Text.Trim();
                _contract.Status = cboStatus.SelectedItem?.ToString() ?? "草稿";
                _contract.PaymentMethod = txtPaymentMethod.Text.Trim();
                _contract.DeliveryDate = txtDeliveryDate.Text.Trim();
                _contract.Tags = txtTags.Text.Trim();
                _contract.Description = txtDescription.Text.Trim();
                _contract.Remarks = txtRemarks.Text.Trim();
                // This is set on both add and update, so saving an edit also replaces CreatedBy
                // and CreatedByName with the current user, or 0 and "" when there is no user.
                _contract.CreatedBy = _currentUser?.Id ?? 0;
                _contract.CreatedByName = _currentUser?.Username ?? "";

                if (_isEdit)
                {
                    ContractDatabaseService.Instance.UpdateContract(_contract);
                    // The log entry uses the contract's existing Id in edit mode, while the
                    // new-contract branch logs under the id returned by AddContract.
                    ContractDatabaseService.Instance.WriteLog(_contract.Id, "修改", $"修改合同 {_contract.ContractNo}", "合同管理", _currentUser.Id, _currentUser.Username);
                }
                else
                {
                    int newId = ContractDatabaseService.Instance.AddContract(_contract);
                    ContractDatabaseService.Instance.WriteLog(newId, "新增", $"新建合同 {_contract.ContractNo}", "合同管理", _currentUser.Id, _currentUser.Username);
                }

                // These steps run only after the database calls return; any exception skips them,
                // shows the message and keeps the dialog open so the user can correct the form and
                // retry.
                Saved = true;
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// ToString returns Text because a ComboBox without a DisplayMember shows each item's
        /// ToString(), while Id stays available for saving.
        /// </summary>
        private class ComboBoxItem
        {
            public int Id { get; set; }
            public string Text { get; set; }
            public ComboBoxItem(int id, string text) { Id = id; Text = text; }
            public override string ToString() => Text;
        }
    }
}
