/*
 * A modal dialog collects rows per page, header rows and a clear-breaks flag. On OK it parses the
 * boxes, falling back to 10 rows and 0 header rows when the input is invalid.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    public class FixedRowPrintDialog : Form
    {
        private TextBox _numRows;
        private TextBox _numHeaderRows;
        private CheckBox _chkClearExisting;

        public int RowsPerPage { get; private set; } = 10;
        public int HeaderRows { get; private set; } = 1;
        public bool ClearExistingBreaks { get; private set; } = true;

        public FixedRowPrintDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            int S(int v) => (int)Math.Round(v * 0.5);

            Text = "固定行数分页打印";
            ClientSize = new Size(S(800), S(460) + 40);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 10F);

            var lblRows = new Label
            {
                Text = "每页打印行数：",
                Location = new Point(S(60), S(70)),
                Size = new Size(S(130), S(30)),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblRows);

            _numRows = new TextBox
            {
                Location = new Point(lblRows.Right + S(8), S(60)),
                Size = new Size(S(100), S(80)),
                Text = "10",
                TextAlign = HorizontalAlignment.Center,
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            Controls.Add(_numRows);

            var lblHeaderRows = new Label
            {
                Text = "表头行数：",
                Location = new Point(S(60), S(160)),
                Size = new Size(S(130), S(30)),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblHeaderRows);

            _numHeaderRows = new TextBox
            {
                Location = new Point(lblHeaderRows.Right + S(8), S(150)),
                Size = new Size(S(100), S(80)),
                Text = "1",
                TextAlign = HorizontalAlignment.Center,
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            Controls.Add(_numHeaderRows);

            var lblHint = new Label
            {
                Text = "（每页重复打印的表头行数，0表示无表头）",
                Location = new Point(S(60), S(230)),
                Size = new Size(S(500), S(24)),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8F)
            };
            Controls.Add(lblHint);

            _chkClearExisting = new CheckBox
            {
                Text = "清除已有分页符",
                Location = new Point(S(60), S(270)),
                Size = new Size(S(400), S(60)),
                Checked = true
            };
            Controls.Add(_chkClearExisting);

            var btnOk = new Button
            {
                Text = "确定",
                Location = new Point(S(180), S(370)),
                Size = new Size(S(200), S(70)),
                DialogResult = DialogResult.OK
            };
            Controls.Add(btnOk);

            var btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(S(420), S(370)),
                Size = new Size(S(200), S(70)),
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(btnCancel);

            AcceptButton = btnOk;
            CancelButton = btnCancel;

            btnOk.Click += (s, e) =>
            {
                int.TryParse(_numRows.Text, out int rows);
                RowsPerPage = rows > 0 ? rows : 10;
                int.TryParse(_numHeaderRows.Text, out int hrows);
                HeaderRows = hrows >= 0 ? hrows : 0;
                ClearExistingBreaks = _chkClearExisting.Checked;
            };

            // 视频教程链接（底部40像素）
            var linkTutorial = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, ClientSize.Height - 35),
                Font = new Font("微软雅黑", 9),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            linkTutorial.LinkClicked += (s, e) =>
            {
                try { Process.Start(new ProcessStartInfo { FileName = "https://tutorial.example/video", UseShellExecute = true }); }
                catch { MessageBox.Show("无法打开浏览器，请手动访问：https://tutorial.example/video", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            Controls.Add(linkTutorial);

            ScreenHelper.Adapt(this);
        }
    }
}
