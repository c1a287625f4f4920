/*
 * A modal form that adds a teacher when it is built without an id, or edits the teacher whose id
 * is passed. The id set in the constructor decides the window and heading titles. In edit mode
 * LoadTeacherData runs after InitializeControls, because it writes into those controls: it fetches
 * every teacher and copies the matching row into the fields. Gender, title and campus come from
 * fixed string lists and are matched against stored text. Saving packs all fields into a
 * column-keyed dictionary and sends it to UpdateScheduleTeacher or AddScheduleTeacher according to
 * the id. Success sets Saved and DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Controls;

namespace JXCSystem.ERPSystem.学校排课系统.Forms
{
    public class TeacherEditDialog : Form
    {
        /// <summary>
        /// Null means add mode, and a value means edit the teacher with that id. Being readonly,
        /// the mode cannot change during the dialog's life.
        /// </summary>
        private readonly int? _teacherId;
        private TextBox txtCode, txtName, txtSubjects;
        private ComboBox cboGender, cboTitle, cboCampus;
        private NumericUpDown numAge, numDailyHours, numWeeklyHours;
        private CheckBox chkPregnant, chkElderly;
        private ModernButton btnSave, btnCancel;
        /// <summary>
        /// True only after the add or update call returns without throwing.
        /// </summary>
        public bool Saved { get; private set; }

        public TeacherEditDialog(int? teacherId = null)
        {
            // Assigned before InitializeForm and InitializeControls, which both read it to choose
            // their titles.
            _teacherId = teacherId;
            InitializeForm();
            InitializeControls();
            // Must follow InitializeControls, because it sets the Text, Value, SelectedItem and
            // Checked properties of controls created there.
            if (_teacherId.HasValue) LoadTeacherData();
            ExcelMergePlugin.ScreenHelper.Adapt(this);
        }

        private void InitializeForm()
        {
            Text = _teacherId.HasValue ? "编辑教师" : "新增教师";
            Size = new Size(520, 670);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("微软雅黑", 9);
        }

        private void InitializeControls()
        {
            var mainPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };

            var lblTitle = new Label
            {
                Text = _teacherId.HasValue ? "✏️ 编辑教师信息" : "➕ 新增教师",
                Font = new Font("微软雅黑", 14, FontStyle.Bold),
                ForeColor = ThemeColors.Primary,
                Location = new Point(20, 15), Size = new Size(450, 35)
            };

            var sep = new Panel { BackColor = ThemeColors.BorderLight, Location = new Point(20, 52), Size = new Size(460, 1) };

            // Ten rows spaced 45 px run from y = 75 (code) to y = 480 (special flags). The final
            // 60 px step puts the buttons at y = 540, inside the 670 px tall form.
            int y = 75, labelW = 110, x1 = 20, x2 = x1 + labelW + 10, ctrlW = 350, offY = 45;

            mainPanel.Controls.Add(CreateLabel("教师编码:", x1, y, labelW));
            txtCode = CreateTextBox(x2, y, ctrlW); mainPanel.Controls.Add(txtCode);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("姓名:", x1, y, labelW));
            txtName = CreateTextBox(x2, y, ctrlW); mainPanel.Controls.Add(txtName);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("性别:", x1, y, labelW));
            cboGender = new ComboBox { Location = new Point(x2, y), Size = new Size(ctrlW, 32), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("微软雅黑", 9) };
            // Index 0 is preselected, so a new teacher always has a gender. In edit mode the
            // stored value replaces it.
            cboGender.Items.AddRange(new object[] { "男", "女" }); cboGender.SelectedIndex = 0;
            mainPanel.Controls.Add(cboGender);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("年龄:", x1, y, labelW));
            numAge = new NumericUpDown { Location = new Point(x2, y), Size = new Size(ctrlW, 32), Minimum = 18, Maximum = 80, Value = 25, Font = new Font("微软雅黑", 9) };
            mainPanel.Controls.Add(numAge);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("职称:", x1, y, labelW));
            cboTitle = new ComboBox { Location = new Point(x2, y), Size = new Size(ctrlW, 32), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("微软雅黑", 9) };
            // A stored Title is matched to these entries by string equality when an existing
            // teacher is loaded, so only exact text selects an item.
            cboTitle.Items.AddRange(new object[] { "小学教师", "小学一级教师", "小学高级教师", "小学特级教师", "初中教师", "初中一级教师", "初中高级教师", "高中教师", "高中一级教师", "高中高级教师", "高中特级教师", "中专教师", "中专一级教师", "中专高级教师", "助教", "讲师", "副教授", "教授" });
            cboTitle.SelectedIndex = 0;
            mainPanel.Controls.Add(cboTitle);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("任教科目:", x1, y, labelW));
            txtSubjects = CreateTextBox(x2, y, ctrlW); mainPanel.Controls.Add(txtSubjects);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("每日课时上限:", x1, y, labelW));
            numDailyHours = new NumericUpDown { Location = new Point(x2, y), Size = new Size(ctrlW, 32), Minimum = 1, Maximum = 12, Value = 6, Font = new Font("微软雅黑", 9) };
            mainPanel.Controls.Add(numDailyHours);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("每周课时上限:", x1, y, labelW));
            numWeeklyHours = new NumericUpDown { Location = new Point(x2, y), Size = new Size(ctrlW, 32), Minimum = 1, Maximum = 40, Value = 20, Font = new Font("微软雅黑", 9) };
            mainPanel.Controls.Add(numWeeklyHours);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("校区:", x1, y, labelW));
            cboCampus = new ComboBox { Location = new Point(x2, y), Size = new Size(ctrlW, 32), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("微软雅黑", 9) };
            // The first campus is preselected, and BtnSave_Click falls back to that same text when
            // nothing is selected.
            cboCampus.Items.AddRange(new object[] { "本校", "东校区", "西校区", "南校区", "北校区" }); cboCampus.SelectedIndex = 0;
            mainPanel.Controls.Add(cboCampus);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("特殊标记:", x1, y, labelW));
            chkPregnant = new CheckBox { Text = "孕妇", Location = new Point(x2, y + 2), AutoSize = true, Font = new Font("微软雅黑", 9) };
            mainPanel.Controls.Add(chkPregnant);
            chkElderly = new CheckBox { Text = "高龄", Location = new Point(x2 + 100, y + 2), AutoSize = true, Font = new Font("微软雅黑", 9) };
            mainPanel.Controls.Add(chkElderly);
            // The extra 15 px separates the buttons from the checkbox row.
            y += offY + 15;

            btnSave = new ModernButton { Text = "保存", Location = new Point(150, y), Size = new Size(100, 38), Style = ModernButton.ButtonStyle.Soft, ForeColor = Color.Black, Font = new Font("微软雅黑", 10) };
            btnSave.Click += BtnSave_Click;
            mainPanel.Controls.Add(btnSave);

            btnCancel = new ModernButton { Text = "取消", Location = new Point(280, y), Size = new Size(100, 38), Style = ModernButton.ButtonStyle.Subtle, ForeColor = Color.Black, Font = new Font("微软雅黑", 10) };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            mainPanel.Controls.Add(btnCancel);

            mainPanel.Controls.Add(lblTitle);
            mainPanel.Controls.Add(sep);

            Controls.Add(mainPanel);
        }

        private Label CreateLabel(string text, int x, int y, int width)
        {
            return new Label { Text = text, Location = new Point(x, y + 2), Size = new Size(width, 24), Font = new Font("微软雅黑", 9), ForeColor = ThemeColors.TextPrimary, TextAlign = ContentAlignment.MiddleRight };
        }

        private TextBox CreateTextBox(int x, int y, int width)
        {
            return new TextBox { Location = new Point(x, y), Size = new Size(width, 32), Font = new Font("微软雅黑", 9), BorderStyle = BorderStyle.FixedSingle };
        }

        /// <summary>
        /// Rows are fetched in full and the first one whose Id converts to _teacherId is used. If
        /// no row matches, the fields keep their defaults. An exception shows an error box, and
        /// fields filled before it keep their new values.
        /// </summary>
        private void LoadTeacherData()
        {
            try
            {
                var teachers = DatabaseService.Instance.GetScheduleTeachers();
                var t = System.Linq.Enumerable.FirstOrDefault(teachers, x => Convert.ToInt32(x["Id"]) == _teacherId.Value);
                if (t != null)
                {
                    txtCode.Text = GetStr(t, "TeacherCode");
                    txtName.Text = GetStr(t, "TeacherName");
                    cboGender.SelectedItem = GetStr(t, "Gender");
                    int age = GetInt(t, "Age");
                    // Applied only inside the 18–80 range of numAge. A missing or non-numeric Age
                    // gives 0 from GetInt, so the default 25 stays.
                    if (age >= 18 && age <= 80) numAge.Value = age;
                    cboTitle.SelectedItem = GetStr(t, "Title");
                    txtSubjects.Text = GetStr(t, "Subjects");
                    numDailyHours.Value = GetInt(t, "MaxDailyHours");
                    numWeeklyHours.Value = GetInt(t, "MaxWeeklyHours");
                    cboCampus.SelectedItem = GetStr(t, "Campus");
                    // Flags are stored as integers: only 1 ticks the box, and 0, a missing value
                    // or any other number leaves it clear. Saving writes them back as 1 or 0.
                    chkPregnant.Checked = GetInt(t, "IsPregnant") == 1;
                    chkElderly.Checked = GetInt(t, "IsElderly") == 1;
                }
            }
            catch (Exception ex)
            { MessageBox.Show("加载教师数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private string GetStr(System.Collections.Generic.IDictionary<string, object> dict, string col)
        {
            // Returns "" for a null dictionary, an absent key or a null value.
            if (dict != null && dict.ContainsKey(col) && dict[col] != null) return dict[col].ToString();
            return "";
        }

        private int GetInt(System.Collections.Generic.IDictionary<string, object> dict, string col)
        {
            int val;
            // Returns 0 unless the value's text parses as an int. For example, "6" gives 6 and
            // "six" gives 0.
            if (dict != null && dict.ContainsKey(col) && dict[col] != null && int.TryParse(dict[col].ToString(), out val)) return val;
            return 0;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Code is checked before name, and each failure focuses that text box and returns
            // before any database call.
            if (string.IsNullOrWhiteSpace(txtCode.Text))
            { MessageBox.Show("请输入教师编码！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtCode.Focus(); return; }
            if (string.IsNullOrWhiteSpace(txtName.Text))
            { MessageBox.Show("请输入教师姓名！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtName.Focus(); return; }

            try
            {
                var teacher = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "TeacherCode", txtCode.Text.Trim() },
                    { "TeacherName", txtName.Text.Trim() },
                    { "Gender", cboGender.SelectedItem?.ToString() ?? "" },
                    { "Age", Convert.ToInt32(numAge.Value) },
                    { "Title", cboTitle.SelectedItem?.ToString() ?? "" },
                    { "Subjects", txtSubjects.Text.Trim() },
                    { "MaxDailyHours", Convert.ToInt32(numDailyHours.Value) },
                    { "MaxWeeklyHours", Convert.ToInt32(numWeeklyHours.Value) },
                    { "Campus", cboCampus.SelectedItem?.ToString() ?? "本校" },
                    { "IsPregnant", chkPregnant.Checked ? 1 : 0 },
                    { "IsElderly", chkElderly.Checked ? 1 : 0 }
                };

                // The constructor's id decides the call: with an id the existing row is updated,
                // without one a new row is added.
                if (_teacherId.HasValue)
                {
                    DatabaseService.Instance.UpdateScheduleTeacher(_teacherId.Value, teacher);
                    MessageBox.Show("教师信息更新成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    DatabaseService.Instance.AddScheduleTeacher(teacher);
                    MessageBox.Show("教师添加成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Reached only after the database call succeeds. On an exception the catch below
                // shows the message and keeps the dialog open with the input intact.
                Saved = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            { MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
