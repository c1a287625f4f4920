/*
 * Builds an embedded user-administration panel with a header, add and refresh buttons, a hidden
 * edit form and a grid of active users. Creating, editing, resetting passwords and soft-deleting
 * all go through DatabaseService.Instance, and each change is written to the action log under the
 * current user's name. LoadUsers fills the grid. Double-click or the context menu's edit item
 * calls LoadUserForEdit, which fills the form and sets editingId, and BtnSave_Click reads
 * editingId to choose between create and update. Each place that shows or hides the edit panel
 * also calls RepositionGrid, so the grid moves below the form or back up under the action bar.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.进销存系统.Forms
{
    public class UserManageForm : UserControl
    {
        /// <summary>
        /// Its Username is the actor in every LogAction call here and becomes CreatedBy on newly
        /// created users.
        /// </summary>
        private readonly User _currentUser;
        private ModernDataGridView grid;
        private Panel editPanel;
        private TextBox txtUsername, txtRealName, txtPassword, txtDept, txtPhone, txtEmail;
        private ComboBox cmbRole;
        private CheckBox chkActive;
        /// <summary>
        /// Zero means the form describes a new user; any other value is the Id of the user being
        /// edited. LoadUserForEdit sets it and ClearEdit resets it.
        /// </summary>
        private int editingId = 0;

        public UserManageForm(User currentUser)
        {
            _currentUser = currentUser;
            BackColor = ThemeColors.BgMain;
            // InitializeUI must run first because LoadUsers writes rows into grid, which
            // InitializeUI creates.
            InitializeUI();
            LoadUsers();
        }

        private void InitializeUI()
        {
            AutoScroll = true;

            var mainPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(15, 10, 15, 10) };
            var title = new Label { Text = "用户管理", Font = new Font("微软雅黑", 15, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, Location = new Point(0, 0), Size = new Size(200, 30), BackColor = Color.Transparent };
            mainPanel.Controls.Add(title);
            var desc = new Label { Text = "管理系统用户账号，管理员可创建、编辑、重置密码", Font = new Font("微软雅黑", 9), ForeColor = ThemeColors.TextSecondary, Location = new Point(0, 30), Size = new Size(500, 20), BackColor = Color.Transparent };
            mainPanel.Controls.Add(desc);

            // 操作按钮行
            var actionBar = new Panel { Location = new Point(0, 55), Size = new Size(200, 40), BackColor = Color.Transparent };
            var btnAdd = new ModernButton { Text = "+ 新增用户", Style = ModernButton.ButtonStyle.Accent, Size = new Size(110, 34), Location = new Point(0, 3), Font = new Font("微软雅黑", 9) };
            // ClearEdit resets editingId to 0 so the next save creates a user, and RepositionGrid
            // then pushes the grid below the opened form.
            btnAdd.Click += (s, e) => { ClearEdit(); editPanel.Visible = true; editPanel.BringToFront(); RepositionGrid(); Invalidate(); };
            actionBar.Controls.Add(btnAdd);
            var btnRefresh = new ModernButton { Text = "刷新", Style = ModernButton.ButtonStyle.Accent, Size = new Size(80, 34), Location = new Point(120, 3), Font = new Font("微软雅黑", 9) };
            btnRefresh.Click += (s, e) => LoadUsers();
            actionBar.Controls.Add(btnRefresh);
            mainPanel.Controls.Add(actionBar);

            // 编辑面板
            editPanel = new Panel
            {
                Location = new Point(0, 100),
                Size = new Size(620, 280),
                BackColor = Color.White,
                Visible = false
            };
            editPanel.BringToFront();
            editPanel.Paint += (s, e) =>
            {
                var g = e.Graphics;
                // Width - 1 and Height - 1 keep the right and bottom edges of the one-pixel border
                // inside the panel's drawable area.
                using (var pen = new Pen(ThemeColors.BorderLight)) g.DrawRectangle(pen, 0, 0, editPanel.Width - 1, editPanel.Height - 1);
            };

            var editTitle = new Label { Text = "用户信息", Font = new Font("微软雅黑", 11, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, Location = new Point(15, 10), Size = new Size(200, 25), BackColor = Color.Transparent };
            editPanel.Controls.Add(editTitle);

            // Fields sit in rows 45 px apart and in two columns at x 15 and 315. Each label is 70
            // wide, so its input starts at x + 70.
            int y = 45;
            AddFieldWithLabel(editPanel, "用户名:", 15, y, 70, out txtUsername, 200);
            AddFieldWithLabel(editPanel, "密码:", 315, y, 70, out txtPassword, 200);
            txtPassword.UseSystemPasswordChar = true;

            y += 45;
            AddFieldWithLabel(editPanel, "真实姓名:", 15, y, 70, out txtRealName, 200);
            AddFieldWithLabel(editPanel, "角色:", 315, y, 70, out cmbRole, 200);
            cmbRole.Items.AddRange(new object[] { "系统管理员", "部门经理", "操作员", "普通用户" });
            // Index 2 is the third entry, the same default ClearEdit restores.
            cmbRole.SelectedIndex = 2;

            y += 45;
            AddFieldWithLabel(editPanel, "部门:", 15, y, 70, out txtDept, 200);
            AddFieldWithLabel(editPanel, "电话:", 315, y, 70, out txtPhone, 200);

            y += 45;
            AddFieldWithLabel(editPanel, "邮箱:", 15, y, 70, out txtEmail, 200);
            chkActive = new CheckBox { Text = "启用账号", Location = new Point(315, y + 4), Size = new Size(100, 25), Checked = true, BackColor = Color.Transparent, Font = new Font("微软雅黑", 9) };
            editPanel.Controls.Add(chkActive);

            // After four rows y is 180, so the buttons sit at 230 and end at 264, inside the
            // 280-pixel panel.
            y += 50;
            var btnSave = new ModernButton { Text = "保存", Style = ModernButton.ButtonStyle.Accent, Size = new Size(100, 34), Location = new Point(85, y), Font = new Font("微软雅黑", 9) };
            btnSave.Click += BtnSave_Click;
            editPanel.Controls.Add(btnSave);
            var btnCancel = new ModernButton { Text = "取消", Style = ModernButton.ButtonStyle.Accent, Size = new Size(100, 34), Location = new Point(200, y), Font = new Font("微软雅黑", 9) };
            // Hiding before ClearEdit also returns editingId to 0, so a later save cannot update
            // the previously loaded user.
            btnCancel.Click += (s, e) => { editPanel.Visible = false; ClearEdit(); RepositionGrid(); Invalidate(); };
            editPanel.Controls.Add(btnCancel);

            mainPanel.Controls.Add(editPanel);

            // 用户列表
            grid = new JXCSystem.ERPSystem.Controls.ModernDataGridView
            {
                Location = new Point(0, 380),
                Size = new Size(0, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // Cells are read back by these names ("Id", "Username"), and the column order must
            // match the value order passed to Rows.Add in LoadUsers. The location and size above
            // are overwritten by RepositionGrid.
            grid.Columns.Add("Id", "ID");
            grid.Columns.Add("Username", "用户名");
            grid.Columns.Add("RealName", "姓名");
            grid.Columns.Add("Role", "角色");
            grid.Columns.Add("Department", "部门");
            grid.Columns.Add("Phone", "电话");
            grid.Columns.Add("Email", "邮箱");
            grid.Columns.Add("IsActive", "状态");
            grid.Columns.Add("LastLoginAt", "最后登录");
            grid.Columns.Add("CreatedAt", "创建时间");
            // A RowIndex of -1 means the header was double-clicked, which is ignored.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { var id = Convert.ToInt32(grid.Rows[e.RowIndex].Cells["Id"].Value); LoadUserForEdit(id); } };

            // 右键菜单
            var ctxMenu = new System.Windows.Forms.ContextMenuStrip();
            // Only the first selected row is used; with no selection the item does nothing.
            ctxMenu.Items.Add("编辑", null, (s, e) => { if (grid.SelectedRows.Count > 0) LoadUserForEdit(Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value)); });
            ctxMenu.Items.Add("重置密码", null, (s, e) =>
            {
                if (grid.SelectedRows.Count > 0)
                {
                    var id = Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value);
                    // The same value is written by ResetPassword and shown in the message box
                    // afterwards.
                    var newPwd = "123456";
                    DatabaseService.Instance.ResetPassword(id, newPwd);
                    DatabaseService.Instance.LogAction(_currentUser.Username, "ResetPassword", "用户管理", $"重置用户ID:{id}密码");
                    MessageBox.Show($"密码已重置为: {newPwd}", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            });
            ctxMenu.Items.Add(new ToolStripSeparator());
            ctxMenu.Items.Add("删除", null, (s, e) =>
            {
                if (grid.SelectedRows.Count > 0)
                {
                    var username = grid.SelectedRows[0].Cells["Username"].Value?.ToString();
                    // An exact, case-sensitive match on the name "admin" is refused before any
                    // confirmation is asked.
                    if (username == "admin") { MessageBox.Show("不能删除管理员账号！"); return; }
                    if (MessageBox.Show($"确定删除用户 {username}？\n该用户将被禁用，不会影响历史数据。", "确认",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        var id = Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value);
                        // Deletion is a soft delete: a User carrying only Id and IsActive = false
                        // goes to UpdateUser, and the reload below drops the row because LoadUsers
                        // lists active users only.
                        DatabaseService.Instance.UpdateUser(new User { Id = id, IsActive = false });
                        DatabaseService.Instance.LogAction(_currentUser.Username, "Delete", "用户管理", $"删除用户:{username}");
                        LoadUsers();
                    }
                }
            });
            grid.ContextMenuStrip = ctxMenu;

            mainPanel.Controls.Add(grid);
            Controls.Add(mainPanel);

            // 窗口大小变化时重新定位
            Resize += (s, e) => RepositionGrid();
            // This first call sizes the grid before any Resize event has fired.
            RepositionGrid();
        }

        private void RepositionGrid()
        {
            if (grid != null)
            {
                // With the form open the grid starts at 400, below the panel's 100–380 span;
                // otherwise it starts at 100. For Height 600 and the form open: height = Max(50,
                // 600 - 400 - 20) = 180; with the form closed it is 480.
                int y = editPanel != null && editPanel.Visible ? 400 : 100;
                grid.Location = new Point(0, y);
                grid.Size = new Size(this.Width - 30, Math.Max(50, this.Height - y - 20));
            }
        }

        /// <summary>
        /// Both overloads differ only in the out control type. The label is shifted 4 px down so
        /// its 24-px text lines up with the 28-px input.
        /// </summary>
        private void AddFieldWithLabel(Panel parent, string label, int x, int y, int lblW, out TextBox textBox, int inputW)
        {
            var lbl = new Label { Text = label, Font = new Font("微软雅黑", 9), ForeColor = ThemeColors.TextSecondary, Location = new Point(x, y + 4), Size = new Size(lblW, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            parent.Controls.Add(lbl);
            textBox = new TextBox { Location = new Point(x + lblW, y), Size = new Size(inputW, 28), Font = new Font("微软雅黑", 9), BorderStyle = BorderStyle.FixedSingle, BackColor = ThemeColors.BgInput };
            parent.Controls.Add(textBox);
        }

        private void AddFieldWithLabel(Panel parent, string label, int x, int y, int lblW, out ComboBox comboBox, int inputW)
        {
            var lbl = new Label { Text = label, Font = new Font("微软雅黑", 9), ForeColor = ThemeColors.TextSecondary, Location = new Point(x, y + 4), Size = new Size(lblW, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            parent.Controls.Add(lbl);
            // DropDownList blocks free typing, so the selected item is one of the added entries.
            comboBox = new ComboBox { Location = new Point(x + lblW, y), Size = new Size(inputW, 28), Font = new Font("微软雅黑", 9), DropDownStyle = ComboBoxStyle.DropDownList };
            parent.Controls.Add(comboBox);
        }

        private void LoadUsers()
        {
            grid.Rows.Clear();
            // Inactive users are filtered out here, which is why the status column is always
            // filled with the same enabled label.
            var users = DatabaseService.Instance.GetAllUsers().Where(u => u.IsActive).ToList();
            foreach (var u in users)
            {
                string roleCn = ToChineseRole(u.Role);
                // A null LastLoginAt leaves that cell empty; CreatedAt shows the date only.
                grid.Rows.Add(u.Id, u.Username, u.RealName, roleCn, u.Department, u.Phone, u.Email, "启用", u.LastLoginAt?.ToString("yyyy-MM-dd HH:mm"), u.CreatedAt.ToString("yyyy-MM-dd"));
            }
        }

        /// <summary>
        /// Only the four known role codes are translated; any other value is shown unchanged.
        /// ToEnglishRole maps the four labels back.
        /// </summary>
        private string ToChineseRole(string role)
        {
            switch (role)
            {
                case "Admin": return "系统管理员";
                case "Manager": return "部门经理";
                case "Operator": return "操作员";
                case "Viewer": return "普通用户";
                default: return role;
            }
        }

        private string ToEnglishRole(string cnRole)
        {
            switch (cnRole)
            {
                case "系统管理员": return "Admin";
                case "部门经理": return "Manager";
                case "操作员": return "Operator";
                case "普通用户": return "Viewer";
                default: return cnRole;
            }
        }

        private void LoadUserForEdit(int id)
        {
            // Fetches all users and picks the matching Id; if none matches, the form and editingId
            // are left untouched.
            var user = DatabaseService.Instance.GetAllUsers().FirstOrDefault(u => u.Id == id);
            if (user != null)
            {
                editingId = user.Id;
                txtUsername.Text = user.Username;
                // The password box starts blank, so saving without typing one keeps the stored
                // password (see BtnSave_Click).
                txtPassword.Text = "";
                txtRealName.Text = user.RealName;
                txtDept.Text = user.Department;
                txtPhone.Text = user.Phone;
                txtEmail.Text = user.Email;
                // Setting Text selects the entry whose label equals the translated role.
                cmbRole.Text = ToChineseRole(user.Role);
                chkActive.Checked = user.IsActive;
                editPanel.Visible = true;
                editPanel.BringToFront();
                RepositionGrid();
                Invalidate();
            }
        }

        private void ClearEdit()
        {
            editingId = 0;
            // A chained assignment blanks all six text boxes at once.
            txtUsername.Text = txtPassword.Text = txtRealName.Text = txtDept.Text = txtPhone.Text = txtEmail.Text = "";
            cmbRole.SelectedIndex = 2; // 默认操作员
            chkActive.Checked = true;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtUsername.Text)) { MessageBox.Show("请输入用户名"); return; }
            // A password is required only when creating (editingId == 0); on update a blank box
            // means no change.
            if (editingId == 0 && string.IsNullOrWhiteSpace(txtPassword.Text)) { MessageBox.Show("请输入密码"); return; }

            try
            {
                // With nothing selected, the operator label is used, which maps to "Operator".
                string roleEn = ToEnglishRole(cmbRole.SelectedItem?.ToString() ?? "操作员");

                if (editingId == 0)
                {
                    // The password is stored as typed, while the other text fields are trimmed.
                    var user = new User
                    {
                        Username = txtUsername.Text.Trim(),
                        Password = txtPassword.Text,
                        RealName = txtRealName.Text.Trim(),
                        Role = roleEn,
                        Department = txtDept.Text.Trim(),
                        Phone = txtPhone.Text.Trim(),
                        Email = txtEmail.Text.Trim(),
                        IsActive = chkActive.Checked,
                        CreatedBy = _currentUser.Username
                    };
                    DatabaseService.Instance.CreateUser(user);
                    DatabaseService.Instance.LogAction(_currentUser.Username, "Create", "用户管理", $"创建用户:{user.Username}");
                }
                else
                {
                    // The update object carries no Password or CreatedBy; the password is handled
                    // separately below.
                    var user = new User
                    {
                        Id = editingId,
                        Username = txtUsername.Text.Trim(),
                        RealName = txtRealName.Text.Trim(),
                        Role = roleEn,
                        Department = txtDept.Text.Trim(),
                        Phone = txtPhone.Text.Trim(),
                        Email = txtEmail.Text.Trim(),
                        IsActive = chkActive.Checked
                    };
                    DatabaseService.Instance.UpdateUser(user);
                    // The password is changed through ResetPassword only when the box is
                    // non-blank, and only after UpdateUser has succeeded.
                    if (!string.IsNullOrWhiteSpace(txtPassword.Text))
                        DatabaseService.Instance.ResetPassword(editingId, txtPassword.Text);
                    DatabaseService.Instance.LogAction(_currentUser.Username, "Update", "用户管理", $"更新用户:{user.Username}");
                }

                // On success the form is cleared, hidden and the grid moved back up and reloaded.
                // If any call above throws, these steps are skipped and the form keeps its input
                // for another try.
                ClearEdit();
                editPanel.Visible = false;
                RepositionGrid();
                LoadUsers();
            }
            catch (Exception ex)
            {
                // Shows only the exception message; the edit panel stays open.
                MessageBox.Show("保存失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
