/*
 * Supplies the shared building blocks for the contract screens: rounded white card panels, dark
 * custom header strips for grids, grid column setup, automatic column widths and toolbar widgets.
 * ConfigureGrid adds a row-number column plus the caller's bound text columns. SetGridData then
 * binds data and posts ApplyAutoFitColumns to the UI message queue, which measures text and fixes
 * each column's Width. When CreateCardPanel receives a raw ModernDataGridView, it calls
 * AddGridWithHeader, which hides the built-in headers and draws a label strip instead. That
 * strip's widths follow the grid's column widths through grid events, so they update whenever
 * auto-fit sets a Width. Colours come from ContractPrimaryDark and ThemeColors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.合同管理系统.Forms
{
    public partial class ContractSystemForm : Form
    {
        #region UI Components

        /// <summary>
        /// Builds a white card with a 38px title strip above the content. The strip is always added
        /// last because WinForms docks the last-added control first, so the Top header claims its
        /// space before the Fill content takes the rest.
        /// </summary>
        private Panel CreateCardPanel(string title, Control contentControl)
        {
            Panel cardPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0), // 🔥 修复：不要内边距！
                BackColor = Color.White,
                Margin = new Padding(0, 0, 10, 0)
            };

            // Paints an 8px-radius rounded rectangle filled white and outlined in BorderLight. The
            // rectangle is Width-1 by Height-1 so the right and bottom pen strokes stay inside the
            // client area instead of being clipped.
            cardPanel.Paint += (s, e) =>
            {
                Rectangle rect = new Rectangle(0, 0, cardPanel.Width - 1, cardPanel.Height - 1);
                using (GraphicsPath path = RoundedRect(rect, 8))
                using (SolidBrush brush = new SolidBrush(Color.White))
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(brush, path);
                    using (Pen pen = new Pen(ThemeColors.BorderLight))
                    {
                        e.Graphics.DrawPath(pen, path);
                    }
                }
            };

            Panel headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 38,
                BackColor = Color.White,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // The title label uses a fixed position rather than docking: it sits 15px in and 8px
            // down inside the 38px strip.
            Label titleLabel = new Label
            {
                Text = title,
                Font = new Font("微软雅黑", 11F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                AutoSize = true,
                Location = new Point(15, 8)
            };
            headerPanel.Controls.Add(titleLabel);

            // A raw grid goes through AddGridWithHeader, which adds the grid and then its
            // column-header strip; the title strip is added after both. The resulting docking
            // order is title strip on top, then the column-header strip, then the grid filling the
            // remainder.
            if (contentControl is ModernDataGridView gridRaw)
            {
                AddGridWithHeader(cardPanel, gridRaw);
                cardPanel.Controls.Add(headerPanel); // header 放最上
            }
            else if (contentControl is GridWithHeader grid)
            {
                // GridWithHeader already carries its own header, so it is only docked to fill the
                // card below the title.
                contentControl.Dock = DockStyle.Fill;
                cardPanel.Controls.Add(contentControl);
                cardPanel.Controls.Add(headerPanel);
            }
            else
            {
                // Any other control has margin and padding zeroed so it sits flush against the
                // card edges and the title strip.
                contentControl.Dock = DockStyle.Fill;
                contentControl.Margin = new Padding(0); // 🔥 强制无边距
                contentControl.Padding = new Padding(0);
                cardPanel.Controls.Add(contentControl);
                cardPanel.Controls.Add(headerPanel);
            }

            return cardPanel;
        }

        private Panel CreateGridHeaderPanel(ModernDataGridView grid)
        {
            // Returns a 40px dark strip with one centred white label per visible grid column. With
            // no visible columns it returns the strip empty, without a table.
            Panel panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = ContractPrimaryDark,
                Padding = new Padding(0, 0, 4, 0)
            };

            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = ContractPrimaryDark
            };

            // 统计可见列数
            int visibleCount = 0;
            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (col.Visible) visibleCount++;
            }

            if (visibleCount == 0)
            {
                return panel;
            }

            // The column count is set before any labels are placed, so each label can be put at
            // (idx, 0) directly.
            table.ColumnCount = visibleCount;

            int idx = 0;
            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (!col.Visible) continue;

                // Every visible column gets an equal percentage: with 4 visible columns each gets
                // 25%, regardless of the grid's real column widths.
                table.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(SizeType.Percent, 100f / visibleCount));

                Label lbl = new Label
                {
                    Text = col.HeaderText,
                    Dock = DockStyle.Fill,
                    ForeColor = Color.White,
                    Font = new Font("微软雅黑", 9F, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Padding = new Padding(4, 0, 4, 0)
                };

                table.Controls.Add(lbl, idx, 0);
                idx++;
            }

            panel.Controls.Add(table);
            return panel;
        }
        /// <summary>
        /// 构建自定义表头（合同系统专用）
        /// </summary>
        private Panel BuildCustomHeader(ModernDataGridView grid)
        {
            // Works like CreateGridHeaderPanel but covers two extra cases: with zero visible
            // columns it shows a yellow warning label instead, and a null HeaderText becomes an
            // empty string.
            var panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = ContractPrimaryDark
            };

            int visibleCount = 0;

            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (col.Visible) visibleCount++;
            }

            if (visibleCount == 0)
            {
                var emptyLabel = new Label
                {
                    Text = "⚠ 暂无列定义",
                    Dock = DockStyle.Fill,
                    ForeColor = Color.Yellow,
                    Font = new Font("微软雅黑", 10, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                panel.Controls.Add(emptyLabel);
                return panel;
            }

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = ContractPrimaryDark,
                ColumnCount = visibleCount
            };

            // The share is computed once. For example, 3 visible columns give 33.33% each, and the
            // same value is reused for every ColumnStyle.
            float fillWeightPerColumn = 100f / visibleCount;
            int idx = 0;

            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (!col.Visible) continue;

                layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(SizeType.Percent, fillWeightPerColumn));

                var hLbl = new Label
                {
                    Text = col.HeaderText ?? "",
                    Dock = DockStyle.Fill,
                    ForeColor = Color.White,
                    Font = new Font("微软雅黑", 9, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Padding = new Padding(4, 0, 4, 0)
                };

                layout.Controls.Add(hLbl, idx, 0);
                idx++;
            }
            panel.Controls.Add(layout);
            return panel;
        }

        private void AddGridWithHeader(Panel parentPanel, ModernDataGridView grid)
        {
            // Hides the grid's own column and row headers because the 40px label strip built below
            // replaces them. Docking Fill with no border lets the grid sit directly under the
            // strip.
            grid.ColumnHeadersVisible = false;
            grid.ColumnHeadersHeight = 4;
            grid.RowHeadersVisible = false;
            grid.Margin = new Padding(0);
            grid.Padding = new Padding(0);
            grid.Dock = DockStyle.Fill;
            grid.BorderStyle = BorderStyle.None;

            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = ContractPrimaryDark,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // Outlines the whole strip in GridLine colour. Each label also outlines itself, so the
            // strip shows cell lines between headers that match the grid.
            headerPanel.Paint += (s, e) =>
            {
                using (Pen borderPen = new Pen(ThemeColors.GridLine))
                {
                    Rectangle borderRect = new Rectangle(0, 0, headerPanel.Width - 1, headerPanel.Height - 1);
                    e.Graphics.DrawRectangle(borderPen, borderRect);
                }
            };

            // 🔥🔥🔥 根治：自定义表头列数和宽度动态同步 🔥🔥🔥
            System.Windows.Forms.TableLayoutPanel layout = null;
            int visibleCount = 0;
            foreach (DataGridViewColumn col in grid.Columns)
            {
                if (col.Visible) visibleCount++;
            }

            // With no visible columns the strip stays empty, and none of the width-sync handlers
            // are attached.
            if (visibleCount > 0)
            {
                layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    BackColor = ContractPrimaryDark,
                    ColumnCount = visibleCount,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };

                int idx = 0;
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    if (!col.Visible) continue;

                    // These equal percentage widths apply only until syncHeaderWidths first runs,
                    // which replaces them with pixel widths.
                    layout.ColumnStyles.Add(
                        new System.Windows.Forms.ColumnStyle(SizeType.Percent, (100f / visibleCount))
                    );

                    var hLbl = new Label
                    {
                        Text = col.HeaderText ?? "",
                        Dock = DockStyle.Fill,
                        ForeColor = Color.White,
                        Font = new Font("微软雅黑", 9, FontStyle.Bold),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Padding = new Padding(4, 0, 4, 0),
                        Margin = new Padding(0)
                    };
                    // Each header label draws its own GridLine border at Width-1 by Height-1,
                    // giving cell-like separators.
                    hLbl.Paint += (s, e) =>
                    {
                        using (Pen p = new Pen(ThemeColors.GridLine))
                        {
                            Rectangle rect = new Rectangle(0, 0, hLbl.Width - 1, hLbl.Height - 1);
                            e.Graphics.DrawRectangle(p, rect);
                        }
                    };
                    layout.Controls.Add(hLbl, idx, 0);
                    idx++;
                }

                headerPanel.Controls.Add(layout);

                // Replaces all ColumnStyles with Absolute pixel widths taken from each visible
                // column's Width, falling back to 100px for a width of 0 or less. For example,
                // grid widths 45, 120 and 90 become header styles of 45px, 120px and 90px, so
                // label i lines up with grid column i. SuspendLayout/ResumeLayout makes the table
                // re-layout once after all styles are swapped, not once per style.
                Action syncHeaderWidths = () =>
                {
                    if (layout == null) return;
                    layout.SuspendLayout();
                    layout.ColumnStyles.Clear();

                    int newVisibleCount = 0;
                    foreach (DataGridViewColumn col in grid.Columns)
                    {
                        if (col.Visible)
                        {
                            float width = col.Width > 0 ? col.Width : 100;
                            layout.ColumnStyles.Add(
                                new System.Windows.Forms.ColumnStyle(SizeType.Absolute, width)
                            );
                            newVisibleCount++;
                        }
                    }

                    layout.ResumeLayout();
                };

                // Re-syncs the header when any column width changes (including the widths
                // ApplyAutoFitColumns sets), when the grid resizes and when its handle is created.
                // Handle creation also forces the built-in headers hidden again.
                grid.ColumnWidthChanged += (s, e) => syncHeaderWidths();
                grid.SizeChanged += (s, e) => syncHeaderWidths();
                grid.HandleCreated += (s, e) =>
                {
                    grid.ColumnHeadersVisible = false;
                    syncHeaderWidths();
                };
            }

            // The grid is added before the header strip, so the strip docks to the top first and
            // the grid fills the space beneath it.
            parentPanel.Controls.Add(grid);
            parentPanel.Controls.Add(headerPanel);
        }

        /// <summary>
        /// 配置ModernDataGridView的列
        /// </summary>
        private void ConfigureGrid(ModernDataGridView grid, params Tuple<string, string>[] columns)
        {
            // AutoGenerateColumns is off, so only the columns added here appear after binding. The
            // grid is read-only with whole-row selection, and both scrollbars are allowed for
            // overflow from ApplyAutoFitColumns.
            grid.AutoGenerateColumns = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.ReadOnly = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.ScrollBars = ScrollBars.Both;

            // ✅ 列头高度 40px，必须保留（不再最小化）
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // DisableResizing keeps the header at exactly 40px instead of letting it auto-size to
            // its text.
            grid.ColumnHeadersHeight = 40;

            // Header BackColor only takes effect when visual styles are turned off for headers.
            // Without this line, the dark header colour would be ignored.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = ContractPrimaryDark;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("微软雅黑", 9F, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;

            // 🔥 关键：列配置统一使用 SuspendLayout/ResumeLayout 包裹
            grid.SuspendLayout();

            // 添加序号列
            var rowNoCol = new DataGridViewTextBoxColumn
            {
                Name = "RowNo",
                HeaderText = "序号",
                DataPropertyName = null,
                Width = 50,
                FillWeight = 1
            };
            // RowNo has no DataPropertyName, so binding never fills its cells. Its FillWeight of 1
            // only matters in Fill mode, and that mode is switched off below.
            grid.Columns.Add(rowNoCol);

            // 添加数据列
            foreach (var colConfig in columns)
            {
                // Each tuple's Item1 serves as both the column Name and the bound property name,
                // and Item2 is the visible header text. ApplyAutoFitColumns later looks cells up
                // by that Name.
                var column = new DataGridViewTextBoxColumn
                {
                    Name = colConfig.Item1,
                    HeaderText = colConfig.Item2,
                    DataPropertyName = colConfig.Item1,
                    FillWeight = 100f  // 初始权重均等，让 ApplyAutoFitColumns 后续动态分配
                };
                grid.Columns.Add(column);
            }

            // 禁用自动填充列宽，后续调用 ApplyAutoFitColumns 手动计算
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

            // 设置列样式
            rowNoCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            rowNoCol.HeaderCell.Style.BackColor = ContractPrimaryDark;
            rowNoCol.HeaderCell.Style.ForeColor = Color.White;
            rowNoCol.HeaderCell.Style.Font = new Font("微软雅黑", 9F, FontStyle.Bold);
            rowNoCol.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // Applies the same centred alignment and dark bold header styling to every column,
            // including RowNo, so no header falls back to the default look.
            foreach (DataGridViewColumn col in grid.Columns)
            {
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.HeaderCell.Style.BackColor = ContractPrimaryDark;
                col.HeaderCell.Style.ForeColor = Color.White;
                col.HeaderCell.Style.Font = new Font("微软雅黑", 9F, FontStyle.Bold);
                col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }

            grid.ResumeLayout();
        }

        private void ApplyAutoFitColumns(ModernDataGridView grid)
        {
            // Returns at once when there is no grid or no columns, so no callback is queued.
            if (grid == null || grid.Columns.Count == 0) return;

            // 🔥 延迟到控件句柄就绪后执行，避免初始布局时宽度计算不准
            grid.BeginInvoke((Delegate)new Action(() =>
            {
                // The body runs later on the UI thread, after the current binding and layout pass.
                // BeginInvoke needs the grid's window handle to exist. The grid may be disposed
                // before the callback runs, hence the check.
                if (grid.IsDisposed) return;

                using (Graphics g = grid.CreateGraphics())
                {
                    Font font = new Font("微软雅黑", 9F);
                    Font headerFont = new Font("微软雅黑", 9F, FontStyle.Bold);
                    Dictionary<string, int> columnWidths = new Dictionary<string, int>();
                    int totalRequired = 0;

                    // 计算每列的理想宽度
                    foreach (DataGridViewColumn col in grid.Columns)
                    {
                        if (!col.Visible)
                            continue;

                        // The row-number column always gets a fixed 45px without measuring.
                        if (col.Name == "RowNo")
                        {
                            columnWidths[col.Name] = 45;
                            totalRequired += 45;
                            continue;
                        }

                        string header = col.HeaderText ?? "";
                        SizeF headerSize = g.MeasureString(header, headerFont);
                        // Starts with the bold header text width plus 20px padding. For example, a
                        // header measuring 38.2px gives 39 + 20 = 59.
                        int maxWidth = (int)Math.Ceiling(headerSize.Width) + 20;

                        // Only the first 50 rows are measured, which bounds the cost on large data
                        // sets. Wider text further down is not considered.
                        int sampleCount = Math.Min(grid.Rows.Count, 50);
                        for (int i = 0; i < sampleCount; i++)
                        {
                            string cellValue = grid.Rows[i].Cells[col.Name].Value?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(cellValue))
                            {
                                SizeF valueSize = g.MeasureString(cellValue, font);
                                int valueWidth = (int)Math.Ceiling(valueSize.Width) + 20;
                                if (valueWidth > maxWidth)
                                    maxWidth = valueWidth;
                            }
                        }

                        // Clamps each column to 60..150px. For example, a measured 151 becomes
                        // 150, and 59 becomes 60.
                        maxWidth = Math.Max(60, Math.Min(maxWidth, 150));
                        columnWidths[col.Name] = maxWidth;
                        totalRequired += maxWidth;
                    }

                    // 根据实际宽度动态调整
                    int availableWidth = grid.ClientSize.Width - 2;

                    // Columns are widened only when the total needed is smaller than the available
                    // width. If the total is larger, the measured widths stay as they are and the
                    // horizontal scrollbar takes the overflow.
                    if (totalRequired < availableWidth && totalRequired > 0)
                    {
                        double ratio = (double)availableWidth / totalRequired;
                        int finalTotal = 0;

                        foreach (var key in columnWidths.Keys.ToList())
                        {
                            // Scales each width by the ratio and caps it at 200. For example, with
                            // RowNo 45, A 100 and B 150 (total 295) and 598 available, the ratio
                            // is about 2.027, giving 91, 200 and 200 for a total of 491.
                            int newWidth = (int)(columnWidths[key] * ratio);
                            newWidth = Math.Min(newWidth, 200);
                            columnWidths[key] = newWidth;
                            finalTotal += newWidth;
                        }

                        if (finalTotal < availableWidth)
                        {
                            // Leftover space goes to the last key enumerated, still capped at 200.
                            // In the example, B would become min(200 + 107, 200) = 200, so the
                            // columns stay 107px short of the grid width.
                            string lastKey = columnWidths.Keys.LastOrDefault();
                            if (lastKey != null)
                            {
                                int remaining = availableWidth - finalTotal;
                                columnWidths[lastKey] = Math.Min(columnWidths[lastKey] + remaining, 200);
                            }
                        }
                    }

                    // 锁定列宽
                    foreach (DataGridViewColumn col in grid.Columns)
                    {
                        if (col.Visible && columnWidths.ContainsKey(col.Name))
                        {
                            // Setting Width raises ColumnWidthChanged, which makes
                            // AddGridWithHeader's header strip resize to match.
                            col.Width = columnWidths[col.Name];
                        }
                    }
                }
            }));
        }

        private void SetGridData(ModernDataGridView grid, object data)
        {
            // Binding happens first so that the auto-fit callback can sample the new rows' values.
            grid.DataSource = data;
            ApplyAutoFitColumns(grid);
        }

        // 🔥🔥🔥 根治入口：重载方法，处理 GridWithHeader 的自定义表头 🔥🔥🔥
        private void SetGridData(GridWithHeader grid, object data)
        {
            // Binds through the wrapper, then auto-fits the inner grid. The header refresh is
            // posted after ApplyAutoFitColumns posts its own callback, so it runs once the new
            // column widths are in place.
            grid.DataSource = data;
            // 先对内部的 grid 进行列宽自适应计算
            ApplyAutoFitColumns(grid.Grid);
            
            // 🔥 关键修复：使用 BeginInvoke 确保在第二帧布局完成后强制重绘表头
            // 这样自定义表头的列宽就能跟上自适应计算出来的最新宽度，从而保证列间距统一一致
            grid.BeginInvoke((System.Delegate)new System.Action(() =>
            {
                // The wrapper may be disposed before the posted refresh runs, so the refresh is
                // skipped in that case.
                if (!grid.IsDisposed)
                {
                    grid.RefreshHeader();
                }
            }));
        }

        // 显示轻量级提示
        private void ShowToast(string message)
        {
            // Shows a modal message box that blocks until the user clicks OK, not a transient
            // popup.
            MessageBox.Show(
                message,
                "提示",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        // 创建统一工具栏面板
        private FlowLayoutPanel CreateToolbarPanel()
        {
            // Builds a 50px white strip that lays controls out left to right without wrapping.
            // AutoScroll adds a scrollbar instead when they overflow the width.
            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.White,
                Padding = new Padding(10, 8, 10, 8),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = true
            };

            // 工具栏底部分隔线
            toolbar.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(ThemeColors.BorderLight))
                {
                    // Draws a one-pixel separator along the bottom edge (y = Height-1) so it stays
                    // inside the client area.
                    e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
                }
            };

            return toolbar;
        }

        // 添加工具栏按钮的统一方法
        private void AddToolbarButton(FlowLayoutPanel toolbar, string text, ModernButton.ButtonStyle style, EventHandler onClick)
        {
            // Creates a fixed 80x32 button with an 8px gap to its right. The caller's handler is
            // wired directly to Click, and the button is appended after any existing toolbar
            // controls.
            ModernButton btn = new ModernButton
            {
                Text = text,
                Style = style,
                Size = new Size(80, 32),
                Font = new Font("微软雅黑", 9F),
                Margin = new Padding(0, 0, 8, 0)
            };
            btn.Click += onClick;
            toolbar.Controls.Add(btn);
        }

        // 添加工具栏控件的统一方法
        private void AddToolbarControl(FlowLayoutPanel toolbar, Control control)
        {
            // Overwrites any margin the caller set, giving a 4px top offset and 8px right gap to
            // match the text box and combo box factories.
            control.Margin = new Padding(0, 4, 8, 0);
            toolbar.Controls.Add(control);
        }

        // 创建标签
        private Label CreateToolbarLabel(string text)
        {
            // The label is offset 8px from the top, lower than the 4px used by text boxes and
            // combo boxes, with a 4px gap before the next control.
            return new Label
            {
                Text = text,
                Font = new Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextPrimary,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 8, 4, 0)
            };
        }

        // 创建文本框
        private TextBox CreateToolbarTextBox(int width = 150)
        {
            // Returns a text box 150px wide by default, with a flat single-line border and the
            // standard toolbar margin.
            return new TextBox
            {
                Width = width,
                Font = new Font("微软雅黑", 9F),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 4, 8, 0)
            };
        }

        // 创建下拉框
        private ComboBox CreateToolbarComboBox(int width = 120)
        {
            // DropDownList lets the user pick only from the listed items; no free text can be
            // typed.
            return new ComboBox
            {
                Width = width,
                Font = new Font("微软雅黑", 9F),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 4, 8, 0)
            };
        }
        #endregion
    }
}
