/*
 * Lets the user build an ordered list of image files, pick paper size, orientation and output
 * path, then writes one PDF page per image on a BackgroundWorker. The grid is bound through a
 * BindingSource to the _images list, so each list edit is followed by RefreshGrid to renumber rows
 * and make the grid reread them. StartConvert validates input and starts the worker. Worker_DoWork
 * reports per-image progress, and Worker_Completed reads either the output path or an exception
 * from the worker result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Font = System.Drawing.Font;
using Rectangle = iTextSharp.text.Rectangle;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 图片转PDF工具
    /// </summary>
    public class ImageToPDFDialog : Form
    {
        /// <summary>
        /// Read-only and bound to _images, so rows change only through the buttons; each column
        /// picks its ImageItem property by DataPropertyName.
        /// </summary>
        private DataGridView _grid;
        private Button _btnAdd;
        private Button _btnRemove;
        private Button _btnClear;
        private Button _btnUp;
        private Button _btnDown;
        private ComboBox _cmbPaperSize;
        private RadioButton _rbPortrait;
        private RadioButton _rbLandscape;
        private TextBox _txtOutput;
        private Button _btnBrowse;
        private Button _btnConvert;
        private ProgressBar _progressBar;
        private Label _lblStatus;
        /// <summary>
        /// Progress reporting is on and cancellation is off, so OnFormClosing can only ask for
        /// confirmation while a conversion runs.
        /// </summary>
        private BackgroundWorker _worker;

        /// <summary>
        /// The single source for both the grid and the conversion: list order is page order in the
        /// PDF, and each item's Index is the 1-based number rewritten by RefreshGrid.
        /// </summary>
        private readonly List<ImageItem> _images = new List<ImageItem>();

        public ImageToPDFDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "图片转PDF工具";
            ClientSize = new Size(696, 372);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(620, 342);
            Font = new Font("微软雅黑", 9F);

            // 设置区
            var lblPaperSize = new Label
            {
                Text = "纸张大小:",
                AutoSize = true,
                Location = new Point(12, 28)
            };
            _cmbPaperSize = new ComboBox
            {
                Location = new Point(82, 25),
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Items = { "A4", "A3", "A5", "Letter", "Legal", "B5" },
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            _cmbPaperSize.SelectedIndex = 0;

            _rbPortrait = new RadioButton
            {
                Text = "纵向",
                Location = new Point(195, 27),
                Checked = true,
                AutoSize = true
            };
            _rbLandscape = new RadioButton
            {
                Text = "横向",
                Location = new Point(260, 27),
                AutoSize = true
            };

            var lblOutput = new Label
            {
                Text = "输出文件:",
                AutoSize = true,
                Location = new Point(12, 56)
            };
            _txtOutput = new TextBox
            {
                Location = new Point(82, 53),
                Width = 520,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            _btnBrowse = new Button
            {
                Text = "浏览",
                Location = new Point(610, 52),
                Width = 74,
                Height = 26,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _btnBrowse.Click += (s, e) => BrowseOutput();

            Controls.AddRange(new Control[] {
                lblPaperSize, _cmbPaperSize, _rbPortrait, _rbLandscape,
                lblOutput, _txtOutput, _btnBrowse
            });

            // 图片列表
            _grid = new DataGridView
            {
                Location = new Point(12, 86),
                Size = new Size(520, 200),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                ColumnHeadersVisible = true,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 26,
                BackgroundColor = Color.White,
                AlternatingRowsDefaultCellStyle = { BackColor = Color.FromArgb(248, 248, 248) },
                ColumnHeadersDefaultCellStyle = {
                    BackColor = Color.FromArgb(235, 235, 235),
                    Font = new Font("微软雅黑", 9F, FontStyle.Bold),
                    ForeColor = Color.Black
                },
                AutoGenerateColumns = false,
                EnableHeadersVisualStyles = false
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "Index",
                HeaderText = "序号",
                Width = 50
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "FileName",
                HeaderText = "文件名",
                Width = 150
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "FilePath",
                HeaderText = "路径",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });
            _grid.DataSource = new BindingSource { DataSource = _images };

            // 按钮列
            _btnAdd = new Button
            {
                Text = "添加图片",
                Location = new Point(540, 86),
                Width = 80,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _btnRemove = new Button
            {
                Text = "移除选中",
                Location = new Point(540, 120),
                Width = 80,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _btnClear = new Button
            {
                Text = "清空列表",
                Location = new Point(540, 154),
                Width = 80,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _btnUp = new Button
            {
                Text = "上移",
                Location = new Point(540, 188),
                Width = 80,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _btnDown = new Button
            {
                Text = "下移",
                Location = new Point(540, 222),
                Width = 80,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            _btnAdd.Click += (s, e) => AddImages();
            _btnRemove.Click += (s, e) => RemoveSelected();
            _btnClear.Click += (s, e) => ClearList();
            _btnUp.Click += (s, e) => MoveUp();
            _btnDown.Click += (s, e) => MoveDown();

            Controls.AddRange(new Control[] {
                _grid, _btnAdd, _btnRemove, _btnClear, _btnUp, _btnDown
            });

            // 底部进度和按钮
            _progressBar = new ProgressBar
            {
                Location = new Point(12, 304),
                Width = 500,
                Height = 22,
                Style = ProgressBarStyle.Continuous,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _lblStatus = new Label
            {
                Text = "请添加图片文件",
                AutoSize = true,
                Location = new Point(12, 330),
                ForeColor = Color.FromArgb(100, 100, 100),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            _btnConvert = new Button
            {
                Text = "开始转换",
                Location = new Point(540, 300),
                Width = 96,
                Height = 40,
                Font = new Font("微软雅黑", 10F),
                BackColor = Color.FromArgb(0, 150, 120),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            _btnConvert.FlatAppearance.BorderSize = 0;
            _btnConvert.Click += (s, e) => StartConvert();

            Controls.AddRange(new Control[] {
                _progressBar, _lblStatus, _btnConvert
            });

            _worker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = false
            };
            _worker.DoWork += Worker_DoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.RunWorkerCompleted += Worker_Completed;

            ScreenHelper.Adapt(this);
        }

        #region 图片操作

        /// <summary>
        /// Appends picked files whose lower-cased extension is in SupportedExtensions; other files
        /// chosen through the all-files filter are dropped without notice, and a file already in
        /// the list is added again.
        /// </summary>
        private void AddImages()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tiff;*.tif;*.emf;*.wmf|所有文件|*.*",
                Multiselect = true,
                Title = "选择图片文件"
            })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    foreach (string path in dlg.FileNames)
                    {
                        string ext = Path.GetExtension(path).ToLower();
                        if (SupportedExtensions.Contains(ext))
                        {
                            _images.Add(new ImageItem
                            {
                                FilePath = path,
                                FileName = Path.GetFileName(path)
                            });
                        }
                    }
                    RefreshGrid();
                }
            }
        }

        /// <summary>
        /// Removes fully selected rows, or, when only cells are selected, the distinct rows of
        /// those cells.
        /// </summary>
        private void RemoveSelected()
        {
            if (_grid.SelectedRows.Count == 0 && _grid.SelectedCells.Count == 0)
            {
                MessageBox.Show("请先选择要移除的图片。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var indicesToRemove = _grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => r.Index).ToList();

            if (indicesToRemove.Count == 0)
            {
                indicesToRemove = _grid.SelectedCells.Cast<DataGridViewCell>()
                    .Select(c => c.RowIndex).Distinct().ToList();
            }

            // Descending order keeps pending indices valid: removing 3 then 1 from [A,B,C,D]
            // leaves [A,C,D] then [A,C], whereas ascending order would remove B first and then
            // find index 3 out of range.
            indicesToRemove.Sort((a, b) => b.CompareTo(a));
            foreach (int idx in indicesToRemove)
            {
                if (idx >= 0 && idx < _images.Count)
                    _images.RemoveAt(idx);
            }
            RefreshGrid();
        }

        /// <summary>
        /// An empty list returns without asking; otherwise items are cleared only after the user
        /// confirms.
        /// </summary>
        private void ClearList()
        {
            if (_images.Count == 0) return;
            if (MessageBox.Show("确定清空所有图片？", "确认",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _images.Clear();
                RefreshGrid();
            }
        }

        /// <summary>
        /// Moves the first entry of SelectedRows one place up by swapping it with its neighbour,
        /// then re-selects the item at its new index so repeated clicks keep moving it.
        /// </summary>
        private void MoveUp()
        {
            if (_grid.SelectedRows.Count == 0) return;
            int idx = _grid.SelectedRows[0].Index;
            if (idx > 0)
            {
                (_images[idx - 1], _images[idx]) = (_images[idx], _images[idx - 1]);
                RefreshGrid();
                _grid.Rows[idx - 1].Selected = true;
            }
        }

        /// <summary>
        /// Mirror of MoveUp; the last row, at index Count - 1, cannot move further down.
        /// </summary>
        private void MoveDown()
        {
            if (_grid.SelectedRows.Count == 0) return;
            int idx = _grid.SelectedRows[0].Index;
            if (idx < _images.Count - 1)
            {
                (_images[idx + 1], _images[idx]) = (_images[idx], _images[idx + 1]);
                RefreshGrid();
                _grid.Rows[idx + 1].Selected = true;
            }
        }

        /// <summary>
        /// List&lt;T&gt; raises no change notifications, so after renumbering from 1 the
        /// BindingSource is reset to make the grid reread every row.
        /// </summary>
        private void RefreshGrid()
        {
            for (int i = 0; i < _images.Count; i++)
                _images[i].Index = i + 1;
            ((BindingSource)_grid.DataSource).ResetBindings(false);
        }

        #endregion

        #region 输出

        /// <summary>
        /// Suggests a name from the first image's base name, so C:\pics\scan.png gives scan.pdf;
        /// with an empty list it suggests output.pdf.
        /// </summary>
        private void BrowseOutput()
        {
            using (var dlg = new SaveFileDialog
            {
                Filter = "PDF文件|*.pdf",
                FileName = Path.GetFileNameWithoutExtension(_images.FirstOrDefault()?.FilePath ?? "output") + ".pdf",
                Title = "保存PDF文件"
            })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                    _txtOutput.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Requires at least one image and a non-blank output path. The convert button stays
        /// disabled until Worker_Completed, so RunWorkerAsync is not called again while the worker
        /// is busy.
        /// </summary>
        private void StartConvert()
        {
            if (_images.Count == 0)
            {
                MessageBox.Show("请先添加图片文件。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_txtOutput.Text))
            {
                MessageBox.Show("请设置输出文件路径。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _btnConvert.Enabled = false;
            _progressBar.Value = 0;
            _lblStatus.Text = "正在转换...";
            _lblStatus.ForeColor = Color.FromArgb(100, 100, 100);
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Creates the output folder if needed and opens a document at the chosen page size. Each
        /// image is decoded, copied to a Bitmap, embedded, then scaled and centred. A failing image
        /// is reported and skipped, while any other failure is stored in e.Result instead of being
        /// thrown, so Worker_Completed can tell the two results apart by type.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var paperSize = GetPaperSize();
                string output = _txtOutput.Text;
                string dir = Path.GetDirectoryName(output);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                using (var doc = new iTextSharp.text.Document(paperSize))
                using (var fs = new FileStream(output, FileMode.Create))
                using (var writer = PdfWriter.GetInstance(doc, fs))
                {
                    doc.Open();

                    int total = _images.Count;
                    for (int i = 0; i < total; i++)
                    {
                        var item = _images[i];
                        try
                        {
                            using (var img = System.Drawing.Image.FromFile(item.FilePath))
                            {
                                var rotatedSize = new Bitmap(img);

                                // Every image, whatever its source format, is embedded as JPEG
                                // data.
                                iTextSharp.text.Image pdfImg = iTextSharp.text.Image.GetInstance(
                                    rotatedSize,
                                    System.Drawing.Imaging.ImageFormat.Jpeg);

                                AdjustImageToPage(pdfImg, doc.PageSize, rotatedSize);

                                doc.Add(pdfImg);
                                // A new page is started only between images, so the document does
                                // not end with an empty page.
                                if (i < total - 1)
                                    doc.NewPage();

                                // The copied Bitmap is disposed here on the success path, after
                                // iText has taken the image.
                                rotatedSize.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A percentage of -1 tells Worker_ProgressChanged to show this message
                            // in orange without moving the bar.
                            _worker.ReportProgress(-1, $"跳过: {item.FileName} - {ex.Message}");
                        }
                        // Integer percent after each image: with 3 images this gives 33, 66 and
                        // 100.
                        _worker.ReportProgress((i + 1) * 100 / total, $"正在转换 {i + 1}/{total}: {item.FileName}");
                    }

                    doc.Close();
                }
                e.Result = output;
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
        }

        /// <summary>
        /// Maps the combo text to an iText page size, with any unmatched text treated as A4.
        /// Landscape uses Rotate, which swaps width and height.
        /// </summary>
        private Rectangle GetPaperSize()
        {
            bool landscape = _rbLandscape.Checked;
            Rectangle baseSize;
            switch (_cmbPaperSize.SelectedItem.ToString())
            {
                case "A3": baseSize = PageSize.A3; break;
                case "A5": baseSize = PageSize.A5; break;
                case "Letter": baseSize = PageSize.LETTER; break;
                case "Legal": baseSize = PageSize.LEGAL; break;
                case "B5": baseSize = PageSize.B5; break;
                default: baseSize = PageSize.A4; break;
            }
            return landscape ? baseSize.Rotate() : baseSize;
        }

        /// <summary>
        /// Keeps a 20-point margin on each side and scales by the tighter of the width and height
        /// ratios, only when that ratio is below 1, so small images are never enlarged. A4 portrait
        /// (595x842) allows 555x802, so a 1110x802 image scales by 0.5 to 555x401 and is placed at
        /// (20, 220.5).
        /// </summary>
        private void AdjustImageToPage(iTextSharp.text.Image pdfImg, Rectangle pageSize, Bitmap bmp)
        {
            float margin = 20;
            float maxW = pageSize.Width - 2 * margin;
            float maxH = pageSize.Height - 2 * margin;

            float w = pdfImg.Width;
            float h = pdfImg.Height;

            float scale = Math.Min(maxW / w, maxH / h);
            if (scale < 1f)
            {
                pdfImg.ScalePercent(scale * 100);
                w = pdfImg.ScaledWidth;
                h = pdfImg.ScaledHeight;
            }

            pdfImg.SetAbsolutePosition(
                (pageSize.Width - w) / 2,
                (pageSize.Height - h) / 2);
        }

        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage >= 0)
            {
                // The value is clamped to 100 before it is assigned to the bar.
                _progressBar.Value = Math.Min(e.ProgressPercentage, 100);
                _lblStatus.Text = (string)e.UserState;
            }
            else
            {
                _lblStatus.Text = (string)e.UserState;
                _lblStatus.ForeColor = Color.FromArgb(200, 100, 0);
            }
        }

        private void Worker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // The button is re-enabled on both outcomes.
            _btnConvert.Enabled = true;

            if (e.Result is Exception ex)
            {
                _lblStatus.Text = "转换失败";
                _lblStatus.ForeColor = Color.Red;
                MessageBox.Show(ExceptionHelper.Unwrap(ex).GetType().Name + ": " + ExceptionHelper.Unwrap(ex).Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                _progressBar.Value = 100;
                _lblStatus.Text = $"转换完成！输出文件: {e.Result}";
                _lblStatus.ForeColor = Color.FromArgb(0, 150, 0);

                var result = MessageBox.Show(
                    "转换成功！是否打开输出文件夹？", "完成",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);

                if (result == DialogResult.Yes)
                {
                    // Opens Explorer with the output file selected; a failure to start Explorer is
                    // ignored.
                    try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{e.Result?.ToString()}\""); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// While the worker is busy, closing goes ahead only after the user answers Yes; otherwise
        /// the close is cancelled.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_worker.IsBusy)
            {
                if (MessageBox.Show("正在转换中，确定关闭？", "确认",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            base.OnFormClosing(e);
        }

        #endregion

        /// <summary>
        /// Compared against the lower-cased extension in AddImages; it lists the same extensions as
        /// the open-file filter.
        /// </summary>
        private static readonly string[] SupportedExtensions = {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif", ".emf", ".wmf"
        };
    }

    /// <summary>
    /// Row model for the grid; the property names must match the columns' DataPropertyName values.
    /// </summary>
    public class ImageItem
    {
        public int Index { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }
}
