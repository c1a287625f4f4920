/*
 * Shows one memo's title in bold above its content, in a window that is centered on the screen and
 * stays above other windows. It has a single acknowledge button that closes the window with an OK
 * result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AlmeRia
{
    internal class MemoReminderForm : Form
    {
        public MemoReminderForm(MemoItem memo)
        {
            Text = "备忘录提醒";
            ClientSize = new Size(380, 200);
            StartPosition = FormStartPosition.CenterScreen;
            // Keeps the reminder above other windows so it is not hidden behind them.
            TopMost = true;
            Font = new Font("Microsoft YaHei UI", 9F);

            // A null title or content is shown as empty text.
            Label lblTitle = new Label
            {
                Text = memo.Title ?? "",
                Location = new Point(16, 14),
                Size = new Size(348, 26),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold)
            };
            Controls.Add(lblTitle);

            Label lblContent = new Label
            {
                Text = memo.Content ?? "",
                Location = new Point(16, 46),
                Size = new Size(348, 100)
            };
            Controls.Add(lblContent);

            // Its OK DialogResult closes the window when clicked. As AcceptButton, it also
            // responds to Enter.
            Button btnOk = new Button
            {
                Text = "知道了",
                Location = new Point(274, 154),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };
            btnOk.FlatAppearance.BorderSize = 0;
            Controls.Add(btnOk);
            AcceptButton = btnOk;
        }
    }
}
