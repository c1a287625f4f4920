/*
 * A dialog that creates or edits a memo. The constructor lays out the fields and, when given an
 * existing memo, fills them from it. The save handler checks the title and builds a fresh MemoItem
 * into Memo, carrying over the original Id. Callers should read Memo only after an OK result.
 * Cancelling leaves it null, and the original object is only read, never changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlmeRia
{
    internal class MemoEditForm : Form
    {
        /// <summary>
        /// Assigned only by a save that passes validation, so it stays null if the dialog is
        /// cancelled or closed any other way.
        /// </summary>
        public MemoItem Memo { get; private set; }
        /// <summary>
        /// Null means a new memo. Otherwise its Id is copied into the saved MemoItem.
        /// </summary>
        private readonly MemoItem _original;
        private TextBox _txtTitle;
        private TextBox _txtContent;
        private DateTimePicker _dtpDate;
        /// <summary>
        /// Enabled only while _chkReminder is checked, through the CheckedChanged handler below.
        /// </summary>
        private DateTimePicker _dtpReminder;
        private CheckBox _chkReminder;

        public MemoEditForm(MemoItem original)
        {
            _original = original;
            // A null original selects the "new memo" caption, and a non-null one selects the "edit
            // memo" caption.
            Text = original == null ? "新增备忘录" : "编辑备忘录";
            ClientSize = new Size(460, 420);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9F);

            Label lblTitle = new Label { Text = "标题：", Location = new Point(16, 16), Size = new Size(60, 22) };
            _txtTitle = new TextBox { Location = new Point(80, 14), Size = new Size(360, 24) };
            Controls.Add(lblTitle);
            Controls.Add(_txtTitle);

            Label lblContent = new Label { Text = "内容：", Location = new Point(16, 50), Size = new Size(60, 22) };
            _txtContent = new TextBox
            {
                Location = new Point(80, 48),
                Size = new Size(360, 220),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical
            };
            Controls.Add(lblContent);
            Controls.Add(_txtContent);

            Label lblDate = new Label { Text = "日期：", Location = new Point(16, 282), Size = new Size(60, 22) };
            _dtpDate = new DateTimePicker
            {
                Location = new Point(80, 280),
                Size = new Size(140, 24),
                Format = DateTimePickerFormat.Short
            };
            Controls.Add(lblDate);
            Controls.Add(_dtpDate);

            _chkReminder = new CheckBox { Text = "启用提醒：", Location = new Point(16, 316), Size = new Size(90, 24) };
            Controls.Add(_chkReminder);

            _dtpReminder = new DateTimePicker
            {
                Location = new Point(110, 314),
                Size = new Size(190, 24),
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd HH:mm",
                ShowUpDown = true,
                Enabled = false
            };
            // Attached before the fields are filled, so setting Checked from the original memo
            // also enables this picker.
            _chkReminder.CheckedChanged += delegate { _dtpReminder.Enabled = _chkReminder.Checked; };
            Controls.Add(_dtpReminder);

            Button btnSave = new Button
            {
                Text = "保存",
                Location = new Point(240, 366),
                Size = new Size(90, 32),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += BtnSave_Click;
            Controls.Add(btnSave);

            Button btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(346, 366),
                Size = new Size(90, 32),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(btnCancel);

            // Enter triggers save with its title check. Esc triggers cancel, whose DialogResult
            // closes the dialog.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            if (original != null)
            {
                _txtTitle.Text = original.Title;
                _txtContent.Text = original.Content;
                // DateTimePicker rejects values below its MinDate, so an unset MemoDate
                // (DateTime's default) would throw here. It falls back to today instead.
                _dtpDate.Value = original.MemoDate == default(DateTime) ? DateTime.Today : original.MemoDate;
                _chkReminder.Checked = original.ReminderEnabled;
                // Without a stored reminder time, the picker keeps the time it was created with.
                if (original.ReminderTime.HasValue)
                {
                    _dtpReminder.Value = original.ReminderTime.Value;
                }
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // A blank or whitespace-only title shows a notice and keeps the dialog open, leaving
            // Memo unchanged.
            if (string.IsNullOrWhiteSpace(_txtTitle.Text))
            {
                MessageBox.Show("请输入标题。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The title is trimmed but the content is kept as typed. For example, a picked date of
            // 2:30 PM is stored as midnight of that day. An unchecked reminder saves a null
            // ReminderTime whatever the picker shows.
            Memo = new MemoItem
            {
                Id = _original?.Id,
                Title = _txtTitle.Text.Trim(),
                Content = _txtContent.Text,
                MemoDate = _dtpDate.Value.Date,
                ReminderEnabled = _chkReminder.Checked,
                ReminderTime = _chkReminder.Checked ? (DateTime?)_dtpReminder.Value : null
            };
            // Setting OK before Close is what lets the caller tell a save apart from a cancel.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
