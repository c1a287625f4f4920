/*
 * A fixed-size modal form that creates one class record from a name, a grade, an optional head
 * teacher and a student count, and writes it with DatabaseService.Instance.AddScheduleClass. The
 * constructor builds the window and then the controls. While the controls are built, LoadGrades
 * and LoadTeachers fill both drop-downs from the database. Each entry is an anonymous object whose
 * Text is shown and whose Value holds the row id, and GetSelectedValue reads that Value back by
 * reflection when saving. A successful save sets Saved and DialogResult.OK, and Cancel sets
 * DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Controls;

namespace JXCSystem.ERPSystem.学校排课系统.Forms
{
    public class ClassEditDialog : Form
    {
        private TextBox txtClassName;
        private ComboBox cboGrade, cboHeadTeacher;
        private NumericUpDown numStudentCount;
        private ModernButton btnSave, btnCancel;
        /// <summary>
        /// Becomes true only after AddScheduleClass returns without throwing, so it stays false on
        /// cancel, on a validation stop or on a save error.
        /// </summary>
        public bool Saved { get; private set; }

        public ClassEditDialog()
        {
            InitializeForm();
            InitializeControls();
            // Called last, once every control has been added to the form.
            ExcelMergePlugin.ScreenHelper.Adapt(this);
        }

        private void InitializeForm()
        {
            Text = "新增班级";
            Size = new Size(500, 420);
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
                Text = "➕ 新增班级",
                Font = new Font("微软雅黑", 14, FontStyle.Bold),
                ForeColor = ThemeColors.Primary,
                Location = new Point(20, 15), Size = new Size(450, 35)
            };

            var sep = new Panel { BackColor = ThemeColors.BorderLight, Location = new Point(20, 52), Size = new Size(460, 1) };

            // x2 = 20 + 110 + 10 = 140, so each input starts 10 px right of its 110 px label. Rows
            // sit 50 px apart at y = 75, 125, 175 and 225, and the buttons go 70 px lower at y =
            // 295.
            int y = 75, labelW = 110, x1 = 20, x2 = x1 + labelW + 10, ctrlW = 340, offY = 50;

            mainPanel.Controls.Add(CreateLabel("班级名称:", x1, y, labelW));
            txtClassName = CreateTextBox(x2, y, ctrlW); mainPanel.Controls.Add(txtClassName);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("年级:", x1, y, labelW));
            // DisplayMember "Text" makes the list show the anonymous item's Text property, while
            // its Value stays hidden for GetSelectedValue.
            cboGrade = new ComboBox { Location = new Point(x2, y), Size = new Size(ctrlW, 32), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("微软雅黑", 9), DisplayMember = "Text" };
            LoadGrades();
            mainPanel.Controls.Add(cboGrade);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("班主任:", x1, y, labelW));
            cboHeadTeacher = new ComboBox { Location = new Point(x2, y), Size = new Size(ctrlW, 32), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("微软雅黑", 9), DisplayMember = "Text" };
            LoadTeachers();
            mainPanel.Controls.Add(cboHeadTeacher);
            y += offY;

            mainPanel.Controls.Add(CreateLabel("学生人数:", x1, y, labelW));
            numStudentCount = new NumericUpDown { Location = new Point(x2, y), Size = new Size(ctrlW, 32), Minimum = 1, Maximum = 100, Value = 45, Font = new Font("微软雅黑", 9) };
            mainPanel.Controls.Add(numStudentCount);
            y += offY + 20;

            btnSave = new ModernButton { Text = "保存", Location = new Point(140, y), Size = new Size(100, 38), Style = ModernButton.ButtonStyle.Soft, ForeColor = Color.Black, Font = new Font("微软雅黑", 10) };
            btnSave.Click += BtnSave_Click;
            mainPanel.Controls.Add(btnSave);

            btnCancel = new ModernButton { Text = "取消", Location = new Point(260, y), Size = new Size(100, 38), Style = ModernButton.ButtonStyle.Subtle, ForeColor = Color.Black, Font = new Font("微软雅黑", 10) };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            mainPanel.Controls.Add(btnCancel);

            mainPanel.Controls.Add(lblTitle);
            mainPanel.Controls.Add(sep);

            Controls.Add(mainPanel);
        }

        /// <summary>
        /// Each grade row is a dictionary read through GetStr and GetInt, so a missing name shows
        /// as "" and a missing or non-numeric id becomes 0. Any exception is caught silently and
        /// leaves the list with whatever was added before it. With an empty list SelectedIndex
        /// stays -1, and the grade check in BtnSave_Click then refuses to save.
        /// </summary>
        private void LoadGrades()
        {
            try
            {
                var grades = DatabaseService.Instance.GetScheduleGrades();
                cboGrade.Items.Clear();
                foreach (var g in grades)
                {
                    string name = GetStr(g, "GradeName");
                    int id = GetInt(g, "Id");
                    cboGrade.Items.Add(new { Text = name, Value = id });
                }
                if (cboGrade.Items.Count > 0) cboGrade.SelectedIndex = 0;
            }
            catch { }
        }

        private void LoadTeachers()
        {
            try
            {
                var teachers = DatabaseService.Instance.GetScheduleTeachers();
                cboHeadTeacher.Items.Clear();
                // The placeholder goes first with Value 0, so saving without choosing a teacher
                // sends HeadTeacherId 0. It also means the count check below is always true here.
                cboHeadTeacher.Items.Add(new { Text = "-- 未指定 --", Value = 0 });
                foreach (var t in teachers)
                {
                    string name = GetStr(t, "TeacherName");
                    int id = GetInt(t, "Id");
                    cboHeadTeacher.Items.Add(new { Text = name, Value = id });
                }
                if (cboHeadTeacher.Items.Count > 0) cboHeadTeacher.SelectedIndex = 0;
            }
            catch { }
        }

        private Label CreateLabel(string text, int x, int y, int width)
        {
            // The label is moved down 2 px and right-aligned so its text lines up with the 32 px
            // tall input beside it.
            return new Label { Text = text, Location = new Point(x, y + 2), Size = new Size(width, 24), Font = new Font("微软雅黑", 9), ForeColor = ThemeColors.TextPrimary, TextAlign = ContentAlignment.MiddleRight };
        }

        private TextBox CreateTextBox(int x, int y, int width)
        {
            return new TextBox { Location = new Point(x, y), Size = new Size(width, 32), Font = new Font("微软雅黑", 9), BorderStyle = BorderStyle.FixedSingle };
        }

        private string GetStr(System.Collections.Generic.IDictionary<string, object> dict, string col)
        {
            // Returns "" for a null dictionary, an absent key or a null value; otherwise it
            // returns the value's ToString().
            if (dict != null && dict.ContainsKey(col) && dict[col] != null) return dict[col].ToString();
            return "";
        }

        private int GetInt(System.Collections.Generic.IDictionary<string, object> dict, string col)
        {
            int val;
            // Yields 0 unless the value's text parses as an int, so "12" gives 12 but "12.5" or ""
            // gives 0.
            if (dict != null && dict.ContainsKey(col) && dict[col] != null && int.TryParse(dict[col].ToString(), out val)) return val;
            return 0;
        }

        /// <summary>
        /// The items are anonymous types, so Value is found by reflection. The result is 0 when
        /// nothing is selected or the item has no Value property.
        /// </summary>
        private int GetSelectedValue(ComboBox cbo)
        {
            if (cbo.SelectedItem != null)
            {
                var prop = cbo.SelectedItem.GetType().GetProperty("Value");
                if (prop != null) return Convert.ToInt32(prop.GetValue(cbo.SelectedItem));
            }
            return 0;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Checks run in order (name, then grade). Each failure focuses the offending control
            // and returns before any database call.
            if (string.IsNullOrWhiteSpace(txtClassName.Text))
            { MessageBox.Show("请输入班级名称！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); txtClassName.Focus(); return; }
            if (cboGrade.SelectedIndex < 0)
            { MessageBox.Show("请选择年级！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); cboGrade.Focus(); return; }

            try
            {
                var cls = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ClassName", txtClassName.Text.Trim() },
                    { "GradeId", GetSelectedValue(cboGrade) },
                    { "HeadTeacherId", GetSelectedValue(cboHeadTeacher) },
                    { "StudentCount", Convert.ToInt32(numStudentCount.Value) }
                };
                DatabaseService.Instance.AddScheduleClass(cls);
                MessageBox.Show("班级添加成功！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Saved is set before Close, so the caller can read it after ShowDialog returns.
                Saved = true;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            { MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
