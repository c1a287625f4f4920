/*
 * Lets the user pair source ranges with target start cells in Excel and copy the values of every
 * pair in one action. Each dialog row is a panel tied by index to a RegionCopyItem in
 * _regionItems, so the two lists are kept the same length and in the same order. Picking a source
 * snapshots the current selection's values into the item and shows a preview, while picking a
 * target stores only the selection's top-left cell. DoCopy then writes each complete item's
 * snapshot into the active workbook at its target and counts successes and failures per item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class MultiRegionCopyDialog : Form
    {
        private readonly Excel.Application _excelApp;
        private Panel _pnlRegions;
        private FlowLayoutPanel _flowRegions;
        private Button _btnAddRegion;
        private Button _btnDeleteRegion;
        private Button _btnConfirmCopy;
        private Button _btnCancel;

        /// <summary>
        /// One entry per dialog row. Index i matches _itemPanels[i] and that row's button handlers,
        /// so both lists may only grow or shrink at the end, and together.
        /// </summary>
        private readonly List<RegionCopyItem> _regionItems = new List<RegionCopyItem>();
        private readonly List<Panel> _itemPanels = new List<Panel>();

        public MultiRegionCopyDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            // The ten empty items must exist before InitializeComponent runs, because
            // BuildRegionItems, called from it, builds one panel per existing item.
            for (int i = 0; i < 10; i++)
                _regionItems.Add(new RegionCopyItem());
            InitializeComponent();
        }

        /// <summary>
        /// Lays out a fixed-size dialog with a scrolling region list, action buttons and a help
        /// link. TopMost keeps it above other windows while the user switches to Excel to select
        /// cells between clicks.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "多区域复制";
            this.ClientSize = new Size(860, 800);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.White;

            var lblTitle = new Label
            {
                Text = "选择多个源区域和目标位置，一键完成批量复制",
                Location = new Point(15, 10), AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 80, 140)
            };
            this.Controls.Add(lblTitle);

            var lblHint = new Label
            {
                Text = "（先在Excel中选中单元格区域，再点击「选取源」；目标位置只需选择起始单元格）",
                Location = new Point(15, 30), AutoSize = true,
                ForeColor = Color.Gray, Font = new Font("Microsoft YaHei UI", 8F)
            };
            this.Controls.Add(lblHint);

            _pnlRegions = new Panel
            {
                Location = new Point(10, 55), Size = new Size(840, 640),
                BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                AutoScroll = true
            };
            this.Controls.Add(_pnlRegions);

            _flowRegions = new FlowLayoutPanel
            {
                Location = new Point(0, 0), Size = new Size(820, 10),
                BackColor = Color.White, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoSize = true
            };
            _pnlRegions.Controls.Add(_flowRegions);

            BuildRegionItems();

            var pnlButtons = new Panel
            {
                Location = new Point(10, 705), Size = new Size(840, 45),
                BackColor = Color.White
            };
            this.Controls.Add(pnlButtons);

            _btnAddRegion = new Button
            {
                Text = "添加区域", Location = new Point(20, 5),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(80, 160, 220), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnAddRegion.FlatAppearance.BorderSize = 0;
            _btnAddRegion.Click += (s, e) => AddRegion();
            pnlButtons.Controls.Add(_btnAddRegion);

            _btnDeleteRegion = new Button
            {
                Text = "删除区域", Location = new Point(120, 5),
                Size = new Size(90, 30),
                BackColor = Color.FromArgb(200, 100, 100), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnDeleteRegion.FlatAppearance.BorderSize = 0;
            _btnDeleteRegion.Click += (s, e) => DeleteRegion();
            pnlButtons.Controls.Add(_btnDeleteRegion);

            _btnConfirmCopy = new Button
            {
                Text = "确认复制", Location = new Point(560, 3),
                Size = new Size(130, 34),
                BackColor = Color.FromArgb(0, 150, 100), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnConfirmCopy.FlatAppearance.BorderSize = 0;
            _btnConfirmCopy.Click += (s, e) => DoCopy();
            pnlButtons.Controls.Add(_btnConfirmCopy);

            _btnCancel = new Button
            {
                Text = "取消", Location = new Point(700, 3),
                Size = new Size(130, 34),
                BackColor = Color.FromArgb(160, 160, 160), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnCancel.FlatAppearance.BorderSize = 0;
            _btnCancel.Click += (s, e) => SafeClose();
            pnlButtons.Controls.Add(_btnCancel);

            var lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 760),
                Font = new Font("微软雅黑", 9f),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkVideo.LinkClicked += (sender, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://videos.example/multi-region-copy",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/multi-region-copy",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(lnkVideo);

            ScreenHelper.Adapt(this);
        }

        private void BuildRegionItems()
        {
            // Rebuilds every row from scratch and clears _itemPanels as well, so panel indexes
            // start again at zero and line up with _regionItems.
            _flowRegions.Controls.Clear();
            _itemPanels.Clear();
            for (int i = 0; i < _regionItems.Count; i++)
            {
                var pnl = CreateRegionItemPanel(i);
                _itemPanels.Add(pnl);
                _flowRegions.Controls.Add(pnl);
            }
        }

        /// <summary>
        /// Builds the row for _regionItems[index]. The first line holds the source and target
        /// address boxes with their pick buttons, and the second line holds a read-only preview
        /// grid and a size label.
        /// </summary>
        private Panel CreateRegionItemPanel(int index)
        {
            var panel = new Panel { Width = 800, Height = 140 };
            panel.BackColor = index % 2 == 0 ? Color.White : Color.FromArgb(248, 250, 252);

            var lblNum = new Label
            {
                Text = (index + 1).ToString() + ".",
                Location = new Point(8, 6), Width = 25,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 100, 160),
                TextAlign = ContentAlignment.MiddleRight
            };
            panel.Controls.Add(lblNum);

            // x1 is the top offset of the first line and x2 is the running left edge. Each step
            // adds the control's width plus a small gap, for example 280 + 4 after the source box.
            int x1 = 5, x2 = 38;
            var lbl1 = new Label { Text = "源区域：", Location = new Point(x2, x1 + 3), Width = 55, ForeColor = Color.FromArgb(60, 60, 60), Font = new Font("Microsoft YaHei UI", 8.5F) };
            panel.Controls.Add(lbl1);
            x2 += 55;

            var txtSource = new TextBox
            {
                Location = new Point(x2, x1), Width = 280, Height = 22,
                ReadOnly = true, BackColor = Color.FromArgb(245, 245, 245),
                Font = new Font("Consolas", 8.5F), ForeColor = Color.Gray,
                Text = _regionItems[index].SourceAddress
            };
            panel.Controls.Add(txtSource);
            x2 += 284;

            var btnPickSource = new Button
            {
                Text = "选取源", Location = new Point(x2, x1 - 1), Size = new Size(60, 24),
                BackColor = Color.FromArgb(100, 160, 220), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnPickSource.FlatAppearance.BorderSize = 0;
            // The handler is bound to this row's index, so it writes into the matching
            // _regionItems entry.
            int idx = index;
            btnPickSource.Click += (s, e) => PickSource(idx);
            panel.Controls.Add(btnPickSource);
            x2 += 72;

            var lbl2 = new Label { Text = "目标起始：", Location = new Point(x2, x1 + 3), Width = 65, ForeColor = Color.FromArgb(60, 60, 60), Font = new Font("Microsoft YaHei UI", 8.5F) };
            panel.Controls.Add(lbl2);
            x2 += 65;

            var txtTarget = new TextBox
            {
                Location = new Point(x2, x1), Width = 160, Height = 22, 
                ReadOnly = true, BackColor = Color.FromArgb(245, 245, 245),
                Font = new Font("Consolas", 8.5F), ForeColor = Color.Gray,
                Text = _regionItems[index].TargetAddress
            };
            panel.Controls.Add(txtTarget);
            x2 += 164;

            var btnPickTarget = new Button
            {
                Text = "选取目标", Location = new Point(x2, x1 - 1), Size = new Size(70, 24),
                BackColor = Color.FromArgb(80, 180, 120), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnPickTarget.FlatAppearance.BorderSize = 0;
            int idx2 = index;
            btnPickTarget.Click += (s, e) => PickTarget(idx2);
            panel.Controls.Add(btnPickTarget);

            int y2 = 36, x3 = 12;
            var lblPreview = new Label { Text = "数据预览：", Location = new Point(x3, y2 + 6), AutoSize = true, ForeColor = Color.FromArgb(80, 80, 80), Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold) };
            panel.Controls.Add(lblPreview);
            x3 += 75;

            // The grid is preview only: editing, adding rows and resizing are switched off, and
            // headers are hidden so only cell values show.
            var dgvPreview = new DataGridView
            {
                Location = new Point(x3, y2), Width = 350, Height = 92,
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, AllowUserToResizeColumns = false,
                RowHeadersVisible = false, ColumnHeadersVisible = false,
                ScrollBars = ScrollBars.Vertical, BackgroundColor = Color.White,
                GridColor = Color.FromArgb(200, 200, 200), BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Microsoft YaHei UI", 8F),
                RowTemplate = { Height = 18 },
                DefaultCellStyle = { BackColor = Color.White, ForeColor = Color.FromArgb(60, 60, 60), SelectionBackColor = Color.FromArgb(200, 220, 240), SelectionForeColor = Color.FromArgb(60, 60, 60) }
            };
            panel.Controls.Add(dgvPreview);
            x3 += 362;

            var lblSize = new Label { Location = new Point(x3, y2 + 6), AutoSize = true, ForeColor = Color.FromArgb(120, 120, 120), Font = new Font("Microsoft YaHei UI", 8F), Text = "" };
            panel.Controls.Add(lblSize);

            // Storing the row's controls in Tag lets the pick methods reach them through
            // _itemPanels[index] without searching the panel's children.
            panel.Tag = new RegionPanelTag(txtSource, txtTarget, dgvPreview, lblSize);
            return panel;
        }

        /// <summary>
        /// Shows at most maxRows × maxCols cells of a 1-based Excel value array and reports the
        /// full size. With a 20×7 array and limits of 8 and 5, the grid gets 5 columns and 8 rows,
        /// while sizeInfo still gives 20 by 7. A null array leaves the grid empty and sizeInfo
        /// blank.
        /// </summary>
        private void FillPreviewGrid(DataGridView dgv, object[,] data, int maxRows, int maxCols, out string sizeInfo)
        {
            dgv.Columns.Clear();
            dgv.Rows.Clear();

            if (data == null)
            {
                sizeInfo = "";
                return;
            }

            int rows = data.GetLength(0);
            int cols = data.GetLength(1);
            sizeInfo = rows.ToString() + "行×" + cols.ToString() + "列";

            int displayCols = Math.Min(cols, maxCols);
            int displayRows = Math.Min(rows, maxRows);

            // The loops start at 1 because Excel range value arrays are 1-based in both
            // dimensions. Grid cells are 0-based, hence c - 1.
            for (int c = 1; c <= displayCols; c++)
            {
                int idx = dgv.Columns.Add("col" + c.ToString(), "");
                dgv.Columns[idx].Width = 75;
            }

            for (int r = 1; r <= displayRows; r++)
            {
                int rowIdx = dgv.Rows.Add();
                for (int c = 1; c <= displayCols; c++)
                {
                    var cellVal = data[r, c];
                    var cell = dgv[c - 1, rowIdx];
                    // Numbers are shown right-aligned, with thousands separators and at most two
                    // decimals, so 1234.567 becomes 1,234.57. All other values, including strings
                    // and dates, are shown as they are and left-aligned.
                    if (cellVal != null && IsNumericType(cellVal))
                    {
                        var num = Convert.ToDouble(cellVal);
                        cell.Value = num.ToString("#,##0.##");
                        cell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                    }
                    else
                    {
                        cell.Value = cellVal;
                        cell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only for the built-in integer, floating-point and decimal type codes.
        /// Booleans, dates, strings and null give false.
        /// </summary>
        private bool IsNumericType(object value)
        {
            if (value == null) return false;
            var t = Type.GetTypeCode(value.GetType());
            return t == TypeCode.Byte || t == TypeCode.SByte
                || t == TypeCode.Int16 || t == TypeCode.UInt16
                || t == TypeCode.Int32 || t == TypeCode.UInt32
                || t == TypeCode.Int64 || t == TypeCode.UInt64
                || t == TypeCode.Single || t == TypeCode.Double
                || t == TypeCode.Decimal;
        }

        private string GetColumnLetter(int colNum)
        {
            string result = "";
            while (colNum > 0)
            {
                int mod = (colNum - 1) % 26;
                result = Convert.ToChar(65 + mod) + result;
                colNum = (colNum - 1) / 26;
            }
            return result;
        }

        /// <summary>
        /// Snapshots the current selection into item index: its address with the sheet name, its
        /// size and its values. The values are copied now, so DoCopy does not see later edits to
        /// the source cells unless the source is picked again.
        /// </summary>
        private void PickSource(int index)
        {
            try
            {
                // The selection is not always a range (for example a chart), and then the cast
                // gives null and the user is asked to select cells.
                var sel = _excelApp.Selection as Excel.Range;
                if (sel == null || sel.Cells.Count == 0)
                {
                    MessageBox.Show("请先在 Excel 中选择源数据区域，再点击「选取源」。",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var ws = sel.Worksheet;
                // get_Address(false, false) gives a relative address such as B2:D6, and the sheet
                // name is put in front of it, as in Sheet1!B2:D6.
                string addr = sel.get_Address(false, false) as string;
                string fullAddr = ws.Name + "!" + addr;

                _regionItems[index].SourceAddress = fullAddr;
                _regionItems[index].SourceSheetName = ws.Name;
                _regionItems[index].SourceRows = sel.Rows.Count;
                _regionItems[index].SourceCols = sel.Columns.Count;
                // For a single-cell selection Excel returns a scalar rather than an array, so this
                // cast yields null and DoCopy later skips the item.
                _regionItems[index].SourceData = sel.get_Value() as object[,];

                var pnl = _itemPanels[index];
                var tag = (RegionPanelTag)pnl.Tag;
                tag.SourceTextBox.Text = fullAddr;

                string sizeInfo;
                FillPreviewGrid(tag.PreviewGrid, _regionItems[index].SourceData, 8, 5, out sizeInfo);
                tag.SizeLabel.Text = sizeInfo;
            }
            catch (Exception ex)
            {
                // A COM or cast failure is shown in a message box, and the item keeps whatever
                // fields were set before the failure.
                MessageBox.Show("选取源区域失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Records only the top-left cell of the current selection as item index's target, because
        /// the copy size comes from the source. Selecting C3:F9 stores just C3 with its sheet name.
        /// </summary>
        private void PickTarget(int index)
        {
            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                if (sel == null || sel.Cells.Count == 0)
                {
                    MessageBox.Show("请先在 Excel 中选择目标起始单元格，再点击「选取目标」。\n（目标位置只需选择一个单元格作为复制的起始左上角）",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var cell = sel.Cells[1, 1] as Excel.Range;
                var ws = cell.Worksheet;
                string addr = cell.get_Address(false, false) as string;
                string fullAddr = ws.Name + "!" + addr;

                _regionItems[index].TargetAddress = fullAddr;

                var pnl = _itemPanels[index];
                var tag = (RegionPanelTag)pnl.Tag;
                tag.TargetTextBox.Text = fullAddr;
            }
            catch (Exception ex)
            {
                MessageBox.Show("选取目标位置失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends an empty item and its panel at the end, which keeps both lists aligned, then
        /// scrolls the new row into view.
        /// </summary>
        private void AddRegion()
        {
            _regionItems.Add(new RegionCopyItem());
            var pnl = CreateRegionItemPanel(_regionItems.Count - 1);
            _itemPanels.Add(pnl);
            _flowRegions.Controls.Add(pnl);
            _flowRegions.ScrollControlIntoView(pnl);
        }

        /// <summary>
        /// Always removes the last row, not a chosen one, and never goes below one row.
        /// </summary>
        private void DeleteRegion()
        {
            if (_regionItems.Count <= 1)
            {
                MessageBox.Show("至少保留一个区域项。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _regionItems.RemoveAt(_regionItems.Count - 1);

            if (_itemPanels.Count > 0)
            {
                var pnl = _itemPanels[_itemPanels.Count - 1];
                _itemPanels.RemoveAt(_itemPanels.Count - 1);
                _flowRegions.Controls.Remove(pnl);
                pnl.Dispose();
            }
        }

        /// <summary>
        /// Writes each complete item's value snapshot into the active workbook. An item is complete
        /// only when it has a source address, a target address and non-null data. Incomplete items
        /// are skipped and are not counted as failures.
        /// </summary>
        private void DoCopy()
        {
            try
            {
                // The first pass only checks that at least one item is complete, so the user gets
                // a prompt instead of a result of zero copies.
                int validCount = 0;
                for (int i = 0; i < _regionItems.Count; i++)
                {
                    if (!string.IsNullOrEmpty(_regionItems[i].SourceAddress) &&
                        !string.IsNullOrEmpty(_regionItems[i].TargetAddress) &&
                        _regionItems[i].SourceData != null)
                        validCount++;
                }

                if (validCount == 0)
                {
                    MessageBox.Show("请至少配置一对有效的源区域和目标位置。",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var wb = _excelApp.ActiveWorkbook;
                if (wb == null)
                {
                    MessageBox.Show("没有打开的工作簿。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Screen updating is turned off for the writes. The saved setting is restored
                // before the result message and again in finally in case something throws.
                bool screenUpdating = _excelApp.ScreenUpdating;
                _excelApp.ScreenUpdating = false;

                try
                {
                    int successCount = 0;
                    int failCount = 0;

                    for (int i = 0; i < _regionItems.Count; i++)
                    {
                        var item = _regionItems[i];
                        if (string.IsNullOrEmpty(item.SourceAddress) ||
                            string.IsNullOrEmpty(item.TargetAddress) ||
                            item.SourceData == null) continue;

                        try
                        {
                            // The target is stored as sheet!cell and is split at the first '!'
                            // into the sheet name and the cell address.
                            int sepIndex = item.TargetAddress.IndexOf('!');
                            if (sepIndex < 0) continue;
                            string tgtSheetName = item.TargetAddress.Substring(0, sepIndex);
                            string tgtAddr = item.TargetAddress.Substring(sepIndex + 1);

                            Excel.Worksheet tgtSheet = null;
                            // The sheet is looked up by name in the workbook that is active now,
                            // not the one active when the target was picked. No match counts as a
                            // failure.
                            foreach (Excel.Worksheet ws in wb.Worksheets)
                            {
                                if (ws.Name == tgtSheetName)
                                {
                                    tgtSheet = ws;
                                    break;
                                }
                            }

                            if (tgtSheet == null)
                            {
                                failCount++;
                                continue;
                            }

                            var tgtStart = tgtSheet.get_Range(tgtAddr) as Excel.Range;
                            int r1 = tgtStart.Row;
                            int c1 = tgtStart.Column;

                            // The target block has the source's size and starts at the target
                            // cell, so a 3×4 source with target B5 fills B5:E7.
                            var tgtRange = tgtSheet.get_Range(
                                tgtSheet.Cells[r1, c1],
                                tgtSheet.Cells[r1 + item.SourceRows - 1, c1 + item.SourceCols - 1]);
                            // Only values are written, in one 2D array assignment, so the source's
                            // formats and formulas are not carried over.
                            tgtRange.set_Value(Type.Missing, item.SourceData);

                            successCount++;
                        }
                        catch
                        {
                            failCount++;
                        }
                    }

                    _excelApp.ScreenUpdating = screenUpdating;
                    MessageBox.Show(
                        "复制完成！成功 " + successCount.ToString() + " 个区域，失败 " + failCount.ToString() + " 个。",
                        "复制结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                finally
                {
                    _excelApp.ScreenUpdating = screenUpdating;
                }
            }
            catch (Exception ex)
            {
                // An error outside the per-item loop, such as while reading ActiveWorkbook, ends
                // the whole copy with an error message.
                MessageBox.Show("复制失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Closes the dialog from the cancel button. TopMost is cleared first, the form is disposed
        /// if Close throws, and every exception is swallowed.
        /// </summary>
        private void SafeClose()
        {
            try
            {
                if (this.IsDisposed) return;
                this.TopMost = false;
                try
                {
                    this.Close();
                }
                catch
                {
                    try { this.Dispose(); } catch { }
                }
            }
            catch
            {
                try { this.Dispose(); } catch { }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                // TopMost is cleared before the base handler runs. If that handler throws,
                // resetting Cancel lets the close go ahead.
                this.TopMost = false;
                base.OnFormClosing(e);
            }
            catch
            {
                e.Cancel = false;
            }
        }
    }
}
