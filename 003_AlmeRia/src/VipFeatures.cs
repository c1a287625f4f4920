/*
 * Shows an embedded image, such as a QR code, in a small always-on-top dialog with a red caption
 * below it. The two public entry points differ only in title, resource name, messages and sizes,
 * and both hand these to ShowQrDialog. That method loads the image from the executing assembly's
 * manifest resources, reports a missing resource with an error box, centres picture and caption
 * horizontally and blocks until the user closes the dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AlmeRia
{
    internal static class VipFeatures
    {
        public static void ShowGzhQR()
        {
            // In a 420 by 540 window with a 360-pixel square picture, the margin is (420 - 360) /
            // 2 = 30 and the caption starts at y = 20 + 360 + 10 = 390, ending at 450.
            ShowQrDialog("微信公众号及软件更新", "AlmeRia.公众号二维码.jpg",
                "二维码图片资源未找到。", "微信扫码关注公众号\r\n及时获取软件更新",
                420, 540, 360, 360);
        }

        public static void ShowVideoGuide()
        {
            // In a 760 by 640 window with a 560 by 460 picture, the margin is (760 - 560) / 2 =
            // 100 and the caption runs from y = 490 to 550, inside the 640 height.
            ShowQrDialog("各功能操作视频", "AlmeRia.视频号操作视频.png",
                "视频图片资源未找到。", "微信扫码关注视频号\r\n查看DZY办公方舟合集，每一个功能都有操作说明",
                760, 640, 560, 460);
        }

        private static void ShowQrDialog(string title, string resourceName,
            string missingMsg, string tipText, int w, int h, int picW, int picH)
        {
            try
            {
                System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    MessageBox.Show(missingMsg, "错误",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The image is disposed when this block ends; ShowDialog blocks until the window
                // closes, so the PictureBox holds a live image the whole time it is shown.
                using (Image img = Image.FromStream(stream))
                {
                    // Shared by picture and caption so both are centred; a picW larger than w
                    // would make the margin negative.
                    int marginX = (w - picW) / 2;

                    Form form = new Form
                    {
                        Text = title,
                        ClientSize = new Size(w, h),
                        StartPosition = FormStartPosition.CenterScreen,
                        FormBorderStyle = FormBorderStyle.FixedDialog,
                        MaximizeBox = false,
                        MinimizeBox = false,
                        TopMost = true
                    };

                    PictureBox pb = new PictureBox
                    {
                        Image = img,
                        Location = new Point(marginX, 20),
                        Size = new Size(picW, picH),
                        SizeMode = PictureBoxSizeMode.Zoom
                    };
                    form.Controls.Add(pb);

                    Label lbl = new Label
                    {
                        Text = tipText,
                        Location = new Point(marginX, 20 + picH + 10),
                        Size = new Size(picW, 60),
                        Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold),
                        ForeColor = Color.Red,
                        TextAlign = ContentAlignment.MiddleCenter
                    };
                    form.Controls.Add(lbl);

                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an unreadable image in Image.FromStream, is shown in a
                // message box instead of reaching the caller.
                MessageBox.Show("操作失败: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
