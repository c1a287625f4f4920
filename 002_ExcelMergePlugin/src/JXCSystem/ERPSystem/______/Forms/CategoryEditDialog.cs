/*
 * A modal dialog that creates a new contract category or edits an existing one, choosing the mode
 * from the id passed to the constructor. The constructor builds the window, then the controls,
 * then LoadData fills them, and finally calls ScreenHelper.Adapt once every control exists.
 * LoadData either copies the matching category from ContractDatabaseService into the fields, or
 * starts a fresh category with a generated code. On save, the trimmed inputs are written into the
 * shared _category object and passed to UpdateCategory or AddCategory. Callers can inspect Saved
 * or DialogResult after the dialog closes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ExcelMergePlugin;
using JXCSystem.ERPSystem.合同管理系统.Models;
using JXCSystem.ERPSystem.合同管理系统.Services;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.合同管理系统.Forms
{
    public class CategoryEditDialog : Form
    {
        /// <summary>
        /// Positive values mean edit mode; zero or negative means a new category is created.
        /// </summary>
        private readonly int _categoryId;
        /// <summary>
        /// In edit mode this holds the category found by id; in create mode it is a fresh instance.
        /// BtnSave_Click overwrites its fields before handing it to the service.
        /// </summary>
        private ContractCategory _category;
        private bool _isEdit;

        private TextBox txtCode;
        private TextBox txtName;
        private TextBox txtDesc;
        private NumericUpDown numSortOrder;
        private ModernButton btnSave;
        private ModernButton btnCancel;

        /// <summary>
        /// Becomes true only after AddCategory or UpdateCategory returns without throwing. It stays
        /// false on cancel, on failed validation and on exceptions.
        /// </summary>
        public bool Saved { get; private set; }

        /// <summary>
        /// InitializeControls must run before LoadData, because LoadData writes into the text boxes
        /// and the numeric box that it creates.
        /// </summary>
        public CategoryEditDialog(int categoryId)
        {
            _categoryId = categoryId;
            _isEdit = categoryId > 0;
            InitializeForm();
            InitializeControls();
            LoadData();
            ScreenHelper.Adapt(this);
        }

        private void InitializeForm()
        {
            Text = _isEdit ? "编辑合同分类" : "新建合同分类";
            Size = new System.Drawing.Size(500, 320);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = System.Drawing.Color.White;
            Font = new System.Drawing.Font("微软雅黑", 9F);
        }

        private void InitializeControls()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(20)
            };
            Controls.Add(panel);

            var lblTitle = new Label
            {
                Text = _isEdit ? "编辑合同分类" : "新建合同分类",
                Font = new System.Drawing.Font("微软雅黑", 14F, System.Drawing.FontStyle.Bold),
                ForeColor = ThemeColors.Primary,
                Location = new System.Drawing.Point(0, 0),
                AutoSize = true
            };
            panel.Controls.Add(lblTitle);

            // Rows are stacked 35 pixels apart, at 50, 85, 120 and 155. Each label sits 5 pixels
            // lower than its input so the text lines up. The 60-pixel description box ends at 215,
            // just above the buttons fixed at y 220.
            int y = 50;

            var lblCode = new Label
            {
                Text = "分类编码：",
                Font = new System.Drawing.Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextPrimary,
                Location = new System.Drawing.Point(0, y + 5),
                AutoSize = true
            };
            panel.Controls.Add(lblCode);

            txtCode = new TextBox
            {
                Location = new System.Drawing.Point(100, y),
                Size = new System.Drawing.Size(300, 28),
                Font = new System.Drawing.Font("微软雅黑", 9F),
                BorderStyle = BorderStyle.FixedSingle
            };
            panel.Controls.Add(txtCode);
            y += 35;

            var lblName = new Label
            {
                Text = "分类名称：",
                Font = new System.Drawing.Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextPrimary,
                Location = new System.Drawing.Point(0, y + 5),
                AutoSize = true
            };
            panel.Controls.Add(lblName);

            txtName = new TextBox
            {
                Location = new System.Drawing.Point(100, y),
                Size = new System.Drawing.Size(300, 28),
                Font = new System.Drawing.Font("微软雅黑", 9F),
                BorderStyle = BorderStyle.FixedSingle
            };
            panel.Controls.Add(txtName);
            y += 35;

            var lblSortOrder = new Label
            {
                Text = "排序：",
                Font = new System.Drawing.Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextPrimary,
                Location = new System.Drawing.Point(0, y + 5),
                AutoSize = true
            };
            panel.Controls.Add(lblSortOrder);

            // Limits the sort order the user can enter to the range 0 through 9999.
            numSortOrder = new NumericUpDown
            {
                Location = new System.Drawing.Point(100, y),
                Size = new System.Drawing.Size(80, 28),
                Font = new System.Drawing.Font("微软雅黑", 9F),
                Minimum = 0,
                Maximum = 9999,
                Value = 0
            };
            panel.Controls.Add(numSortOrder);
            y += 35;

            var lblDesc = new Label
            {
                Text = "描述：",
                Font = new System.Drawing.Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextPrimary,
                Location = new System.Drawing.Point(0, y + 5),
                AutoSize = true
            };
            panel.Controls.Add(lblDesc);

            txtDesc = new TextBox
            {
                Location = new System.Drawing.Point(100, y),
                Size = new System.Drawing.Size(300, 60),
                Font = new System.Drawing.Font("微软雅黑", 9F),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle
            };
            panel.Controls.Add(txtDesc);

            btnSave = new ModernButton
            {
                Text = "保存",
                Style = ModernButton.ButtonStyle.Success,
                Size = new System.Drawing.Size(100, 36),
                Font = new System.Drawing.Font("微软雅黑", 10F),
                Location = new System.Drawing.Point(200, 220)
            };
            btnSave.Click += BtnSave_Click;
            panel.Controls.Add(btnSave);

            btnCancel = new ModernButton
            {
                Text = "取消",
                Style = ModernButton.ButtonStyle.Outline,
                Size = new System.Drawing.Size(100, 36),
                Font = new System.Drawing.Font("微软雅黑", 10F),
                Location = new System.Drawing.Point(310, 220)
            };
            // Cancel closes without touching the service, so Saved stays false.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            panel.Controls.Add(btnCancel);
        }

        private void LoadData()
        {
            if (_isEdit)
            {
                var list = ContractDatabaseService.Instance.GetCategories(null);
                // If no category has this id, the fields stay empty and _category remains null.
                _category = list.FirstOrDefault(c => c.Id == _categoryId);
                if (_category != null)
                {
                    txtCode.Text = _category.CategoryCode;
                    txtName.Text = _category.CategoryName;
                    txtDesc.Text = _category.Description ?? "";
                    numSortOrder.Value = _category.SortOrder;
                }
            }
            else
            {
                // Both modes load the full category list by passing null to GetCategories.
                _category = new ContractCategory { SortOrder = 0 };
                var list = ContractDatabaseService.Instance.GetCategories(null);
                // Finds the highest number among codes of the form "CT-" followed by an integer;
                // codes whose suffix does not parse are skipped. For example, CT-001, CT-012 and
                // CT-ABC give maxNum 12, so the suggested code is CT-013. With no matching codes
                // the suggestion is CT-001.
                int maxNum = 0;
                foreach (var c in list)
                {
                    if (c.CategoryCode.StartsWith("CT-"))
                    {
                        int num;
                        if (int.TryParse(c.CategoryCode.Substring(3), out num))
                        {
                            if (num > maxNum) maxNum = num;
                        }
                    }
                }
                // D3 pads to at least three digits, so 7 becomes CT-007 and 1000 stays CT-1000.
                // The code is only a suggestion and the user may change it before saving.
                txtCode.Text = $"CT-{(maxNum + 1):D3}";
            }
        }

        /// <summary>
        /// Code and name are required, while the description may be empty. A failed check focuses
        /// the offending box and returns, leaving the dialog open.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtCode.Text))
            {
                MessageBox.Show("请输入分类编码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCode.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("请输入分类名称", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtName.Focus();
                return;
            }

            try
            {
                // Values are trimmed before storing. The earlier IsNullOrWhiteSpace checks
                // guarantee that the trimmed code and name are not empty.
                _category.CategoryCode = txtCode.Text.Trim();
                _category.CategoryName = txtName.Text.Trim();
                _category.Description = txtDesc.Text.Trim();
                // Converts the control's decimal Value to the model's int field.
                _category.SortOrder = (int)numSortOrder.Value;

                if (_isEdit)
                {
                    ContractDatabaseService.Instance.UpdateCategory(_category);
                }
                else
                {
                    ContractDatabaseService.Instance.AddCategory(_category);
                }

                // Saved and DialogResult are set before Close, so a caller reading them after
                // ShowDialog sees a successful save.
                Saved = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from the service is reported with its message. The dialog stays
                // open with the entered values, so the user can correct them and press save again.
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
