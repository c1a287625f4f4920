/*
 * Builds and shows a modal dialog for adding or editing a record in the FS_Accounts table. When an
 * id is passed, the row is read first and its values fill the fields; otherwise the fields keep
 * their defaults. The save button checks that code and name are filled, turns the two drop-down
 * positions into the numeric type and direction values, and then either updates the existing row
 * or creates a new one under the given parent. After a successful save it shows a toast, reloads
 * the account tree and list, and closes the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.财务软件系统.Services;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm
    {
        private void ShowAccountDialog(int? id, int? parentId = null)
        {
            Form form = new Form
            {
                Text = id == null ? "新增科目" : "编辑科目",
                Width = 480,
                Height = 450,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.White,
                Font = new Font("微软雅黑", 9F),
                MinimizeBox = false,
                MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog
            };

            Label lblCode = new Label { Text = "科目编码:", Location = new Point(30, 35), AutoSize = true };
            TextBox txtCode = new TextBox { Location = new Point(130, 32), Width = 280, BorderStyle = BorderStyle.FixedSingle };

            Label lblName = new Label { Text = "科目名称:", Location = new Point(30, 70), AutoSize = true };
            TextBox txtName = new TextBox { Location = new Point(130, 67), Width = 280, BorderStyle = BorderStyle.FixedSingle };
            
            Label lblType = new Label { Text = "科目类型:", Location = new Point(30, 105), AutoSize = true };
            ComboBox cboType = new ComboBox { Location = new Point(130, 102), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
            // The order of these items matters: a stored type value is its position here plus one,
            // so 资产 is 1 and 损益 is 5.
            cboType.Items.AddRange(new object[] { "资产", "负债", "权益", "成本", "损益" });
            cboType.SelectedIndex = 0;
            
            Label lblDir = new Label { Text = "余额方向:", Location = new Point(30, 140), AutoSize = true };
            ComboBox cboDir = new ComboBox { Location = new Point(130, 137), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
            // Position 0 (借方) stands for direction 1 and position 1 (贷方) for direction 2, as the
            // load and save code below use.
            cboDir.Items.AddRange(new object[] { "借方", "贷方" });
            cboDir.SelectedIndex = 0;

            Label lblBank = new Label { Text = "银行账号:", Location = new Point(30, 175), AutoSize = true };
            TextBox txtBank = new TextBox { Location = new Point(130, 172), Width = 280, BorderStyle = BorderStyle.FixedSingle };

            Label lblDesc = new Label { Text = "说明:", Location = new Point(30, 210), AutoSize = true };
            TextBox txtDesc = new TextBox { Location = new Point(130, 207), Width = 280, Height = 60, BorderStyle = BorderStyle.FixedSingle, Multiline = true };

            if (id != null)
            {
                // Any exception while reading or applying the row is swallowed, so the dialog
                // still opens with whatever fields were set before the failure.
                try
                {
                    var d = FinanceDatabaseService.Instance.QueryFirst("SELECT * FROM FS_Accounts WHERE Id=@id", new { id = id.Value });
                    if (d != null)
                    {
                        txtCode.Text = d.Code ?? "";
                        txtName.Text = d.Name ?? "";
                        // Maps the 1-based stored type to a list position; for example, a Type of
                        // 3 selects index 2, 权益.
                        cboType.SelectedIndex = Convert.ToInt32(d.Type) - 1;
                        // A stored Direction of 1 selects 借方; any other value selects 贷方.
                        cboDir.SelectedIndex = Convert.ToInt32(d.Direction) == 1 ? 0 : 1;
                        txtBank.Text = d.BankAccount ?? "";
                        txtDesc.Text = d.Description ?? "";
                    }
                }
                catch { }
            }

            form.Controls.AddRange(new Control[] { lblCode, txtCode, lblName, txtName, lblType, cboType, 
                lblDir, cboDir, lblBank, txtBank, lblDesc, txtDesc });

            Button btnSave = new Button();
            btnSave.Text = "保存";
            btnSave.Location = new Point(155, 320);
            btnSave.Size = new Size(100, 38);
            btnSave.BackColor = FinancePrimary;
            btnSave.ForeColor = Color.White;
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Font = new Font("微软雅黑", 10F, FontStyle.Bold);
            btnSave.Cursor = Cursors.Hand;
            btnSave.Click += (s, e) =>
            {
                // Only code and name are required; type and direction always have a selection
                // because the lists use DropDownList with an index set up front.
                if (string.IsNullOrWhiteSpace(txtCode.Text) || string.IsNullOrWhiteSpace(txtName.Text))
                {
                    MessageBox.Show("请填写完整信息", "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                try
                {
                    // Reverses the load mapping; for example, index 4 (损益) is saved as type 5, and
                    // index 1 (贷方) as direction 2.
                    int accountType = cboType.SelectedIndex + 1;
                    int direction = cboDir.SelectedIndex == 0 ? 1 : 2;
                    // A blank or whitespace-only bank account is saved as null rather than an
                    // empty string; otherwise it is trimmed.
                    string bankAccount = string.IsNullOrWhiteSpace(txtBank.Text) ? null : txtBank.Text.Trim();
                    
                    // The update call takes no code argument, so an edited code is not passed on
                    // when editing an existing row.
                    if (id != null)
                        FinanceDatabaseService.Instance.UpdateAccount(id.Value, txtName.Text, accountType, direction, txtDesc.Text, bankAccount);
                    else
                        FinanceDatabaseService.Instance.CreateAccount(txtCode.Text, txtName.Text, accountType, parentId ?? 0, direction, txtDesc.Text, bankAccount);
                    ShowToast("保存成功");
                    // The tree is reloaded only if it has been created.
                    if (accountTreeView != null) LoadAccountTree(accountTreeView);
                    LoadAllAccounts();
                    form.Close();
                }
                catch (Exception ex)
                {
                    // On failure the dialog stays open with the user's input, so they can correct
                    // it and save again.
                    MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            Button btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(265, 320);
            btnCancel.Size = new Size(100, 38);
            btnCancel.BackColor = Color.FromArgb(220, 220, 220);
            btnCancel.ForeColor = Utils.ThemeColors.TextPrimary;
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Font = new Font("微软雅黑", 10F);
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.Click += (s, e) => form.Close();

            form.Controls.AddRange(new Control[] { btnSave, btnCancel });
            // Passing this makes the calling form the owner and centres the dialog on it; the call
            // blocks until a button or the title bar closes the dialog.
            form.ShowDialog(this);
        }
    }
}
