/*
 * Shows a dialog that breaks an Excel formula into rows of operator, function and cell-reference
 * steps, each with a Chinese explanation and a value that the host Excel application computes. The
 * formula comes from the text box, or from the single selected cell when the dialog loads or the
 * box is empty. FormulaTranslateDialog hands it to FormulaParser.Parse, then fills and wraps the
 * grid from the returned ParseStep list. FormulaParser walks the text recursively: it splits first
 * at the lowest-priority top-level operator, then at function calls, and asks
 * Excel.Application.Evaluate for most of the values it shows. The export button copies the grid
 * rows into a new workbook with formatting.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Fixed-size, always-on-top window whose controls are all created in code by
    /// InitializeComponent. It keeps no parse state besides the controls and the Excel handle, so
    /// the grid itself holds the last result, and ExportResults reads that result back from it.
    /// </summary>
    public class FormulaTranslateDialog : Form
    {
        /// <summary>
        /// Host Excel instance, used to read the selection, to evaluate formula fragments through
        /// FormulaParser and to create the export workbook.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _excelApp;

        private Label _lblFormula;
        /// <summary>
        /// Editable input box. LoadCurrentFormula and ParseFormula overwrite it with the selected
        /// cell's formula, and ExportResults reads it again for the heading row.
        /// </summary>
        private TextBox _txtFormula;
        private Button _btnParse;
        /// <summary>
        /// Result grid. Its four columns are addressed by name (Step, Fragment, Explanation,
        /// Result) and, in ExportResults, by position 0 to 3, so their order must stay as they were
        /// added.
        /// </summary>
        private DataGridView _dgvSteps;
        private Button _btnExport;
        private Button _btnClose;

        /// <summary>
        /// The handle is stored before InitializeComponent runs, so the Load handler, which fires
        /// later when the form is first shown, can use both the handle and the text box.
        /// </summary>
        public FormulaTranslateDialog(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();

            // Deferred to Load rather than run in the constructor, so the selection is read when
            // the form is first shown, after every control exists.
            this.Load += (s, e) => LoadCurrentFormula();
        }

        /// <summary>
        /// Layout uses absolute pixels from an 850×620 client area with a 15-pixel margin, so
        /// full-width controls are 820 wide; the two bottom buttons are centred at (850 − (2×115 +
        /// 15)) / 2 = 302. The grid's CellFormatting handler changes only the display text: a
        /// Result such as "1234.5" shows as "1,234.50", while the stored cell Value stays the raw
        /// string that ExportResults later parses. SizeChanged re-runs AutoSizeColumns, and the
        /// video link shows a message box when Process.Start throws.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "公式翻译";
            this.ClientSize = new Size(850, 620);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.White;

            int margin = 15;
            int controlWidth = this.ClientSize.Width - margin * 2;

            Label lblTitle = new Label
            {
                Text = "公式翻译",
                Location = new Point(margin, margin),
                Size = new Size(controlWidth, 30),
                Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblTitle);

            Label separator1 = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                Location = new Point(margin, 50),
                Size = new Size(ClientSize.Width - margin * 2, 2)
            };
            this.Controls.Add(separator1);

            _lblFormula = new Label
            {
                Text = "待解析公式：",
                Location = new Point(margin, 65),
                Size = new Size(80, 25),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            this.Controls.Add(_lblFormula);

            _txtFormula = new TextBox
            {
                Location = new Point(margin + 85, 65),
                Size = new Size(this.ClientSize.Width - margin * 2 - 85 - 80, 25),
                Font = new Font("Consolas", 10F),
                ReadOnly = false
            };
            this.Controls.Add(_txtFormula);

            _btnParse = new Button
            {
                Text = "解析",
                Location = new Point(this.ClientSize.Width - margin - 75, 63),
                Size = new Size(75, 29),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnParse.FlatAppearance.BorderSize = 0;
            _btnParse.Click += (s, e) => ParseFormula();
            this.Controls.Add(_btnParse);

            Label lblSteps = new Label
            {
                Text = "解析结果（按计算顺序分层）：",
                Location = new Point(margin, 100),
                Size = new Size(300, 25),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            this.Controls.Add(lblSteps);

            _dgvSteps = new DataGridView
            {
                Location = new Point(margin, 130),
                Size = new Size(this.ClientSize.Width - margin * 2, 380),
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false,
                AllowUserToResizeColumns = false,
                AllowUserToResizeRows = true,
                RowHeadersVisible = false,
                ScrollBars = ScrollBars.Vertical,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                BorderStyle = BorderStyle.FixedSingle,
                BackgroundColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F),
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
            };

            _dgvSteps.Columns.Add("Step", "步骤");
            _dgvSteps.Columns.Add("Fragment", "公式片段");
            _dgvSteps.Columns.Add("Explanation", "解释");
            _dgvSteps.Columns.Add("Result", "公式片段结果");

            _dgvSteps.Columns["Step"].SortMode = DataGridViewColumnSortMode.NotSortable;
            _dgvSteps.Columns["Step"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            _dgvSteps.Columns["Step"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            _dgvSteps.Columns["Fragment"].SortMode = DataGridViewColumnSortMode.NotSortable;
            _dgvSteps.Columns["Fragment"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _dgvSteps.Columns["Fragment"].DefaultCellStyle.Font = new Font("Consolas", 9F);
            _dgvSteps.Columns["Fragment"].DefaultCellStyle.BackColor = Color.FromArgb(248, 248, 248);
            _dgvSteps.Columns["Fragment"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _dgvSteps.Columns["Fragment"].Width = 250;

            _dgvSteps.Columns["Explanation"].SortMode = DataGridViewColumnSortMode.NotSortable;
            _dgvSteps.Columns["Explanation"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _dgvSteps.Columns["Explanation"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _dgvSteps.Columns["Explanation"].Width = 250;

            _dgvSteps.Columns["Result"].SortMode = DataGridViewColumnSortMode.NotSortable;
            _dgvSteps.Columns["Result"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            _dgvSteps.Columns["Result"].MinimumWidth = 80;
            _dgvSteps.Columns["Result"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _dgvSteps.Columns["Result"].DefaultCellStyle.Font = new Font("Consolas", 9F);
            _dgvSteps.Columns["Result"].DefaultCellStyle.BackColor = Color.FromArgb(240, 250, 240);
            _dgvSteps.Columns["Result"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;

            _dgvSteps.EnableHeadersVisualStyles = false;
            _dgvSteps.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(200, 220, 240),
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                WrapMode = DataGridViewTriState.False
            };

            this.Controls.Add(_dgvSteps);

            _dgvSteps.CellFormatting += (s, e) =>
            {
                if (e.ColumnIndex == _dgvSteps.Columns["Result"].Index)
                {
                    if (e.Value != null && double.TryParse(e.Value.ToString(), out double num))
                    {
                        e.Value = num.ToString("#,##0.00");
                        e.FormattingApplied = true;
                    }
                }
            };

            _dgvSteps.SizeChanged += (s, e) => { AutoSizeColumns(); };

            int btnWidth = 115;
            int btnHeight = 30;
            int btnGap = 15;
            int totalBtnWidth = btnWidth * 2 + btnGap;
            int startX = (this.ClientSize.Width - totalBtnWidth) / 2;

            _btnExport = new Button
            {
                Text = "导出到工作表",
                Location = new Point(startX, 520),
                Size = new Size(btnWidth, btnHeight),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 130, 220),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnExport.FlatAppearance.BorderSize = 1;
            _btnExport.FlatAppearance.BorderColor = Color.FromArgb(0, 100, 180);
            _btnExport.Click += (s, e) => ExportResults();
            this.Controls.Add(_btnExport);

            _btnClose = new Button
            {
                Text = "关闭",
                Location = new Point(startX + btnWidth + btnGap, 520),
                Size = new Size(btnWidth, btnHeight),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(220, 225, 230),
                ForeColor = Color.FromArgb(70, 70, 70),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            _btnClose.FlatAppearance.BorderSize = 1;
            _btnClose.FlatAppearance.BorderColor = Color.FromArgb(170, 175, 180);
            _btnClose.Click += (s, e) => Close();
            this.Controls.Add(_btnClose);

            var linkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 560),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            linkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/formula-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/formula-demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkVideo);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Pre-fills and parses only when the selection is a Range of exactly one cell. A
        /// multi-cell selection, a non-Range selection or an empty formula leaves the box as it is
        /// and adds no rows.
        /// </summary>
        private void LoadCurrentFormula()
        {
            // Any exception while reading from Excel is swallowed, so a failed read leaves the
            // dialog open with an empty grid.
            try
            {
                // Selection is typed as object because Excel may return something other than a
                // Range; the pattern match below filters for ranges.
                object selection = _excelApp.Selection;
                if (selection is Microsoft.Office.Interop.Excel.Range range)
                {
                    if (range.Cells.Count == 1)
                    {
                        // Cells[1, 1] is relative to the range, so it is the selected cell itself;
                        // the 'as' cast and the '?.' operator guard against a null or unexpected
                        // COM result.
                        Microsoft.Office.Interop.Excel.Range cell = range.Cells[1, 1] as Microsoft.Office.Interop.Excel.Range;
                        // An empty result ends the method here without touching the text box.
                        string formula = cell?.Formula?.ToString() ?? "";

                        if (!string.IsNullOrEmpty(formula))
                        {
                            _txtFormula.Text = formula;
                            // Parses immediately, so opening the dialog on a formula cell shows
                            // its steps without a click.
                            ParseFormula();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called by the parse button and by LoadCurrentFormula. It uses the trimmed box text,
        /// otherwise falls back to the single selected cell, otherwise prompts the user and
        /// returns. Parser exceptions become an error message box instead of escaping the click
        /// handler.
        /// </summary>
        private void ParseFormula()
        {
            // Trimming means a box holding only spaces counts as empty and triggers the selection
            // fallback.
            string formula = _txtFormula.Text.Trim();

            if (string.IsNullOrEmpty(formula))
            {
                // Same single-cell read as LoadCurrentFormula, repeated so the button also works
                // after the box was cleared. A failure leaves formula empty and leads to the
                // prompt below.
                try
                {
                    object selection = _excelApp.Selection;
                    if (selection is Microsoft.Office.Interop.Excel.Range range && range.Cells.Count == 1)
                    {
                        Microsoft.Office.Interop.Excel.Range cell = range.Cells[1, 1] as Microsoft.Office.Interop.Excel.Range;
                        formula = cell?.Formula?.ToString() ?? "";

                        if (!string.IsNullOrEmpty(formula))
                        {
                            // Writes the found formula back so the box shows what was parsed and
                            // ExportResults can read it for the heading.
                            _txtFormula.Text = formula;
                        }
                    }
                }
                catch { }
            }

            if (string.IsNullOrEmpty(formula))
            {
                MessageBox.Show("请输入公式或先选中包含公式的单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Parse returns step 1 for the whole formula followed by the breakdown.
                // DisplaySteps then replaces any earlier rows.
                List<ParseStep> steps = FormulaParser.Parse(formula, _excelApp);
                DisplaySteps(steps);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the grid keeps whatever rows it had before.
                MessageBox.Show($"解析失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Inserts '\n' wherever the next character would overflow the column width minus 8 pixels
        /// of padding. Each character is measured separately with the column font, or the grid font
        /// when the column has none. Example: a 100-pixel column gives 92 usable pixels; with
        /// 10-pixel characters nine fit (90), the tenth would reach 100, so a break goes before it.
        /// </summary>
        private string WrapByCharWidth(string text, DataGridView dgv, int colIndex)
        {
            if (string.IsNullOrEmpty(text)) return text;
            int colWidth = dgv.Columns[colIndex].Width;
            // Columns 10 pixels wide or less return the text as is; the usable width there would
            // be 2 pixels or less.
            if (colWidth <= 10) return text;

            int availWidth = colWidth - 8;
            // The column font takes precedence because Fragment sets Consolas while Explanation
            // inherits the grid font, so each column is measured in the font it is drawn with.
            Font font = dgv.Columns[colIndex].DefaultCellStyle.Font ?? dgv.Font;
            StringBuilder sb = new StringBuilder();
            float currentWidth = 0;

            // CreateGraphics gives a drawing surface for the grid, and the using block disposes it
            // once measuring is done.
            using (Graphics g = dgv.CreateGraphics())
            {
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    // Measuring one character at a time ignores kerning between characters, so the
                    // total is an estimate of the drawn line width.
                    float charWidth = g.MeasureString(ch.ToString(), font).Width;

                    // The sb.Length > 0 test keeps the first character on the first line even when
                    // that character alone exceeds the width.
                    if (currentWidth + charWidth > availWidth && sb.Length > 0)
                    {
                        sb.Append('\n');
                        currentWidth = 0;
                    }

                    sb.Append(ch);
                    currentWidth += charWidth;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the grid from the step list in order: one row per step, then striped
        /// backgrounds, then column widths, and finally deferred wrapping and row-height fitting.
        /// </summary>
        private void DisplaySteps(List<ParseStep> steps)
        {
            _dgvSteps.Rows.Clear();

            foreach (ParseStep step in steps)
            {
                // Values are passed in column order Step, Fragment, Explanation, Result, matching
                // how the columns were added.
                _dgvSteps.Rows.Add(
                    step.StepNumber,
                    step.FormulaFragment,
                    step.Explanation,
                    step.Result
                );
            }

            for (int i = 0; i < _dgvSteps.Rows.Count; i++)
            {
                // Rows at even indices get white and rows at odd indices a very light grey,
                // counting from index 0.
                _dgvSteps.Rows[i].DefaultCellStyle.BackColor = i % 2 == 0 ? Color.White : Color.FromArgb(250, 250, 250);
            }

            // Widths must be set before wrapping, because WrapByCharWidth breaks lines to the
            // current Fragment and Explanation widths.
            AutoSizeColumns();

            // BeginInvoke posts this to the UI thread to run after the current call returns, with
            // the widths chosen above in effect. The wrapped strings replace the cell values, so
            // their '\n' characters are also what ExportResults later copies.
            BeginInvoke(new Action(() =>
            {
                foreach (DataGridViewRow row in _dgvSteps.Rows)
                {
                    // The type test skips cells whose value is null or not a string.
                    if (row.Cells["Fragment"].Value is string fragment)
                    {
                        row.Cells["Fragment"].Value = WrapByCharWidth(fragment, _dgvSteps, _dgvSteps.Columns["Fragment"].Index);
                    }
                    if (row.Cells["Explanation"].Value is string explanation)
                    {
                        row.Cells["Explanation"].Value = WrapByCharWidth(explanation, _dgvSteps, _dgvSteps.Columns["Explanation"].Index);
                    }
                }
                // Rows are resized once, after all values change, so each height fits the added
                // line breaks.
                _dgvSteps.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCells);
            }));
        }

        /// <summary>
        /// Step and Result keep their preferred AllCells widths. What is left, less 4 pixels, is
        /// shared 1/5 to Fragment and 3/4 to Explanation, leaving the remaining twentieth unused.
        /// Example: client width 800, Step 40 and Result 100 leave 656, so Fragment gets 131 and
        /// Explanation 492.
        /// </summary>
        private void AutoSizeColumns()
        {
            int totalWidth = _dgvSteps.ClientSize.Width;
            // Nothing is changed while the grid has no client width.
            if (totalWidth <= 0) return;

            // GetPreferredWidth with fixedHeight false measures each column from its current
            // content, so the split follows the longest step number and result.
            int stepWidth = _dgvSteps.Columns["Step"].GetPreferredWidth(DataGridViewAutoSizeColumnMode.AllCells, false);
            int resultWidth = _dgvSteps.Columns["Result"].GetPreferredWidth(DataGridViewAutoSizeColumnMode.AllCells, false);

            int remainingWidth = totalWidth - stepWidth - resultWidth - 4;
            // Below 60 pixels the two text columns keep their previous widths rather than
            // shrinking further.
            if (remainingWidth < 60) return;

            int fragWidth = remainingWidth / 5;
            int explWidth = remainingWidth * 3 / 4;

            _dgvSteps.Columns["Fragment"].Width = fragWidth;
            _dgvSteps.Columns["Explanation"].Width = explWidth;
        }

        /// <summary>
        /// Copies the grid into a new workbook: row 1 holds the title, row 2 the formula, row 4 the
        /// headers, and grid row r goes to sheet row 5 + r. With 3 steps the bordered table spans
        /// A4:D7. Returns at once if the grid is empty.
        /// </summary>
        private void ExportResults()
        {
            if (_dgvSteps.Rows.Count == 0) return;

            try
            {
                // Alerts are switched off during the export, and the saved setting is restored at
                // the end on success.
                bool displayAlerts = _excelApp.DisplayAlerts;
                _excelApp.DisplayAlerts = false;
                // Workbooks.Add creates a new workbook, so the user's open workbooks are not
                // written to.
                Workbook wb = _excelApp.Workbooks.Add();
                // Sheets is 1-based, so index 1 is the first sheet of the new workbook.
                Worksheet ws = wb.Sheets[1] as Worksheet;

                Microsoft.Office.Interop.Excel.Range titleCell = ws.Cells[1, 1] as Microsoft.Office.Interop.Excel.Range;
                titleCell.Value = "公式翻译解析结果";
                // Merging A1:D1 keeps the value in A1, so formatting titleCell afterwards still
                // targets the visible title.
                ws.Range[ws.Cells[1, 1], ws.Cells[1, 4]].Merge(System.Type.Missing);
                titleCell.Font.Bold = true;
                titleCell.Font.Size = 14;
                titleCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;

                string formula = _txtFormula.Text.Trim();
                // A leading '=' is removed from the formula shown on row 2, which is then prefixed
                // with a label.
                if (formula.StartsWith("=")) formula = formula.Substring(1);
                Microsoft.Office.Interop.Excel.Range formulaCell = ws.Cells[2, 1] as Microsoft.Office.Interop.Excel.Range;
                formulaCell.Value = "原公式：" + formula;
                ws.Range[ws.Cells[2, 1], ws.Cells[2, 4]].Merge(System.Type.Missing);
                formulaCell.Font.Size = 10;

                string[] headers = { "步骤", "公式片段", "解释", "公式片段结果" };
                for (int i = 0; i < headers.Length; i++)
                {
                    // Headers are written cell by cell into row 4, columns A to D; row 3 stays
                    // empty as a gap.
                    Microsoft.Office.Interop.Excel.Range hCell = ws.Cells[4, i + 1] as Microsoft.Office.Interop.Excel.Range;
                    hCell.Value = headers[i];
                    hCell.Font.Bold = true;
                    // ColorTranslator.ToOle converts the dialog's header light blue into the OLE
                    // colour integer that Interior.Color expects.
                    hCell.Interior.Color = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(200, 220, 240));
                    hCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
                }

                for (int r = 0; r < _dgvSteps.Rows.Count; r++)
                {
                    // Cells are read by position: 0 Step, 1 Fragment, 2 Explanation, 3 Result.
                    DataGridViewRow row = _dgvSteps.Rows[r];
                    (ws.Cells[5 + r, 1] as Microsoft.Office.Interop.Excel.Range).Value = row.Cells[0].Value?.ToString() ?? "";
                    string fragment = row.Cells[1].Value?.ToString() ?? "";
                    // Excel enters a string starting with '=' as a formula when it is assigned to
                    // Value, so the sign is dropped to keep the fragment as text.
                    if (fragment.StartsWith("=")) fragment = fragment.Substring(1);
                    Microsoft.Office.Interop.Excel.Range fragCell = ws.Cells[5 + r, 2] as Microsoft.Office.Interop.Excel.Range;
                    fragCell.Value = fragment;
                    fragCell.WrapText = true;
                    (ws.Cells[5 + r, 3] as Microsoft.Office.Interop.Excel.Range).Value = row.Cells[2].Value?.ToString() ?? "";
                    // Cell values are the raw ParseStep strings, not the '#,##0.00' display text.
                    // TryParse therefore sees, for example, "1234.5" and stores the number 1234.5
                    // with that format. Results such as True or a listing of range values are
                    // stored as text.
                    string resultStr = row.Cells[3].Value?.ToString() ?? "";
                    Microsoft.Office.Interop.Excel.Range resultCell = ws.Cells[5 + r, 4] as Microsoft.Office.Interop.Excel.Range;
                    if (double.TryParse(resultStr, out double numVal))
                    {
                        resultCell.Value = numVal;
                        resultCell.NumberFormat = "#,##0.00";
                    }
                    else
                    {
                        resultCell.Value = resultStr;
                    }
                }

                // Borders cover the header row through the last data row, 4 + row count; with 3
                // rows that is A4:D7.
                Microsoft.Office.Interop.Excel.Range dataRange = ws.Range[ws.Cells[4, 1], ws.Cells[4 + _dgvSteps.Rows.Count, 4]];
                dataRange.Borders.LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;

                Microsoft.Office.Interop.Excel.Range colA = ws.Columns["A:A", System.Type.Missing] as Microsoft.Office.Interop.Excel.Range;
                colA.AutoFit();
                Microsoft.Office.Interop.Excel.Range colB = ws.Columns["B:B", System.Type.Missing] as Microsoft.Office.Interop.Excel.Range;
                // Fixed widths of 35 and 60 characters for the two long-text columns let WrapText
                // and row AutoFit produce multi-line rows, while A and D are fitted to their
                // content.
                colB.ColumnWidth = 35;
                Microsoft.Office.Interop.Excel.Range colC = ws.Columns["C:C", System.Type.Missing] as Microsoft.Office.Interop.Excel.Range;
                colC.ColumnWidth = 60;
                Microsoft.Office.Interop.Excel.Range colD = ws.Columns["D:D", System.Type.Missing] as Microsoft.Office.Interop.Excel.Range;
                colD.AutoFit();

                Microsoft.Office.Interop.Excel.Range allRange = ws.Range[ws.Cells[1, 1], ws.Cells[4 + _dgvSteps.Rows.Count, 4]];
                Microsoft.Office.Interop.Excel.Range rowsAdjust = allRange.Rows as Microsoft.Office.Interop.Excel.Range;
                // Row AutoFit from row 1 to the last data row runs after the column widths are
                // set, because row heights depend on where wrapped text breaks at those widths.
                rowsAdjust.AutoFit();

                _excelApp.DisplayAlerts = displayAlerts;
                _excelApp.Visible = true;
                // Excel is made visible and the new sheet activated so the result is in view; the
                // dialog itself stays open.
                ws.Activate();
            }
            catch
            {
                // On any failure, alerts are switched on and the method ends without a message; a
                // workbook added before the failure stays open.
                _excelApp.DisplayAlerts = true;
            }
        }

        /// <summary>
        /// One grid row. StepNumber is not unique across a list, since sibling branches and skipped
        /// constants affect numbering. Result holds text: an Excel value, a locally computed string
        /// or a descriptive placeholder.
        /// </summary>
        public class ParseStep
        {
            public int StepNumber { get; set; }
            public string FormulaFragment { get; set; }
            public string Explanation { get; set; }
            public string Result { get; set; }
        }

        /// <summary>
        /// Holds no state besides read-only tables. Every method passes the Excel application along
        /// and returns strings, so values, errors and placeholders all travel as text. Parse is the
        /// only public entry point.
        /// </summary>
        public static class FormulaParser
        {
            /// <summary>
            /// Maps an upper-case function name to a builder of explanation text. ParseFunction
            /// upper-cases the name before the lookup, and unlisted names get a generic row. Every
            /// builder returns an empty second item, which ParseFunction does not read; it fills
            /// Result from its own evaluation instead.
            /// </summary>
            private static readonly Dictionary<string, Func<string, Microsoft.Office.Interop.Excel.Application, (string explanation, string partResult)>> _functionParsers =
                new Dictionary<string, Func<string, Microsoft.Office.Interop.Excel.Application, (string, string)>>
                {
                    { "SUM", ParseSum },
                    { "AVERAGE", ParseAverage },
                    { "MAX", ParseMax },
                    { "MIN", ParseMin },
                    { "COUNT", ParseCount },
                    { "IF", ParseIf },
                    { "AND", ParseAnd },
                    { "OR", ParseOr },
                    { "NOT", ParseNot },
                    { "VLOOKUP", ParseVlookup },
                    { "HLOOKUP", ParseHlookup },
                    { "INDEX", ParseIndex },
                    { "MATCH", ParseMatch },
                    { "CONCATENATE", ParseConcatenate },
                    { "LEFT", ParseLeft },
                    { "RIGHT", ParseRight },
                    { "MID", ParseMid },
                    { "LEN", ParseLen },
                    { "FIND", ParseFind },
                    { "SEARCH", ParseSearch },
                    { "SUBSTITUTE", ParseSubstitute },
                    { "REPLACE", ParseReplace },
                    { "TRIM", ParseTrim },
                    { "UPPER", ParseUpper },
                    { "LOWER", ParseLower },
                    { "PROPER", ParseProper },
                    { "ROUND", ParseRound },
                    { "ROUNDUP", ParseRoundup },
                    { "ROUNDDOWN", ParseRounddown },
                    { "ABS", ParseAbs },
                    { "SQRT", ParseSqrt },
                    { "POWER", ParsePower },
                    { "MOD", ParseMod },
                    { "INT", ParseInt },
                    { "TRUNC", ParseTrunc },
                    { "CEILING", ParseCeiling },
                    { "FLOOR", ParseFloor },
                    { "DATE", ParseDate },
                    { "TIME", ParseTime },
                    { "TODAY", ParseToday },
                    { "NOW", ParseNow },
                    { "YEAR", ParseYear },
                    { "MONTH", ParseMonth },
                    { "DAY", ParseDay },
                    { "HOUR", ParseHour },
                    { "MINUTE", ParseMinute },
                    { "SECOND", ParseSecond },
                    { "DATEDIF", ParseDatedif },
                    { "TEXT", ParseText },
                    { "VALUE", ParseValue },
                    { "N", ParseN },
                    { "T", ParseT },
                    { "ISNUMBER", ParseIsnumber },
                    { "ISTEXT", ParseIstext },
                    { "ISBLANK", ParseIsblank },
                    { "ISERROR", ParseIserror },
                    { "IFERROR", ParseIferror },
                    { "SUMIF", ParseSumif },
                    { "SUMIFS", ParseSumifs },
                    { "COUNTIF", ParseCountif },
                    { "COUNTIFS", ParseCountifs },
                    { "AVERAGEIF", ParseAverageif },
                    { "AVERAGEIFS", ParseAverageifs }
                };

            /// <summary>
            /// Explanation header for each operator, keyed by the exact text GetOperator returns.
            /// ParseExpression uses a generic label for any operator not found here.
            /// </summary>
            private static readonly Dictionary<string, string> _operatorDescriptions =
                new Dictionary<string, string>
                {
                    { "+", "加法运算：将两个数值相加，求它们的总和" },
                    { "-", "减法运算：用左边的值减去右边的值，求它们的差" },
                    { "*", "乘法运算：将两个数值相乘，求它们的乘积" },
                    { "/", "除法运算：用左边的值除以右边的值，求它们的商" },
                    { "^", "幂运算（乘方）：计算「左边的值」的「右边值」次方" },
                    { "&", "字符串连接：将两段文本首尾拼接在一起，合并成一段文本" },
                    { "=", "等于比较：判断左边和右边的值是否相等，相等返回 TRUE，不相等返回 FALSE" },
                    { "<", "小于比较：判断左边的值是否小于右边的值" },
                    { ">", "大于比较：判断左边的值是否大于右边的值" },
                    { "<=", "小于等于比较：判断左边的值是否小于或等于右边的值" },
                    { ">=", "大于等于比较：判断左边的值是否大于或等于右边的值" },
                    { "<>", "不等于比较：判断左右两边的值是否不相等" }
                };

            /// <summary>
            /// Matches upper-case whole columns like A:C, whole rows like 1:3, a single cell like
            /// B7 or a cell range like A1:C10. IsCellReference upper-cases and strips any sheet
            /// prefix before this is applied.
            /// </summary>
            private static readonly Regex _cellRefRegex = new Regex(
                @"^[A-Z]+:[A-Z]+$|^[0-9]+:[0-9]+$|^[A-Z]+[0-9]+(:[A-Z]+[0-9]+)?$",
                RegexOptions.Compiled);
            /// <summary>
            /// Covers only whole columns or rows. GetCellValue uses it to return a summary instead
            /// of evaluating a full-height range.
            /// </summary>
            private static readonly Regex _fullColRowRegex = new Regex(
                @"^[A-Z]+:[A-Z]+$|^[0-9]+:[0-9]+$",
                RegexOptions.Compiled);

            /// <summary>
            /// Step 1 is the whole formula, valued by evaluating it as entered; the breakdown of
            /// the text after any leading '=' follows from step 2. Null or empty input returns an
            /// empty list, which leaves the grid cleared.
            /// </summary>
            public static List<ParseStep> Parse(string formula, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                var steps = new List<ParseStep>();
                if (string.IsNullOrEmpty(formula)) return steps;

                // Only one leading '=' is removed; the rest of the text is parsed as written.
                string expr = formula.StartsWith("=") ? formula.Substring(1) : formula;
                // Evaluate receives the formula including its '='; GetCellValue strips the sign
                // only for its whole-column check.
                string finalResult = GetCellValue(formula, excelApp);
                steps.Add(new ParseStep
                {
                    StepNumber = 1,
                    FormulaFragment = formula,
                    Explanation = $"【原始公式】\n  这是我们要分析的完整公式：{formula}\n  公式以等号 \"=\" 开头，表示这是一个需要计算求值的表达式\n  Excel 会按照「从内到外、乘除优先、加减在后」的顺序逐步计算\n  整个公式的最终计算结果为 → {finalResult}",
                    Result = finalResult
                });
                ParseExpression(expr, excelApp, steps, 2);

                return steps;
            }

            /// <summary>
            /// Tries, in order: strip one pair of enclosing parentheses, split at the
            /// lowest-priority top-level operator, treat the text as a function call, treat it as a
            /// cell reference. A constant, or any other text that matches none of these, adds no
            /// row. Example: A1+B1*2 splits at '+' into A1 and B1*2; A1 then gives a reference row,
            /// and B1*2 splits again at '*'.
            /// </summary>
            private static void ParseExpression(string expr, Microsoft.Office.Interop.Excel.Application excelApp, List<ParseStep> steps, int stepNum)
            {
                if (string.IsNullOrEmpty(expr)) return;

                // 去掉最外层括号
                if (expr.StartsWith("(") && expr.EndsWith(")") && FindMatchingParenthesis(expr) == expr.Length - 1)
                {
                    // The parentheses are stripped only when the first '(' closes at the last
                    // character. In (A1)+(B1) the first parenthesis closes at index 3, so nothing
                    // is stripped and the '+' split happens instead. Stripping adds no row, so the
                    // step number stays the same.
                    ParseExpression(expr.Substring(1, expr.Length - 2), excelApp, steps, stepNum);
                    return;
                }

                // 找到最低优先级的运算符进行拆分
                int opIndex = FindLowestPriorityOperator(expr);

                if (opIndex >= 0)
                {
                    // GetOperator re-reads the operator at that index and prefers two-character
                    // forms, so the split uses the operator's full length.
                    string op = GetOperator(expr, opIndex);
                    string left = expr.Substring(0, opIndex).Trim();
                    string right = expr.Substring(opIndex + op.Length).Trim();

                    // Both sides are evaluated separately (constants as written, everything else
                    // through Excel), and EvaluateOperation then recomputes the operation locally
                    // from those two strings.
                    string leftResult = EvaluateExpression(left, excelApp);
                    string rightResult = EvaluateExpression(right, excelApp);
                    string opResult = EvaluateOperation(op, leftResult, rightResult);

                    // A missing key falls back to the generic label instead of throwing.
                    string opDesc = _operatorDescriptions.TryGetValue(op, out string d) ? d : "运算";

                    string explanation =
                        $"【{opDesc}】\n" +
                        $"  这一步要计算：{left} {op} {right}\n" +
                        $"  先将左侧表达式代入：{left} 计算后得到值 → {leftResult}\n" +
                        $"  再将右侧表达式代入：{right} 计算后得到值 → {rightResult}\n" +
                        $"  代入后实际运算：{leftResult} {op} {rightResult}\n" +
                        $"  运算结果 = {opResult}\n" +
                        $"  → 这个中间结果 {opResult} 将代入上层公式继续参与计算";

                    // stepNum++ gives this row its number and hands the next number to both
                    // recursive calls, so the left and right subtrees start from the same value
                    // and their rows can share numbers.
                    steps.Add(new ParseStep
                    {
                        StepNumber = stepNum++,
                        FormulaFragment = $"{left} {op} {right}",
                        Explanation = explanation,
                        Result = opResult
                    });

                    // Left is explained before right, so rows under each operator follow the text
                    // from left to right.
                    ParseExpression(left, excelApp, steps, stepNum);
                    ParseExpression(right, excelApp, steps, stepNum);
                    return;
                }

                // 函数调用
                if (IsFunction(expr))
                {
                    // Reached only when no top-level operator exists, so the text is a single call
                    // such as SUM(A1:A3).
                    ParseFunction(expr, excelApp, steps, stepNum);
                    return;
                }

                // 单元格引用
                if (IsCellReference(expr))
                {
                    // Evaluated without a leading '='. GetCellValue returns a summary instead of
                    // values for whole columns or rows and for ranges over 1000 cells.
                    string cellVal = GetCellValue(expr, excelApp);
                    steps.Add(new ParseStep
                    {
                        StepNumber = stepNum,
                        FormulaFragment = expr,
                        Explanation = $"【单元格引用】\n  公式在这里引用了单元格 {expr}\n  从 {expr} 中读取到的当前值为：{cellVal}\n  → 这个值 {cellVal} 将被代入上层公式中继续计算",
                        Result = cellVal
                    });
                    return;
                }
            }

            /// <summary>
            /// Adds one row for the call, then, for a known function, one row per argument that is
            /// a reference or a non-constant expression, recursing into nested calls. The counter
            /// advances once per argument, including constants that add no row, so SUM(A1,5,B1)
            /// gives the call at n, A1 at n+1 and B1 at n+3. An unknown function adds only its own
            /// row and does not explore its arguments.
            /// </summary>
            private static void ParseFunction(string funcExpr, Microsoft.Office.Interop.Excel.Application excelApp, List<ParseStep> steps, int stepNum)
            {
                int parenIndex = funcExpr.IndexOf('(');
                // FindMatchingParenthesis finds the close of the first '(', so argsStr spans
                // exactly this call's argument list.
                int parenEnd = FindMatchingParenthesis(funcExpr);

                // Text without a '(' or without a matching ')' adds no row.
                if (parenIndex < 0 || parenEnd < 0) return;

                // Upper-casing lets lower-case input such as sum(A1) find its entry in the table.
                string funcName = funcExpr.Substring(0, parenIndex).ToUpper();
                string argsStr = funcExpr.Substring(parenIndex + 1, parenEnd - parenIndex - 1);
                List<string> args = SplitArguments(argsStr);

                // The Result column shows Excel's value for the whole call, obtained by evaluating
                // '=' plus the call text.
                string funcResult = GetCellValue($"={funcExpr}", excelApp);

                if (_functionParsers.TryGetValue(funcName, out var parser))
                {
                    // The builder receives the full call text and parses its arguments again on
                    // its own.
                    var result = parser(funcExpr, excelApp);

                    steps.Add(new ParseStep
                    {
                        StepNumber = stepNum,
                        FormulaFragment = funcExpr,
                        Explanation = result.explanation,
                        Result = funcResult
                    });

                    foreach (var arg in args)
                    {
                        stepNum++;
                        // Checked before IsFunction, so plain references and ranges get a direct
                        // value row.
                        if (IsCellReference(arg))
                        {
                            string v = GetCellValue(arg, excelApp);
                            steps.Add(new ParseStep
                            {
                                StepNumber = stepNum,
                                FormulaFragment = arg,
                                Explanation = $"【函数参数：单元格引用】\n  {funcName} 函数的参数引用了单元格 {arg}\n  读取 {arg} 的值 → {v}\n  → 这个值 {v} 将被代入 {funcName} 函数中参与计算",
                                Result = v
                            });
                        }
                        else if (IsFunction(arg))
                        {
                            // A nested call takes this argument's number for its own row and
                            // numbers its own arguments onward from there; the outer loop does not
                            // skip past those numbers.
                            ParseFunction(arg, excelApp, steps, stepNum);
                        }
                        else if (!IsConstant(arg))
                        {
                            // Arguments like A1*2 are shown with their evaluated value but are not
                            // broken down further.
                            string v = EvaluateExpression(arg, excelApp);
                            steps.Add(new ParseStep
                            {
                                StepNumber = stepNum,
                                FormulaFragment = arg,
                                Explanation = $"【函数参数：子表达式】\n  {funcName} 函数的参数是一个子表达式：{arg}\n  先计算这个子表达式的值 → {v}\n  → 这个值 {v} 将被代入 {funcName} 函数中进行下一步计算",
                                Result = v
                            });
                        }
                    }
                }
                else
                {
                    steps.Add(new ParseStep
                    {
                        StepNumber = stepNum,
                        FormulaFragment = funcExpr,
                        Explanation = $"【{funcName} 函数】\n  调用 {funcName} 函数进行计算\n  该函数共有 {args.Count} 个参数\n  该函数的具体功能暂未收录到解释库中\n  如需了解详细用法，请查阅 Excel 帮助文档\n  函数的计算结果为 → {funcResult}",
                        Result = funcResult
                    });
                }
            }

            /// <summary>
            /// Returns true when the text before the first '(' is non-empty and holds only letters
            /// or underscores, as in SUM(…) or IF(…). A leading '(' gives false, as does a name
            /// containing digits or periods. What follows the name is not checked, so SUM(A1)+1
            /// also passes, which is why ParseExpression tests for operators first.
            /// </summary>
            private static bool IsFunction(string expr)
            {
                expr = expr.Trim();
                int parenIndex = expr.IndexOf('(');
                if (parenIndex <= 0) return false;
                string name = expr.Substring(0, parenIndex);
                return name.All(c => char.IsLetter(c) || c == '_');
            }

            /// <summary>
            /// Upper-cases the text, then drops a sheet prefix: after the first "'!" for a quoted
            /// sheet name, otherwise after the first '!'. Example: 'My Sheet'!b2 becomes B2 and
            /// matches; Data!A:A becomes A:A and matches.
            /// </summary>
            private static bool IsCellReference(string expr)
            {
                expr = expr.Trim().ToUpper();
                if (expr.StartsWith("'"))
                {
                    int quoteEnd = expr.IndexOf("'!");
                    if (quoteEnd > 0)
                    {
                        return IsValidReference(expr.Substring(quoteEnd + 2));
                    }
                }
                else if (expr.Contains("!"))
                {
                    int sIdx = expr.IndexOf("!");
                    return IsValidReference(expr.Substring(sIdx + 1));
                }
                // Also reached by a quoted name without "'!", which then fails because the text
                // still starts with a quote.
                return IsValidReference(expr);
            }

            private static bool IsValidReference(string expr)
            {
                return _cellRefRegex.IsMatch(expr);
            }

            /// <summary>
            /// Upper-cases before matching, so a:c counts as a whole-column reference.
            /// </summary>
            private static bool IsFullColumnRowRef(string expr)
            {
                expr = expr.Trim().ToUpper();
                return _fullColRowRegex.IsMatch(expr);
            }

            /// <summary>
            /// Treats quoted strings, anything double.TryParse accepts under the current culture,
            /// and TRUE or FALSE in any case as constants. Constants get no argument rows in
            /// ParseFunction, and EvaluateExpression returns them without calling Excel.
            /// </summary>
            private static bool IsConstant(string expr)
            {
                expr = expr.Trim();

                if (expr.StartsWith("\"") && expr.EndsWith("\""))
                    return true;

                if (double.TryParse(expr, out _))
                    return true;

                if (expr.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
                    expr.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                    return true;

                return false;
            }

            /// <summary>
            /// Returns the index of the ')' that closes the first '(', or -1 if it never closes.
            /// Quoted text is skipped by jumping to the next '"', so parentheses inside strings do
            /// not count, and an unclosed quote ends the scan with -1. Example: for
            /// IF(A1&gt;0,"(x)",1) it returns the last index, because "(x)" is jumped over.
            /// </summary>
            private static int FindMatchingParenthesis(string expr)
            {
                int depth = 0;
                for (int i = 0; i < expr.Length; i++)
                {
                    if (expr[i] == '(') depth++;
                    else if (expr[i] == ')')
                    {
                        depth--;
                        if (depth == 0) return i;
                    }
                    else if (expr[i] == '"')
                    {
                        // After the jump, the loop's i++ moves past the closing quote.
                        i = expr.IndexOf('"', i + 1);
                        if (i < 0) break;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Scans text at depth 0 outside quotes and returns the index of the operator with the
            /// smallest priority number, or -1 if none is found. Only a strictly smaller priority
            /// replaces the current pick, so the leftmost operator wins ties. Priorities:
            /// comparisons and '&amp;' are 1, '+' and '-' 2, '*' and '/' 3, '^' 4. Example:
            /// A1-B1-C1 splits at the first '-' into A1 and B1-C1, and A1*B1+C1 splits at '+'.
            /// </summary>
            private static int FindLowestPriorityOperator(string expr)
            {
                // The first entry that matches at a position wins. At '<=' the single '<' matches
                // here, but GetOperator later reads '<=' at the same index, so the split still
                // uses the two-character operator.
                string[] operators = { "&", "=", "<", ">", "<=", ">=", "<>", "+", "-", "*", "/", "^" };

                var priorities = new Dictionary<string, int>
                {
                    { "&", 1 }, { "=", 1 }, { "<", 1 }, { ">", 1 }, { "<=", 1 }, { ">=", 1 }, { "<>", 1 },
                    { "+", 2 }, { "-", 2 },
                    { "*", 3 }, { "/", 3 },
                    { "^", 4 }
                };

                int lowestPriority = int.MaxValue;
                int lowestPriorityIndex = -1;
                int depth = 0;

                for (int i = 0; i < expr.Length; i++)
                {
                    // Depth counts parentheses so that operators inside function arguments or
                    // nested groups are ignored. The ')' itself then falls through to the operator
                    // test, where nothing matches it.
                    if (expr[i] == '(') depth++;
                    else if (expr[i] == ')') depth--;
                    else if (expr[i] == '"')
                    {
                        // Skips a quoted string, and the loop's i++ then moves past the closing
                        // quote. Without a closing quote the scan stops and keeps whatever was
                        // already found.
                        i = expr.IndexOf('"', i + 1);
                        if (i < 0) break;
                        continue;
                    }

                    if (depth <= 0)
                    {
                        foreach (var op in operators)
                        {
                            if (i + op.Length <= expr.Length && expr.Substring(i, op.Length) == op)
                            {
                                if (op == "-" || op == "+")
                                {
                                    // A '+' or '-' at the start, right after '(' or right after
                                    // ',' is a sign, not a binary operator, so it is skipped: in
                                    // -A1+B1 the split is at the '+'.
                                    if (i == 0 || expr[i - 1] == '(' || expr[i - 1] == ',')
                                        continue;

                                    // A '+' or '-' directly after another operator's text is also
                                    // treated as a sign, as with the '-' in A1*-2, where the split
                                    // lands on the '*'.
                                    bool isOpPos = false;
                                    foreach (var other in operators)
                                    {
                                        if (i >= other.Length && expr.Substring(i - other.Length, other.Length) == other)
                                        {
                                            isOpPos = true;
                                            break;
                                        }
                                    }
                                    if (isOpPos) continue;
                                }

                                // Every entry in operators has a priority, so this lookup does not
                                // throw.
                                int priority = priorities[op];
                                if (priority < lowestPriority)
                                {
                                    lowestPriority = priority;
                                    lowestPriorityIndex = i;
                                }

                                i += op.Length - 1;
                                break;
                            }
                        }
                    }
                }

                return lowestPriorityIndex;
            }

            /// <summary>
            /// Checks two-character operators before single ones, so '&lt;&gt;', '&lt;=' and
            /// '&gt;=' are returned whole; if nothing matches, the single character at the index is
            /// returned.
            /// </summary>
            private static string GetOperator(string expr, int index)
            {
                string[] ops = { "<>", "<=", ">=", "=", "<", ">", "+", "-", "*", "/", "^", "&" };
                foreach (var op in ops)
                {
                    if (index + op.Length <= expr.Length && expr.Substring(index, op.Length) == op)
                        return op;
                }
                return expr[index].ToString();
            }

            /// <summary>
            /// Splits on commas at parenthesis depth 0 outside quotes and trims each piece.
            /// Example: the arguments of IF(A1&gt;0,SUM(B1,B2),"a,b") come out as A1&gt;0,
            /// SUM(B1,B2) and "a,b". Empty input gives an empty list, a trailing comma adds no
            /// final argument, and an empty argument between two commas is kept as an empty string.
            /// </summary>
            private static List<string> SplitArguments(string argsStr)
            {
                var args = new List<string>();
                int depth = 0;
                int start = 0;

                for (int i = 0; i < argsStr.Length; i++)
                {
                    if (argsStr[i] == '(') depth++;
                    else if (argsStr[i] == ')') depth--;
                    else if (argsStr[i] == '"')
                    {
                        // The jump lands on the closing quote, and continue lets i++ step past it;
                        // with no closing quote the rest is taken as the last argument.
                        i = argsStr.IndexOf('"', i + 1);
                        if (i < 0) break;
                        continue;
                    }
                    else if (argsStr[i] == ',' && depth == 0)
                    {
                        args.Add(argsStr.Substring(start, i - start).Trim());
                        start = i + 1;
                    }
                }

                if (start < argsStr.Length)
                {
                    args.Add(argsStr.Substring(start).Trim());
                }

                return args;
            }

            /// <summary>
            /// Returns constants without asking Excel, removing the surrounding quotes from
            /// strings; everything else is evaluated as '=' plus the text. Example: "abc" gives
            /// abc, 3.5 gives 3.5, and A1*2 goes to Excel. A failure gives the same placeholder
            /// text as GetCellValue.
            /// </summary>
            private static string EvaluateExpression(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                try
                {
                    if (IsConstant(expr))
                    {
                        if (expr.StartsWith("\"") && expr.EndsWith("\""))
                            return expr.Substring(1, expr.Length - 2);
                        return expr;
                    }

                    return GetCellValue($"={expr}", excelApp);
                }
                catch
                {
                    return "未知";
                }
            }

            /// <summary>
            /// Accepts text with or without a leading '='. Whole columns or rows return a fixed
            /// summary without being evaluated. Otherwise Evaluate runs: a Range over 1000 cells
            /// returns a size summary, a smaller multi-cell range its values row by row joined with
            /// ", ", and a single cell its value. Example: A1:B2 holding 1, 2 / 3, 4 gives "1, 2,
            /// 3, 4". A null result gives an empty string, and any exception gives a placeholder.
            /// </summary>
            private static string GetCellValue(string formula, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                try
                {
                    string expr = formula.StartsWith("=") ? formula.Substring(1) : formula;

                    if (IsFullColumnRowRef(expr))
                    {
                        return $"[{expr}: 整列/整行，共 1,048,576 个单元格]";
                    }

                    object result = excelApp.Evaluate(formula);
                    if (result == null) return "";

                    if (result is Microsoft.Office.Interop.Excel.Range rangeRef)
                    {
                        // The size is checked before Value is read, so a large range is only
                        // summarised: A1:Z100 is 26 × 100 = 2600 cells.
                        int cellCount = rangeRef.Rows.Count * rangeRef.Columns.Count;
                        if (cellCount > 1000)
                        {
                            return $"[范围过大: {rangeRef.Rows.Count}行×{rangeRef.Columns.Count}列 = {cellCount}个单元格]";
                        }

                        object rawValue = rangeRef.Value;
                        // A multi-cell Value arrives as a 1-based object[,], hence the loops start
                        // at 1; empty cells become empty strings in the list.
                        if (rawValue is object[,] arrayValues)
                        {
                            var values = new List<string>();
                            for (int r = 1; r <= arrayValues.GetLength(0); r++)
                            {
                                for (int c = 1; c <= arrayValues.GetLength(1); c++)
                                {
                                    values.Add(arrayValues[r, c]?.ToString() ?? "");
                                }
                            }
                            return string.Join(", ", values);
                        }
                        // A one-cell range's Value is a single value, not an array.
                        return rawValue?.ToString() ?? "";
                    }

                    // Numbers, booleans and text from a calculation are converted with ToString,
                    // so a boolean shows as True or False.
                    return result.ToString();
                }
                catch
                {
                    return "未知";
                }
            }

            /// <summary>
            /// Recomputes the operation locally from two already-evaluated strings. When both parse
            /// as numbers, the arithmetic or comparison is done in double, and comparisons give
            /// True or False. '&amp;' joins the two texts whether or not they are numbers. Any
            /// other combination, such as comparing two texts, gives a placeholder. Example: 2 ^ 3
            /// gives 8, and "ab" &amp; 5 gives ab5.
            /// </summary>
            private static string EvaluateOperation(string op, string left, string right)
            {
                try
                {
                    if (double.TryParse(left, out double l) && double.TryParse(right, out double r))
                    {
                        switch (op)
                        {
                            case "+": return (l + r).ToString();
                            case "-": return (l - r).ToString();
                            case "*": return (l * r).ToString();
                            // Division by zero returns a fixed error text instead of Infinity.
                            case "/": return r == 0 ? "错误" : (l / r).ToString();
                            case "^": return Math.Pow(l, r).ToString();
                            case "=": return (l == r).ToString();
                            case "<": return (l < r).ToString();
                            case ">": return (l > r).ToString();
                            case "<=": return (l <= r).ToString();
                            case ">=": return (l >= r).ToString();
                            case "<>": return (l != r).ToString();
                        }
                    }

                    // Reached when either side is not numeric or the op is '&', which has no case
                    // in the switch.
                    if (op == "&")
                        return left + right;

                    return "未知";
                }
                catch
                {
                    return "未知";
                }
            }

            /// <summary>
            /// Lists each argument with its Excel value and adds to the total only values that
            /// parse as a single number; the others are listed but left out. Example: SUM(A1,3)
            /// with A1 = 5 lists A1 = 5 and 3 = 3 and reports 8.
            /// </summary>
            private static (string explanation, string partResult) ParseSum(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                int pIndex = expr.IndexOf('(');
                int pEnd = FindMatchingParenthesis(expr);
                // Unbalanced parentheses give a short label instead of the detailed text.
                if (pIndex < 0 || pEnd < 0)
                    return ("求和运算", "");

                string argsStr = expr.Substring(pIndex + 1, pEnd - pIndex - 1);
                var args = SplitArguments(argsStr);

                var sb = new StringBuilder("【SUM 求和函数】\n  功能：将指定区域中的所有数值相加，得到它们的总和\n  计算公式：总和 = 参数1的值 + 参数2的值 + ...\n  代入各参数的值：");

                double sum = 0;
                foreach (var arg in args)
                {
                    string val = GetCellValue(arg, excelApp);
                    sb.Append($"\n    {arg} = {val}");
                    if (double.TryParse(val, out double d))
                        sum += d;
                }

                sb.Append($"\n  计算过程：以上所有数值累加");
                sb.Append($"\n  计算结果：总和 = {sum}");
                sb.Append($"\n  → 这个求和结果将代入上层公式继续计算");

                return (sb.ToString(), "");
            }

            /// <summary>
            /// Same listing as ParseSum, also counting the numeric values. With none, the average
            /// is reported as 0 instead of dividing by zero. Example: values 4 and 6 give sum 10,
            /// count 2 and average 5.
            /// </summary>
            private static (string explanation, string partResult) ParseAverage(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                int pIndex = expr.IndexOf('(');
                int pEnd = FindMatchingParenthesis(expr);
                if (pIndex < 0 || pEnd < 0)
                    return ("求平均值运算", "");

                string argsStr = expr.Substring(pIndex + 1, pEnd - pIndex - 1);
                var args = SplitArguments(argsStr);

                var sb = new StringBuilder("【AVERAGE 求平均值函数】\n  功能：计算指定区域中所有数值的算术平均值\n  计算公式：平均值 = 所有数值之和 ÷ 数值的个数\n  代入各参数的值：");
                double sum = 0;
                int count = 0;
                foreach (var arg in args)
                {
                    string val = GetCellValue(arg, excelApp);
                    sb.Append($"\n    {arg} = {val}");
                    if (double.TryParse(val, out double d))
                    {
                        sum += d;
                        count++;
                    }
                }
                double avg = count > 0 ? sum / count : 0;
                sb.Append($"\n  计算过程：将以上 {count} 个数值相加得到 {sum}");
                sb.Append($"\n  然后除以数值个数得到：{sum} ÷ {count} = {avg}");
                sb.Append($"\n  → 这个平均值结果将代入上层公式继续计算");

                return (sb.ToString(), "");
            }

            /// <summary>
            /// Fixed text. Like most builders below, it ignores the call text and the Excel handle;
            /// the argument rows still come from ParseFunction's loop.
            /// </summary>
            private static (string explanation, string partResult) ParseMax(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【MAX 求最大值函数】\n  功能：从一组数值中找出最大的那个\n  计算方式：逐个比较所有数值，每次保留较大的那个\n  最终得到的最大值将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseMin(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【MIN 求最小值函数】\n  功能：从一组数值中找出最小的那个\n  计算方式：逐个比较所有数值，每次保留较小的那个\n  最终得到的最小值将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseCount(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【COUNT 计数函数】\n  功能：统计区域中包含数字的单元格个数\n  计算方式：逐个检查每个单元格，是数字则计数+1\n  注意：文本和空白单元格不会被计入\n  最终统计的个数将代入上层公式继续计算", "");
            }

            /// <summary>
            /// With three or more arguments, only the condition is evaluated, and it counts as met
            /// when its text is TRUE in any case or a non-zero number. The two branches are shown
            /// as written, not evaluated. Example: IF(A1&gt;5,"yes","no") with A1 = 7 evaluates to
            /// True, so the explanation names "yes". Fewer arguments give generic text.
            /// </summary>
            private static (string explanation, string partResult) ParseIf(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                int pIndex = expr.IndexOf('(');
                int pEnd = FindMatchingParenthesis(expr);
                if (pIndex < 0 || pEnd < 0)
                    return ("IF 条件判断函数", "");

                string argsStr = expr.Substring(pIndex + 1, pEnd - pIndex - 1);
                var args = SplitArguments(argsStr);

                if (args.Count >= 3)
                {
                    string condition = args[0];
                    string trueVal = args[1];
                    string falseVal = args.Count > 2 ? args[2] : "";

                    // EvaluateExpression judges a constant condition such as TRUE or 1 without
                    // calling Excel.
                    string condResult = EvaluateExpression(condition, excelApp);
                    bool condMet = condResult.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
                                   (double.TryParse(condResult, out double nv) && nv != 0);

                    return ($"【IF 条件判断函数】\n  功能：根据条件的真假，返回不同的结果\n  第1步：计算条件表达式 {condition}\n    条件结果 = {condResult}（{(condMet ? "条件成立" : "条件不成立")}）\n  第2步：根据条件选择返回值\n    如果条件成立 → 返回结果1：{trueVal}\n    如果条件不成立 → 返回结果2：{falseVal}\n  第3步：确定最终结果\n    因为条件为：{(condMet ? "TRUE(成立)" : "FALSE(不成立)")}，所以返回 → {(condMet ? trueVal : falseVal)}\n  → 这个返回值将作为外层公式的输入继续参与计算", "");
                }

                return ("【IF 条件判断函数】\n  功能：根据条件返回不同结果\n  参数1：条件表达式，Excel 会判断它是真(TRUE)还是假(FALSE)\n  参数2：条件成立时的返回值\n  参数3：条件不成立时的返回值\n  最终返回值将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseAnd(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【AND 逻辑与函数】\n  功能：判断多个条件是否「同时成立」\n  规则：所有条件都为 TRUE → 返回 TRUE\n        只要有一个条件为 FALSE → 返回 FALSE\n  简单理解：就像考试每门课都要及格，缺一不可", "");
            }

            private static (string explanation, string partResult) ParseOr(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【OR 逻辑或函数】\n  功能：判断多个条件中是否「至少有一个成立」\n  规则：只要有一个条件为 TRUE → 返回 TRUE\n        所有条件都为 FALSE → 才返回 FALSE\n  简单理解：就像多条路到达目的地，只要有一条路通就行", "");
            }

            private static (string explanation, string partResult) ParseNot(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【NOT 逻辑非函数】\n  功能：对逻辑结果进行取反操作\n  规则：TRUE 变成 FALSE，FALSE 变成 TRUE\n  简单理解：把「是」变成「否」，把「否」变成「是」", "");
            }

            /// <summary>
            /// Needs at least three arguments. Only the lookup value is evaluated; the table range
            /// and the column index appear as written.
            /// </summary>
            private static (string explanation, string partResult) ParseVlookup(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                int pIndex = expr.IndexOf('(');
                int pEnd = FindMatchingParenthesis(expr);
                if (pIndex < 0 || pEnd < 0)
                    return ("垂直查找", "");

                string argsStr = expr.Substring(pIndex + 1, pEnd - pIndex - 1);
                var args = SplitArguments(argsStr);

                if (args.Count >= 3)
                {
                    string lookupVal = args[0];
                    string tableRange = args[1];
                    string colIndex = args[2];
                    string lookupResult = EvaluateExpression(lookupVal, excelApp);

                    return ($"【VLOOKUP 垂直查找函数】\n" +
                        $"  功能：在指定区域的第一列中搜索匹配值，找到后返回该行指定列的值\n\n" +
                        $"  第1步：确定要查找的值\n" +
                        $"    查找值 = {lookupVal}，计算后为 → {lookupResult}\n\n" +
                        $"  第2步：确定查找范围\n" +
                        $"    在表格区域 {tableRange} 中搜索\n\n" +
                        $"  第3步：在 {tableRange} 的第一列中，从上到下逐行比对\n" +
                        $"    找到第一个等于 {lookupResult} 的行\n\n" +
                        $"  第4步：找到匹配行后\n" +
                        $"    返回该行第 {colIndex} 列对应的值\n\n" +
                        $"  → 这个查找到的值将代入上层公式继续计算", "");
                }

                return ("垂直查找函数", "");
            }

            /// <summary>
            /// Fixed text only; unlike ParseVlookup, nothing here is evaluated.
            /// </summary>
            private static (string explanation, string partResult) ParseHlookup(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【HLOOKUP 水平查找函数】\n  功能：在区域第一行中搜索指定值，找到后返回该列指定行的值\n  与 VLOOKUP 的区别：HLOOKUP 是一行一行水平查找，VLOOKUP 是一列一列垂直查找\n  → 查找到的值将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseIndex(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【INDEX 索引函数】\n  功能：根据行号和列号，返回区域中对应位置单元格的值\n  好比在一个表格中，告诉函数「第几行、第几列」，它就把对应位置的值取出来\n  → 取出的值将代入上层公式继续计算", "");
            }

            /// <summary>
            /// Fixed text. Inside INDEX, a MATCH call gets its own rows through ParseFunction's
            /// recursion over INDEX's arguments.
            /// </summary>
            private static (string explanation, string partResult) ParseMatch(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【MATCH 匹配函数】\n  功能：在区域中搜索指定值，返回它所在的位置（第几个）\n  常与 INDEX 配合使用：先用 MATCH 找到位置，再用 INDEX 取出对应的值\n  → 返回的位置序号将代入上层公式继续计算", "");
            }

            /// <summary>
            /// Fixed text; the '&amp;' path in ParseExpression computes the equivalent operator
            /// form itself.
            /// </summary>
            private static (string explanation, string partResult) ParseConcatenate(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【CONCATENATE 连接函数】\n  功能：将多个文本或数值依次拼接成一个字符串\n  效果等同于用 & 符号连接，例如 A&B 等同于 CONCATENATE(A,B)\n  → 拼接后的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseLeft(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【LEFT 左侧截取函数】\n  功能：从文本的左边开始，截取指定个数的字符\n  例如 LEFT(\"你好世界\",2) → 取左边2个字 → \"你好\"\n  → 截取后的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseRight(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【RIGHT 右侧截取函数】\n  功能：从文本的右边开始，截取指定个数的字符\n  例如 RIGHT(\"你好世界\",2) → 取右边2个字 → \"世界\"\n  → 截取后的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseMid(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【MID 中间截取函数】\n  功能：从文本的指定位置开始，截取指定长度的字符\n  参数1：源文本，参数2：从第几个字开始，参数3：取几个字\n  → 截取后的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseLen(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【LEN 长度函数】\n  功能：计算文本字符串中有多少个字符（包括空格和标点）\n  例如 LEN(\"Hello\") → 5，LEN(\"你好\") → 2\n  → 字符个数将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseFind(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【FIND 查找位置函数（区分大小写）】\n  功能：在一个文本中查找另一个文本，返回第一次出现的位置\n  注意：区分大小写！FIND(\"a\",\"ABC\") 会找不到，因为 A 和 a 不同\n  → 返回的位置将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseSearch(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【SEARCH 搜索位置函数（不区分大小写）】\n  功能：在一个文本中搜索另一个文本出现的位置\n  与 FIND 不同的是：不区分大小写，还支持通配符 ? 和 *\n  → 返回的位置将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseSubstitute(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【SUBSTITUTE 替换函数】\n  功能：把文本中的旧内容换成新内容\n  可以指定替换第几次出现的旧内容\n  例如 SUBSTITUTE(\"苹果苹果\",\"苹\",\"水\") → \"水果水果\"\n  → 替换后的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseReplace(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【REPLACE 位置替换函数】\n  功能：从文本的某个位置开始，替换掉指定长度的字符\n  与 SUBSTITUTE 的区别：REPLACE 按位置替换，SUBSTITUTE 按内容替换\n  → 替换后的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseTrim(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【TRIM 清除多余空格函数】\n  功能：删除文本首尾的空格，并把中间连续多个空格压缩成单个空格\n  常用于清理从网页或其他系统导入后带有许多多余空格的数据\n  → 清理后的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseUpper(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【UPPER 转大写函数】\n  功能：把文本中的所有小写字母转换成大写字母\n  例如 UPPER(\"hello\") → \"HELLO\"\n  → 转换后的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseLower(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【LOWER 转小写函数】\n  功能：把文本中的所有大写字母转换成小写字母\n  例如 LOWER(\"HELLO\") → \"hello\"\n  → 转换后的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseProper(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【PROPER 首字母大写函数】\n  功能：把文本中每个单词的首字母大写，其余字母小写\n  例如 PROPER(\"hello world\") → \"Hello World\"\n  → 转换后的文本将代入上层公式继续计算", "");
            }

            /// <summary>
            /// Fixed text. A literal digits argument adds no row, though it still advances the step
            /// counter.
            /// </summary>
            private static (string explanation, string partResult) ParseRound(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【ROUND 四舍五入函数】\n  功能：将数字按指定小数位数进行四舍五入\n  参数1：要舍入的数字，参数2：保留几位小数（负数表示舍入到十位、百位等）\n  → 舍入后的数值将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseRoundup(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【ROUNDUP 向上舍入函数】\n  功能：将数字按指定位数向上（远离0的方向）舍入，始终进位\n  例如 ROUNDUP(3.141,2) → 3.15（即使第三位是1也进位）\n  → 舍入后的数值将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseRounddown(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【ROUNDDOWN 向下舍入函数】\n  功能：将数字按指定位数向下（靠近0的方向）舍入，直接截断\n  不进行四舍五入，多余的小数位直接丢弃\n  → 舍入后的数值将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseAbs(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【ABS 绝对值函数】\n  功能：去掉数字的符号，只保留数值大小\n  例如 ABS(-5) → 5，ABS(5) → 5\n  → 得到的结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseSqrt(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【SQRT 平方根函数】\n  功能：计算数字的正平方根（开根号）\n  例如 SQRT(9) → 3，因为 3×3=9\n  注意：参数必须 ≥ 0，负数没有实数平方根\n  → 平方根结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParsePower(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【POWER 幂函数】\n  功能：计算底数的指数次方\n  例如 POWER(2,3) → 8，即 2³ = 2×2×2 = 8\n  → 幂运算结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseMod(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【MOD 取余函数】\n  功能：返回两数相除后的余数\n  例如 MOD(10,3) → 1，因为 10÷3=3 余 1\n  常用于判断奇偶或循环周期\n  → 余数结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseInt(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【INT 向下取整函数】\n  功能：将数字向下取整到最接近的整数\n  正数直接去掉小数，负数向更小的方向取值\n  例如 INT(3.7)→3，INT(-3.7)→-4\n  → 取整结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseTrunc(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【TRUNC 截断函数】\n  功能：直接截断数字的小数部分，保留指定位数\n  与 INT 的区别：TRUNC(-3.7)→-3，而 INT(-3.7)→-4\n  → 截断结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseCeiling(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【CEILING 向上舍入函数】\n  功能：将数字向上舍入到指定步长的倍数\n  例如 CEILING(17,5)→20（向上取最接近的5的倍数）\n  → 舍入结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseFloor(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【FLOOR 向下舍入函数】\n  功能：将数字向下舍入到指定步长的倍数\n  例如 FLOOR(17,5)→15（向下取最接近的5的倍数）\n  → 舍入结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseDate(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【DATE 日期函数】\n  功能：根据年、月、日三个数字创建一个日期\n  例如 DATE(2024,1,15) → 2024年1月15日\n  如果月份超过12，会自动进位到年份\n  → 产生的日期值将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseTime(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【TIME 时间函数】\n  功能：根据时、分、秒三个数字创建一个时间\n  例如 TIME(14,30,0) → 下午2点30分\n  → 产生的时间值将代入上层公式继续计算", "");
            }

            /// <summary>
            /// TODAY takes no arguments, so SplitArguments returns an empty list and only the call
            /// row is added.
            /// </summary>
            private static (string explanation, string partResult) ParseToday(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【TODAY 今天函数】\n  功能：返回电脑系统的当前日期\n  无需参数，每次打开文件时自动更新为当天日期\n  → 当天日期将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseNow(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【NOW 现在函数】\n  功能：返回电脑系统的当前日期+时间\n  无需参数，每次打开文件时自动更新\n  → 当前日期时间将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseYear(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【YEAR 年份提取函数】\n  功能：从一个日期中提取出年份\n  例如 YEAR(\"2024-01-15\") → 2024\n  → 提取的年份将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseMonth(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【MONTH 月份提取函数】\n  功能：从一个日期中提取出月份（1~12）\n  例如 MONTH(\"2024-01-15\") → 1\n  → 提取的月份将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseDay(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【DAY 天数提取函数】\n  功能：从一个日期中提取出当月第几天（1~31）\n  例如 DAY(\"2024-01-15\") → 15\n  → 提取的天数将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseHour(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【HOUR 小时提取函数】\n  功能：从一个时间中提取出小时数（0~23）\n  例如 HOUR(\"14:30:00\") → 14\n  → 提取的小时数将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseMinute(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【MINUTE 分钟提取函数】\n  功能：从一个时间中提取出分钟数（0~59）\n  例如 MINUTE(\"14:30:00\") → 30\n  → 提取的分钟数将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseSecond(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【SECOND 秒数提取函数】\n  功能：从一个时间中提取出秒数（0~59）\n  例如 SECOND(\"14:30:25\") → 25\n  → 提取的秒数将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseDatedif(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【DATEDIF 日期差函数】\n  功能：计算两个日期之间相差多少年/多少月/多少天\n  这是一个隐藏函数，输入时不会有提示，但功能正常\n  → 日期差结果将代入上层公式继续计算", "");
            }

            /// <summary>
            /// Fixed text; a quoted format argument is a constant and gets no row.
            /// </summary>
            private static (string explanation, string partResult) ParseText(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【TEXT 格式化函数】\n  功能：把数字按你指定的格式转换成文本\n  例如 TEXT(1234.56,\"#,##0.00\") → \"1,234.56\"\n  → 格式化后的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseValue(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【VALUE 转数值函数】\n  功能：把看似数字的文本转换成真正的数值\n  例如 VALUE(\"123\") → 数字 123\n  → 转换后的数值将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseN(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【N 函数】\n  功能：将各种类型的值转换成数字\n  数值→保持原样，日期→转成序列号，TRUE→1，其他→0\n  → 转换后的数字将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseT(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【T 函数】\n  功能：提取参数的文本内容\n  如果参数是文本→返回原文本，如果不是文本→返回空字符串\n  → 提取的文本将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseIsnumber(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【ISNUMBER 判断函数】\n  功能：检查一个值是不是数字\n  是数字→返回 TRUE，不是数字→返回 FALSE\n  → 判断结果 TRUE/FALSE 将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseIstext(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【ISTEXT 判断函数】\n  功能：检查一个值是不是文本\n  是文本→返回 TRUE，不是文本→返回 FALSE\n  → 判断结果 TRUE/FALSE 将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseIsblank(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【ISBLANK 判空函数】\n  功能：检查单元格是否真的没有任何内容\n  完全为空→返回 TRUE，有内容（包括空格）→返回 FALSE\n  → 判断结果 TRUE/FALSE 将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseIserror(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【ISERROR 错误检测函数】\n  功能：检查计算结果是否出现了任何类型的错误\n  如 #N/A、#VALUE!、#REF!、#DIV/0! 等都视为错误\n  有错误→返回 TRUE，没有错误→返回 FALSE\n  → 检测结果将代入上层公式继续计算", "");
            }

            /// <summary>
            /// Fixed text. The Result column still shows Excel's value for the whole call.
            /// </summary>
            private static (string explanation, string partResult) ParseIferror(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【IFERROR 错误处理函数】\n  功能：如果公式计算出错，就用你指定的值代替，否则正常显示\n  相当于给公式加了一个安全网，即使出错也不会显示难看的错误代码\n  例如 IFERROR(A1/B1,\"计算出错\") → 如果B1=0不出错，就正常显示\n  → 返回的结果（正常值或替代值）将代入上层公式继续计算", "");
            }

            /// <summary>
            /// Fixed text. A whole-column argument such as A:A gets a reference row whose value is
            /// the whole-column summary, not the cells.
            /// </summary>
            private static (string explanation, string partResult) ParseSumif(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【SUMIF 条件求和函数】\n  功能：只对满足条件的单元格求和\n  参数1：条件判断区域，参数2：条件，参数3：实际求和区域\n  例如 SUMIF(A:A,\"苹果\",B:B) → 把A列中苹果对应B列的值加起来\n  → 求和结果将代入上层公式继续计算", "");
            }

            /// <summary>
            /// Fixed text. The criteria are not paired up here; ParseFunction handles each argument
            /// on its own.
            /// </summary>
            private static (string explanation, string partResult) ParseSumifs(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【SUMIFS 多条件求和函数】\n  功能：对同时满足多个条件的单元格求和\n  参数1：实际求和区域\n  后续参数成对出现：(条件区域1,条件1, 条件区域2,条件2 ...)\n  → 求和结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseCountif(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【COUNTIF 条件计数函数】\n  功能：统计满足条件的单元格个数\n  例如 COUNTIF(A1:A10,\">90\") → 统计A1到A10中大于90的有几个\n  → 计数的结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseCountifs(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【COUNTIFS 多条件计数函数】\n  功能：统计同时满足多个条件的单元格个数\n  与 COUNTIF 的区别：可以设置多个筛选条件\n  → 计数的结果将代入上层公式继续计算", "");
            }

            private static (string explanation, string partResult) ParseAverageif(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【AVERAGEIF 条件平均值函数】\n  功能：对满足条件的单元格计算平均值\n  参数1：条件判断区域，参数2：条件，参数3：实际求平均值区域\n  → 平均值结果将代入上层公式继续计算", "");
            }

            /// <summary>
            /// Fixed text, like the other conditional-aggregate builders; its ranges still get
            /// reference rows from ParseFunction.
            /// </summary>
            private static (string explanation, string partResult) ParseAverageifs(string expr, Microsoft.Office.Interop.Excel.Application excelApp)
            {
                return ("【AVERAGEIFS 多条件平均值函数】\n  功能：对同时满足多个条件的单元格计算平均值\n  参数1：实际求平均区域，后续参数成对出现\n  → 平均值结果将代入上层公式继续计算", "");
            }
        }
    }
}
