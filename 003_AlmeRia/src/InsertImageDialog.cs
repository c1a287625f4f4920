/*
 * Shows a modal window where the user builds an ordered list of image files and picks options for
 * laying them out in a table: where the name sits, how many columns, whether there are borders,
 * and an optional common size in centimetres. The private _files list is the shared state.
 * Selecting files, removing a tile and clearing all change it, and each change then rebuilds the
 * thumbnail panel from it. OK refuses an empty list, turns the checked radio button into Position
 * and closes with DialogResult.OK. The caller then reads the public properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AlmeRia
{
    internal class InsertImageDialog : Form
    {
        public enum NamePosition { None, AboveImage, BelowImage, Horizontal }

        /// <summary>
        /// Assigned only in BtnOK_Click. Until then it keeps BelowImage, which matches the radio
        /// button checked by default.
        /// </summary>
        public NamePosition Position { get; private set; } = NamePosition.BelowImage;
        public int Columns => (int)_numCols.Value;
        public bool ShowBorder => _chkShowBorder.Checked;
        public bool ResizeImage => _chkResize.Checked;
        /// <summary>
        /// Width and height spinners allow 0.1–50.0 cm with one decimal place. The value is
        /// returned even while its spinner is disabled.
        /// </summary>
        public float ImageWidthCm => (float)_numWidth.Value;
        public float ImageHeightCm => (float)_numHeight.Value;
        public bool LockAspectRatio => _chkLockRatio.Checked;
        /// <summary>
        /// Returns a new array in selection order, so callers cannot change _files through it.
        /// </summary>
        public string[] Files => _files.ToArray();

        private readonly List<string> _files = new List<string>();

        private RadioButton _rbNone, _rbBelow, _rbAbove, _rbHorizontal;
        private NumericUpDown _numCols, _numWidth, _numHeight;
        private CheckBox _chkShowBorder, _chkResize, _chkLockRatio;
        private Button _btnSelect, _btnClear, _btnOK, _btnCancel;
        private Label _lblCount, _lblEmptyHint;
        private FlowLayoutPanel _flowPics;

        public InsertImageDialog()
        {
            InitializeComponent();
            // Runs once all controls exist, so the size inputs start disabled. RefreshThumbnails
            // then shows the empty hint and disables Clear.
            UpdateResizeState();
            RefreshThumbnails();
        }

        /// <summary>
        /// Places every control at fixed pixel positions, with options on the left and the
        /// thumbnail panel on the right. Cancel works through CancelButton and the button's
        /// DialogResult.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "批量插入图片 - DZY办公方舟";
            this.ClientSize = new Size(900, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.FromArgb(245, 247, 250);
            this.FormClosed += (s, e) => DisposeAllThumbnails();

            // 图片名称排列方式
            var lblPos = new Label
            {
                Text = "图片名称排列方式：",
                Location = new Point(20, 15),
                Size = new Size(470, 24),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215)
            };
            this.Controls.Add(lblPos);

            _rbNone = new RadioButton
            {
                Text = "只插入图片，不显示图片名称",
                Location = new Point(40, 48),
                Size = new Size(450, 26),
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            this.Controls.Add(_rbNone);

            _rbBelow = new RadioButton
            {
                Text = "图片在上，图片名称在下",
                Location = new Point(40, 82),
                Size = new Size(450, 26),
                Checked = true,
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            this.Controls.Add(_rbBelow);

            _rbAbove = new RadioButton
            {
                Text = "图片名称在上，图片在下",
                Location = new Point(40, 116),
                Size = new Size(450, 26),
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            this.Controls.Add(_rbAbove);

            _rbHorizontal = new RadioButton
            {
                Text = "名称在左、图片在右",
                Location = new Point(40, 150),
                Size = new Size(460, 26),
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            this.Controls.Add(_rbHorizontal);

            _rbHorizontal.CheckedChanged += (s, e) =>
            {
                // 水平排列时自动勾选显示表格边框（否则名称和图片的边界不清晰）
                if (_rbHorizontal.Checked && !_chkShowBorder.Checked)
                {
                    _chkShowBorder.Checked = true;
                }
            };

            // 表格布局
            var lblTable = new Label
            {
                Text = "表格布局：",
                Location = new Point(20, 194),
                Size = new Size(470, 24),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215)
            };
            this.Controls.Add(lblTable);

            var lblColsLabel = new Label
            {
                Text = "每行放",
                Location = new Point(40, 229),
                Size = new Size(50, 24),
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            this.Controls.Add(lblColsLabel);

            _numCols = new NumericUpDown
            {
                Location = new Point(92, 226),
                Size = new Size(60, 24),
                Minimum = 1,
                Maximum = 20,
                Value = 2,
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            this.Controls.Add(_numCols);

            var lblColsUnit = new Label
            {
                Text = "列图片",
                Location = new Point(160, 229),
                Size = new Size(80, 24),
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            this.Controls.Add(lblColsUnit);

            _chkShowBorder = new CheckBox
            {
                Text = "显示表格边框",
                Location = new Point(40, 262),
                Size = new Size(200, 24),
                Checked = false,
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            this.Controls.Add(_chkShowBorder);

            // 图片尺寸
            var lblSizeGroup = new Label
            {
                Text = "图片尺寸：",
                Location = new Point(20, 302),
                Size = new Size(470, 24),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215)
            };
            this.Controls.Add(lblSizeGroup);

            _chkResize = new CheckBox
            {
                Text = "统一图片尺寸",
                Location = new Point(40, 334),
                Size = new Size(200, 24),
                Checked = false,
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            _chkResize.CheckedChanged += (s, e) => UpdateResizeState();
            this.Controls.Add(_chkResize);

            _chkLockRatio = new CheckBox
            {
                Text = "锁定宽高比",
                Location = new Point(240, 334),
                Size = new Size(120, 24),
                Checked = true,
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            _chkLockRatio.CheckedChanged += (s, e) => UpdateResizeState();
            this.Controls.Add(_chkLockRatio);

            var lblW = new Label
            {
                Text = "宽度",
                Location = new Point(60, 366),
                Size = new Size(35, 24),
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            this.Controls.Add(lblW);

            _numWidth = new NumericUpDown
            {
                Location = new Point(97, 363),
                Size = new Size(60, 24),
                Minimum = 0.1M,
                Maximum = 50.0M,
                DecimalPlaces = 1,
                Increment = 0.5M,
                Value = 5.0M,
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            this.Controls.Add(_numWidth);

            var lblUnitW = new Label
            {
                Text = "厘米",
                Location = new Point(162, 366),
                Size = new Size(40, 24),
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            this.Controls.Add(lblUnitW);

            var lblH = new Label
            {
                Text = "高度",
                Location = new Point(220, 366),
                Size = new Size(35, 24),
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            this.Controls.Add(lblH);

            _numHeight = new NumericUpDown
            {
                Location = new Point(257, 363),
                Size = new Size(60, 24),
                Minimum = 0.1M,
                Maximum = 50.0M,
                DecimalPlaces = 1,
                Increment = 0.5M,
                Value = 5.0M,
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            this.Controls.Add(_numHeight);

            var lblUnitH = new Label
            {
                Text = "厘米",
                Location = new Point(322, 366),
                Size = new Size(40, 24),
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            this.Controls.Add(lblUnitH);

            var lblHint = new Label
            {
                Text = "提示：图片名称取文件名（不含扩展名），将按右侧图片的排列顺序插入。再次执行时把光标定位到已生成表格的目标单元格，即从点击位置继续追加。",
                Location = new Point(40, 408),
                Size = new Size(450, 60),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            this.Controls.Add(lblHint);

            var lblSeparator = new Label
            {
                Location = new Point(512, 12),
                Size = new Size(1, 490),
                BorderStyle = BorderStyle.Fixed3D
            };
            this.Controls.Add(lblSeparator);

            // 右侧：已选择的图片
            var lblPics = new Label
            {
                Text = "选择的图片：",
                Location = new Point(530, 15),
                Size = new Size(200, 24),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215)
            };
            this.Controls.Add(lblPics);

            _btnSelect = new Button
            {
                Text = "选择图片",
                Location = new Point(530, 46),
                Size = new Size(100, 30),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            _btnSelect.FlatAppearance.BorderColor = Color.FromArgb(0, 120, 215);
            _btnSelect.Click += BtnSelect_Click;
            this.Controls.Add(_btnSelect);

            _btnClear = new Button
            {
                Text = "清空",
                Location = new Point(638, 46),
                Size = new Size(70, 30),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Microsoft YaHei UI", 9.5F)
            };
            _btnClear.Click += (s, e) =>
            {
                if (_files.Count == 0) return;
                _files.Clear();
                RefreshThumbnails();
            };
            this.Controls.Add(_btnClear);

            _lblCount = new Label
            {
                Text = "共 0 张",
                Location = new Point(716, 50),
                Size = new Size(164, 24),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            this.Controls.Add(_lblCount);

            _flowPics = new FlowLayoutPanel
            {
                Location = new Point(530, 84),
                Size = new Size(350, 418),
                AutoScroll = true,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true
            };
            this.Controls.Add(_flowPics);

            _lblEmptyHint = new Label
            {
                Text = "尚未选择图片\r\n点击上方「选择图片」按钮添加（可多次追加、可多选）",
                Location = new Point(548, 240),
                Size = new Size(314, 60),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Silver,
                Font = new Font("Microsoft YaHei UI", 9.5F),
                BackColor = Color.White
            };
            this.Controls.Add(_lblEmptyHint);

            // 按钮
            _btnOK = new Button
            {
                Text = "确定",
                Location = new Point(340, 514),
                Size = new Size(100, 34),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Microsoft YaHei UI", 10F)
            };
            _btnOK.FlatAppearance.BorderColor = Color.FromArgb(0, 120, 215);
            _btnOK.Click += BtnOK_Click;
            this.Controls.Add(_btnOK);

            _btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(460, 514),
                Size = new Size(100, 34),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Microsoft YaHei UI", 10F),
                DialogResult = DialogResult.Cancel
            };
            this.Controls.Add(_btnCancel);

            this.CancelButton = _btnCancel;
        }

        private void BtnSelect_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "选择图片（可按住 Ctrl/Shift 多选）";
                dlg.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif";
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                int added = 0;
                foreach (var path in dlg.FileNames)
                {
                    // Paths that differ only in letter case count as duplicates and are skipped.
                    if (_files.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
                    _files.Add(path);
                    added++;
                }
                RefreshThumbnails();
                // The notice appears only when every chosen file was already in the list, not when
                // just some were.
                if (added == 0 && dlg.FileNames.Length > 0)
                {
                    MessageBox.Show("所选图片均已在列表中，未重复添加。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private void RefreshThumbnails()
        {
            // Each rebuild starts from nothing, and the old bitmaps are disposed before new tiles
            // are made.
            ClearThumbnailControls();
            _flowPics.SuspendLayout();

            foreach (var path in _files)
            {
                var panel = new Panel
                {
                    Width = 104,
                    Height = 134,
                    Margin = new Padding(5),
                    BackColor = Color.FromArgb(248, 250, 252)
                };

                var pb = new PictureBox
                {
                    Width = 96,
                    Height = 96,
                    Location = new Point(4, 4),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle
                };
                // Any load failure, such as an unreadable or unsupported file, gets a placeholder
                // image. The tile is still added, so the tiles keep the same order as _files.
                try
                {
                    pb.Image = LoadThumbnail(path, 96, 96);
                }
                catch
                {
                    pb.Image = CreateErrorThumbnail();
                }
                panel.Controls.Add(pb);

                var lbl = new Label
                {
                    Text = System.IO.Path.GetFileName(path),
                    Location = new Point(2, 102),
                    Size = new Size(100, 28),
                    TextAlign = ContentAlignment.TopCenter,
                    Font = new Font("Microsoft YaHei UI", 7.5F),
                    ForeColor = Color.FromArgb(60, 60, 60)
                };
                var tip = new ToolTip();
                tip.SetToolTip(lbl, path);
                tip.SetToolTip(pb, path);
                panel.Controls.Add(lbl);

                var btnRemove = new Button
                {
                    Text = "×",
                    Location = new Point(82, 0),
                    Size = new Size(22, 22),
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    BackColor = Color.FromArgb(220, 53, 44),
                    ForeColor = Color.White,
                    Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
                };
                btnRemove.FlatAppearance.BorderSize = 0;
                // Each remove button captures its own path and deletes that entry before
                // rebuilding the whole panel.
                var target = path;
                btnRemove.Click += (s, e) =>
                {
                    _files.Remove(target);
                    RefreshThumbnails();
                };
                panel.Controls.Add(btnRemove);

                _flowPics.Controls.Add(panel);
            }

            _flowPics.ResumeLayout();
            _lblCount.Text = $"共 {_files.Count} 张";
            _lblEmptyHint.Visible = _files.Count == 0;
            _btnClear.Enabled = _files.Count > 0;
        }

        private void ClearThumbnailControls()
        {
            // Iterates over a snapshot, because disposing a child control also removes it from the
            // live collection.
            foreach (Control c in _flowPics.Controls.Cast<Control>().ToList())
            {
                foreach (Control child in c.Controls)
                {
                    if (child is PictureBox pb && pb.Image != null)
                    {
                        // The thumbnail bitmaps belong to this dialog, so they are released here
                        // rather than left to the PictureBox.
                        pb.Image.Dispose();
                        pb.Image = null;
                    }
                }
                c.Dispose();
            }
            _flowPics.Controls.Clear();
        }

        private void DisposeAllThumbnails()
        {
            // Exceptions are swallowed so that cleanup during FormClosed cannot disrupt closing.
            try { ClearThumbnailControls(); } catch { /* ignore */ }
        }

        private static Bitmap LoadThumbnail(string path, int w, int h)
        {
            // ReadWrite sharing lets the file open even if another process holds it for writing.
            // The stream stays open while drawing because Image.FromStream reads from it lazily.
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (var src = Image.FromStream(fs))
            {
                var bmp = new Bitmap(w, h);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // 计算等比缩放尺寸，使图片完整适配且不裁剪
                    double ratio = Math.Min((double)w / src.Width, (double)h / src.Height);
                    // Very thin images still get at least one pixel on each side.
                    int drawW = Math.Max(1, (int)(src.Width * ratio));
                    int drawH = Math.Max(1, (int)(src.Height * ratio));
                    g.DrawImage(src, (w - drawW) / 2, (h - drawH) / 2, drawW, drawH);
                }
                return bmp;
            }
        }

        private static Bitmap CreateErrorThumbnail()
        {
            var bmp = new Bitmap(96, 96);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(245, 245, 245));
                using (var font = new Font("Microsoft YaHei UI", 9F))
                using (var b = new SolidBrush(Color.Gray))
                {
                    g.DrawString("无法预览", font, b, new RectangleF(0, 38, 96, 20), new StringFormat { Alignment = StringAlignment.Center });
                }
            }
            return bmp;
        }

        private void UpdateResizeState()
        {
            // Returns early if called before the width spinner has been created.
            if (_numWidth == null) return;
            bool isResize = _chkResize.Checked;
            _numWidth.Enabled = isResize;
            // 锁定宽高比时：只需改宽度，高度由系统自动计算（禁用高度输入，变灰）
            _numHeight.Enabled = isResize && !_chkLockRatio.Checked;
            _chkLockRatio.Enabled = isResize;
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // With no files, a warning is shown and the dialog stays open.
            if (_files.Count == 0)
            {
                MessageBox.Show("请先点击「选择图片」添加至少一张图片。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // If none of the first three buttons is checked, Horizontal is the fallback.
            if (_rbNone.Checked) Position = NamePosition.None;
            else if (_rbBelow.Checked) Position = NamePosition.BelowImage;
            else if (_rbAbove.Checked) Position = NamePosition.AboveImage;
            else Position = NamePosition.Horizontal;

            // DialogResult is set before Close so that the caller of ShowDialog receives OK.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
