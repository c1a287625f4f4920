/*
 * Shows a modal one-line text input dialog built in code and returns what the user typed. The OK
 * handler copies the text into the form's Tag before closing, and that Tag is read after
 * ShowDialog returns. Enter and Escape trigger the two buttons.
 */
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem;

using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.人事管理系统.Forms
{
    // ================= 自定义输入提示框 =================
    public static class Prompt
    {
        public static string ShowDialog(string title, string prompt)
        {
            // The using block disposes the form and its controls after the result is read, because
            // a form shown with ShowDialog is not disposed on close.
            using (Form form = new Form())
            {
                form.Text = title;
                form.Width = 350;
                form.Height = 180;
                form.StartPosition = FormStartPosition.CenterParent;
                form.BackColor = Color.White;
                form.Font = new Font("微软雅黑", 9f);

                Label label = new Label() { Text = prompt, AutoSize = true, Location = new Point(20, 20) };
                TextBox textBox = new TextBox() { Width = 280, Location = new Point(20, 50) };

                Button buttonOk = new Button() { Text = "确定", Size = new Size(80, 30), Location = new Point(80, 100), BackColor = ThemeColors.Primary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
                buttonOk.FlatAppearance.BorderSize = 0;
                // Tag is set before DialogResult because setting DialogResult closes the modal
                // dialog.
                buttonOk.Click += (sender, e) => { form.Tag = textBox.Text; form.DialogResult = DialogResult.OK; };

                Button buttonCancel = new Button() { Text = "取消", Size = new Size(80, 30), Location = new Point(180, 100), FlatStyle = FlatStyle.Flat };
                buttonCancel.FlatAppearance.BorderSize = 0;
                buttonCancel.Click += (sender, e) => { form.DialogResult = DialogResult.Cancel; };

                form.Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel });
                form.AcceptButton = buttonOk;
                form.CancelButton = buttonCancel;

                // Pressing OK with an empty box returns an empty string, while cancelling or
                // closing the window returns null, so callers can tell the two apart.
                return form.ShowDialog() == DialogResult.OK ? form.Tag as string : null;
            }
        }
    }
}
