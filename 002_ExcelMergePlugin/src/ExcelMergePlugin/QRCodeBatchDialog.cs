/*
 * Lets the user pick a worksheet range in a running Excel instance, then creates one QR code per
 * row of that range and places each one as a picture in the cell just right of the range. A row's
 * content is the non-empty cell values of that row joined by single spaces. Each code is rendered
 * with QRCoder to a temporary PNG, embedded through a late-bound Shapes.AddPicture call, and then
 * deleted. The range address in the read-only text box is the only state PickRange hands to
 * PreviewQRCode and BtnStart_Click, and both resolve it against whichever sheet is active when
 * they run.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using QRCoder;

namespace ExcelMergePlugin
{
    public class QRCodeBatchDialog : Form
    {
        private readonly Excel.Application _excelApp;
        private TextBox _txtRange;
        private Button _btnPickRange;
        private NumericUpDown _numSize;
        private Button _btnPreview;
        private PictureBox _picPreview;
        private ProgressBar _progressBar;
        private Label _lblProgress;
        private Button _btnStart;
        private Button _btnExit;
        /// <summary>
        /// Blocks re-entry into BtnStart_Click while its await is pending. It is set before the
        /// controls are disabled and is cleared in that method's finally block.
        /// </summary>
        private bool _isGenerating;

        /// <summary>
        /// Brings Excel's main window to the front so the range InputBox opens over it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public QRCodeBatchDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();

            // Without an Excel application, the two buttons that would call into it stay disabled.
            if (_excelApp == null)
            {
                _btnPickRange.Enabled = false;
                _btnStart.Enabled = false;
            }
        }

        /// <summary>
        /// Builds every control in code, stacking the group boxes down the form by advancing y.
        /// ScreenHelper.Adapt runs last, after all controls have been added.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "批量生成二维码";
            this.ClientSize = new Size(680, 620);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9F);

            int y = 12;
            int left = 15;
            int groupWidth = 650;

            var groupData = new GroupBox
            {
                Text = "数据范围选择",
                Location = new Point(left, y),
                Size = new Size(groupWidth, 70)
            };
            this.Controls.Add(groupData);

            var lblRange = new Label
            {
                Text = "选择数据区域：",
                Location = new Point(15, 28),
                AutoSize = true
            };
            groupData.Controls.Add(lblRange);

            _txtRange = new TextBox
            {
                Location = new Point(120, 25),
                Size = new Size(410, 26),
                ReadOnly = true
            };
            groupData.Controls.Add(_txtRange);

            _btnPickRange = new Button
            {
                Text = "选择区域",
                Location = new Point(540, 23),
                Size = new Size(90, 30)
            };
            _btnPickRange.Click += (s, e) => PickRange();
            groupData.Controls.Add(_btnPickRange);

            y += 80;

            var groupSettings = new GroupBox
            {
                Text = "二维码设置",
                Location = new Point(left, y),
                Size = new Size(groupWidth, 70)
            };
            this.Controls.Add(groupSettings);

            var lblSize = new Label
            {
                Text = "二维码尺寸(像素)：",
                Location = new Point(15, 28),
                AutoSize = true
            };
            groupSettings.Controls.Add(lblSize);

            _numSize = new NumericUpDown
            {
                Location = new Point(155, 24),
                Size = new Size(80, 26),
                Minimum = 50,
                Maximum = 500,
                Value = 150,
                Increment = 10
            };
            groupSettings.Controls.Add(_numSize);

            _btnPreview = new Button
            {
                Text = "预览",
                Location = new Point(250, 23),
                Size = new Size(80, 30)
            };
            _btnPreview.Click += (s, e) => PreviewQRCode();
            groupSettings.Controls.Add(_btnPreview);

            var lblHint = new Label
            {
                Text = "输出位置：每行数据右侧相邻单元格",
                Location = new Point(350, 28),
                AutoSize = true,
                ForeColor = Color.Gray
            };
            groupSettings.Controls.Add(lblHint);

            y += 80;

            var groupPreview = new GroupBox
            {
                Text = "二维码预览（第一行数据）",
                Location = new Point(left, y),
                Size = new Size(groupWidth, 220)
            };
            this.Controls.Add(groupPreview);

            _picPreview = new PictureBox
            {
                Location = new Point(15, 22),
                Size = new Size(190, 190),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
            groupPreview.Controls.Add(_picPreview);

            y += 230;

            _lblProgress = new Label
            {
                Text = "就绪，请选择数据区域后点击「开始生成」",
                Location = new Point(left, y),
                AutoSize = true,
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            this.Controls.Add(_lblProgress);

            y += 22;

            _progressBar = new ProgressBar
            {
                Location = new Point(left, y),
                Size = new Size(groupWidth, 22),
                Minimum = 0,
                Maximum = 100,
                Style = ProgressBarStyle.Continuous
            };
            this.Controls.Add(_progressBar);

            y += 40;

            _btnStart = new Button
            {
                Text = "开始生成",
                Location = new Point(380, y),
                Size = new Size(120, 36),
                BackColor = Color.FromArgb(0, 122, 204),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
            };
            _btnStart.Click += async (s, e) => await BtnStart_Click();
            this.Controls.Add(_btnStart);

            _btnExit = new Button
            {
                Text = "退出",
                Location = new Point(510, y),
                Size = new Size(120, 36)
            };
            _btnExit.Click += (s, e) => Close();
            this.Controls.Add(_btnExit);

            var lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 585),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://videos.example/qrcode-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/qrcode-demo",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(lnkVideo);

            ScreenHelper.Adapt(this);
        }

        private void PickRange()
        {
            // The dialog is TopMost, so it is hidden while the user selects cells in Excel and
            // shown again afterwards.
            this.Hide();
            Thread.Sleep(150);

            try
            {
                _excelApp.Visible = true;
                SetForegroundWindow((IntPtr)_excelApp.Hwnd);

                // Type 8 makes Excel return a Range object. On Cancel it returns False instead, so
                // the cast yields null and the text box keeps its old address.
                var range = _excelApp.InputBox(
                    "请选择连续数据区域（每行数据将生成一个二维码）",
                    "选择区域",
                    _txtRange.Text,
                    Type: 8) as Excel.Range;

                if (range != null)
                {
                    // The address has no $ signs and no sheet name, for example "B2:D5", so it is
                    // later resolved against whichever sheet is active.
                    _txtRange.Text = range.Address[false, false, Excel.XlReferenceStyle.xlA1];
                }
            }
            catch { }

            // Runs even if the InputBox threw, because the catch above swallows everything.
            this.Show();
        }

        /// <summary>
        /// Previews only the first row of the range, joining its values the same way as the batch
        /// run. For example, the cells "ID7", empty and "Box" give "ID7 Box".
        /// </summary>
        private void PreviewQRCode()
        {
            if (string.IsNullOrWhiteSpace(_txtRange.Text))
            {
                MessageBox.Show("请先选择数据区域。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;

                var range = ws.Range[_txtRange.Text];
                if (range == null) return;

                int rowCount = range.Rows.Count;
                int colCount = range.Columns.Count;

                if (rowCount == 0 || colCount == 0) return;

                var sb = new StringBuilder();
                for (int c = 1; c <= colCount; c++)
                {
                    var cellRange = range.Cells[1, c] as Excel.Range;
                    // Empty cells have a null Value2 and are skipped, so they add no extra spaces.
                    // Numbers arrive as doubles and are formatted with ToString.
                    if (cellRange != null && cellRange.Value2 != null)
                    {
                        if (sb.Length > 0) sb.Append(" ");
                        sb.Append(cellRange.Value2.ToString());
                    }
                }

                string content = sb.ToString();
                if (string.IsNullOrWhiteSpace(content))
                {
                    _picPreview.Image = null;
                    MessageBox.Show("第一行数据为空，无法生成预览。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                int size = (int)_numSize.Value;
                string tempFile = GenerateQRCodeToTempFile(content, size);

                try
                {
                    using (var fs = new FileStream(tempFile, FileMode.Open, FileAccess.Read))
                    {
                        _picPreview.Image = Image.FromStream(fs);
                    }
                }
                finally
                {
                    // The temporary PNG is deleted even if loading fails. Any delete error is
                    // ignored.
                    try { File.Delete(tempFile); } catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"预览失败: {ex.Message}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads every cell value on the UI thread first. A worker task then renders the images
        /// while each Excel and control update is marshalled back through Invoke.
        /// </summary>
        private async Task BtnStart_Click()
        {
            if (_isGenerating) return;

            if (string.IsNullOrWhiteSpace(_txtRange.Text))
            {
                MessageBox.Show("请先选择数据区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Excel.Range range;
            try
            {
                var ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;
                range = ws.Range[_txtRange.Text];
            }
            catch
            {
                MessageBox.Show("区域地址无效，请重新选择。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (range == null)
            {
                MessageBox.Show("区域地址无效，请重新选择。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            int rowCount = range.Rows.Count;
            int colCount = range.Columns.Count;
            if (rowCount == 0 || colCount == 0)
            {
                MessageBox.Show("所选区域为空。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _isGenerating = true;
            SetControlsEnabled(false);

            _progressBar.Value = 0;
            // With Maximum equal to rowCount, setting Value to i + 1 fills the bar exactly on the
            // last row.
            _progressBar.Maximum = rowCount;
            _lblProgress.Text = $"准备生成，共 {rowCount} 行...";

            try
            {
                int size = (int)_numSize.Value;
                var ws = range.Worksheet;
                int startRow = range.Row;
                // Output goes to the first column past the range. For B2:D5, Column is 2 and
                // colCount is 3, so pictures go to column 5 (E), in rows 2 to 5.
                int startCol = range.Column + colCount;

                string[] rowDataList = new string[rowCount];
                for (int r = 0; r < rowCount; r++)
                {
                    var sb = new StringBuilder();
                    for (int c = 1; c <= colCount; c++)
                    {
                        var cellRange = range.Cells[r + 1, c] as Excel.Range;
                        if (cellRange != null && cellRange.Value2 != null)
                        {
                            if (sb.Length > 0) sb.Append(" ");
                            sb.Append(cellRange.Value2.ToString());
                        }
                    }
                    rowDataList[r] = sb.ToString();
                }

                int generatedCount = 0;
                // Only QR rendering and file deletion run on the worker thread. Invoke blocks
                // until the UI thread has run each action, so generatedCount is only touched on
                // the UI thread and is complete once the await returns.
                await Task.Run(() =>
                {
                    for (int i = 0; i < rowCount; i++)
                    {
                        string rowData = rowDataList[i];
                        if (string.IsNullOrWhiteSpace(rowData))
                        {
                            // Blank rows still advance the progress bar, but they get no picture.
                            Invoke(new Action(() =>
                            {
                                _progressBar.Value = i + 1;
                                _lblProgress.Text = $"正在生成... {i + 1}/{rowCount}（跳过空行）";
                            }));
                            continue;
                        }

                        string tempFile = GenerateQRCodeToTempFile(rowData, size);
                        Invoke(new Action(() =>
                        {
                            try
                            {
                                InsertQRCodeToCell(ws, startRow + i, startCol, tempFile, size);
                                // Reached only if the insert did not throw. A failed row is
                                // silently left out of the count.
                                generatedCount++;
                            }
                            catch { }
                        }));

                        try
                        {
                            // Safe to delete here because Invoke is synchronous, so AddPicture has
                            // already embedded the image from this file.
                            File.Delete(tempFile);
                        }
                        catch { }

                        Invoke(new Action(() =>
                        {
                            _progressBar.Value = i + 1;
                            _lblProgress.Text = $"正在生成... {i + 1}/{rowCount}";
                        }));
                    }
                });

                _lblProgress.Text = $"生成完成！共生成 {generatedCount} 个二维码";
                MessageBox.Show($"批量生成完成！共处理 {rowCount} 行数据，成功生成 {generatedCount} 个二维码。",
                    "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"生成失败: {ex.Message}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Re-enables the controls even after a failure. The Exit button is never disabled.
                _isGenerating = false;
                SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// Renders at 20 pixels per module with error-correction level M, then scales the bitmap to
        /// size by size. A GUID file name keeps files unique, and the caller must delete the
        /// returned file.
        /// </summary>
        private string GenerateQRCodeToTempFile(string content, int size)
        {
            using (var qrGenerator = new QRCodeGenerator())
            {
                using (var qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M))
                {
                    using (var qrCode = new QRCode(qrCodeData))
                    {
                        using (var qrBitmap = qrCode.GetGraphic(20))
                        {
                            using (var resized = new Bitmap(qrBitmap, new Size(size, size)))
                            {
                                string tempFile = Path.Combine(Path.GetTempPath(), $"qr_{Guid.NewGuid():N}.png");
                                resized.Save(tempFile, ImageFormat.Png);
                                return tempFile;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the requested size directly as the picture's width and height in points, with 4
        /// points of padding on each side. The target cell is enlarged if it is too small.
        /// </summary>
        private void InsertQRCodeToCell(Excel.Worksheet ws, int row, int col, string imagePath, int size)
        {
            var cell = ws.Cells[row, col] as Excel.Range;
            if (cell == null) return;

            double cellWidth = Convert.ToDouble(cell.Width);
            double cellHeight = Convert.ToDouble(cell.Height);
            const double padding = 4.0;
            double neededWidth = size + padding * 2;
            double neededHeight = size + padding * 2;

            if (cellWidth < neededWidth)
            {
                double currentColWidth = Convert.ToDouble(cell.ColumnWidth);
                // ColumnWidth is measured in character units rather than points, so it is scaled
                // by the point ratio. For example, a 48-point column with ColumnWidth 8.43 that
                // needs 158 points becomes about 8.43 × 158 / 48 ≈ 27.75.
                cell.ColumnWidth = currentColWidth * neededWidth / cellWidth;
            }
            if (cellHeight < neededHeight)
            {
                cell.RowHeight = neededHeight;
            }

            // The picture's top-left corner sits one padding inside the cell's top-left corner.
            float insertLeft = (float)(Convert.ToDouble(cell.Left) + padding);
            float insertTop = (float)(Convert.ToDouble(cell.Top) + padding);

            var pics = ws.Shapes;
            Type picsType = pics.GetType();

            // Calls AddPicture by late binding with (file, LinkToFile false, SaveWithDocument
            // true, left, top, width, height), so the image is embedded in the workbook.
            object picObj = picsType.InvokeMember("AddPicture",
                BindingFlags.InvokeMethod,
                null,
                pics,
                new object[] { imagePath, false, true, insertLeft, insertTop, (float)size, (float)size });

            Type picObjType = picObj.GetType();
            // Names the shape from its row and column, for example QR_R2_C5.
            picObjType.InvokeMember("Name",
                BindingFlags.SetProperty,
                null,
                picObj,
                new object[] { $"QR_R{row}_C{col}" });

            // With xlMove, the picture moves with its cell but is not resized with it.
            picObjType.InvokeMember("Placement",
                BindingFlags.SetProperty,
                null,
                picObj,
                new object[] { (int)Excel.XlPlacement.xlMove });
        }

        /// <summary>
        /// Toggles every input that could start or change a run. Exit stays available.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            _btnPickRange.Enabled = enabled;
            _numSize.Enabled = enabled;
            _btnPreview.Enabled = enabled;
            _btnStart.Enabled = enabled;
        }
    }
}
