/*
 * Provides the add-in's everyday Word commands, each a public static method that reads the current
 * selection or active document through WordHelper, edits it through the Word interop object model,
 * and reports the outcome with WordHelper.Info or Error. The largest group converts money amounts.
 * Digits, or digits followed by 元, get a （大写：…） suffix built by ConvertAmountToChinese.
 * RestoreToLower parses such uppercase text back with TryParseChineseAmount and appends a ￥
 * amount. Both directions first gather insertion offsets relative to a scope range, then write
 * them from last to first so earlier offsets stay valid, and both inspect up to 64 characters
 * after a match to skip amounts already converted. The commands share no state except the compiled
 * regex fields and constants.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using Word = Microsoft.Office.Interop.Word;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using QRCoder;
using System.Windows.Forms;

namespace AlmeRia
{
    // ══════════════════════════════════════════════════════════
    // 常用功能实现
    // ══════════════════════════════════════════════════════════
    static class CommonFeatures
    {
        /// <summary>
        /// Sets the first-line indent of every paragraph in the selection to 0.74 cm converted to
        /// points; a paragraph that rejects the setting is skipped silently, and the confirmation
        /// is shown either way.
        /// </summary>
        public static void ParagraphIndent()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            foreach (Paragraph p in sel.Paragraphs)
            {
                try { p.FirstLineIndent = Ribbon.WordApp.CentimetersToPoints(0.74f); }
                catch { }
            }
            WordHelper.Info("已设置首行缩进2字符");
        }
        /// <summary>
        /// For each selected cell, sums or multiplies the numeric cells to its left in the same
        /// row, or above it in the same column, divides by the chosen unit, formats the result and
        /// writes it into that cell with the chosen bold, color, fill and alignment. Cells in the
        /// last row look upward first and all others look left first; if the first direction yields
        /// no numbers, the other direction is tried before the cell counts as failed.
        /// </summary>
        public static void TableCalc()
        {
            Table tbl = WordHelper.GetSelectedTable();
            if (tbl == null) { WordHelper.Error("请先将光标放在表格中"); return; }

            Selection sel = WordHelper.Selection;
            var cells = new List<Cell>();
            // Selection.Cells can throw or come back empty for some selections, so the cells of
            // the selection's range are tried as a fallback.
            try { if (sel != null) foreach (Cell c in sel.Cells) cells.Add(c); } catch { }
            if (cells.Count == 0)
            {
                try { if (sel != null) foreach (Cell c in sel.Range.Cells) cells.Add(c); } catch { }
            }
            if (cells.Count == 0) { WordHelper.Error("请先选中表格中要放置计算结果的单元格"); return; }

            bool useSum, useProduct, useThousand, bold, useMarkColor, useFillColor;
            double divisor;
            int decimals, markColor, fillColor;
            WdParagraphAlignment wdAlign;
            // Every dialog value is copied into locals inside the using block, so the dialog is
            // disposed before any cell is edited; cancelling returns with the table untouched.
            using (var dlg = new TableCalcDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                useSum = dlg.Sum;
                useProduct = dlg.Product;
                // A zero or negative unit is replaced by 1, so the division further down never
                // divides by zero or flips the sign.
                divisor = dlg.UnitDivisor <= 0 ? 1 : dlg.UnitDivisor;
                useThousand = dlg.UseThousandSeparator;
                decimals = dlg.Decimals;
                bold = dlg.Bold;
                useMarkColor = dlg.MarkColor;
                markColor = dlg.MarkColorWdValue;
                useFillColor = dlg.FillColor;
                fillColor = dlg.FillColorWdValue;
                // Align 0 maps to left, 2 to right, 3 to justify, and any other value to center.
                wdAlign = dlg.Align == 0 ? WdParagraphAlignment.wdAlignParagraphLeft
                        : (dlg.Align == 2 ? WdParagraphAlignment.wdAlignParagraphRight
                        : (dlg.Align == 3 ? WdParagraphAlignment.wdAlignParagraphJustify
                        : WdParagraphAlignment.wdAlignParagraphCenter));
            }

            // The row count only decides which cells count as the last row and so prefer the
            // column above.
            int totalRows = GetTableRowCount(tbl);
            int doneAbove = 0, doneLeft = 0, failed = 0;

            try
            {
                foreach (Cell cell in cells)
                {
                    int r, c;
                    try { r = cell.RowIndex; c = cell.ColumnIndex; }
                    catch { failed++; continue; }

                    // Example: in a 5-row table, a cell at row 5, column 3 first collects rows 1
                    // to 4 of column 3, while a cell at row 2, column 4 first collects columns 1
                    // to 3 of row 2.
                    bool useAbove = r >= totalRows;
                    List<double> nums = useAbove ? CollectAbove(tbl, r, c) : CollectLeft(tbl, r, c);
                    if (nums.Count == 0) { useAbove = !useAbove; nums = useAbove ? CollectAbove(tbl, r, c) : CollectLeft(tbl, r, c); }
                    if (nums.Count == 0) { failed++; continue; }

                    double value;
                    // Product is used only when product is checked and sum is not; with both or
                    // neither checked the numbers are summed. Example: nums 2, 3, 4 give 24 as a
                    // product or 9 as a sum, and with a divisor of 10 the sum becomes 0.9.
                    if (useProduct && !useSum)
                    {
                        value = 1.0; foreach (double n in nums) value *= n;
                    }
                    else
                    {
                        value = 0.0; foreach (double n in nums) value += n;
                    }
                    value = value / divisor;
                    string text = FormatNumber(value, useThousand, decimals);

                    try
                    {
                        // Assigning Text replaces the cell's whole previous content; the
                        // formatting is then applied to the entire cell range, not only to the new
                        // digits.
                        cell.Range.Text = text;
                        Range rng = cell.Range;
                        if (bold) rng.Font.Bold = 1;
                        if (useMarkColor) rng.Font.Color = (WdColor)markColor;
                        if (useFillColor) cell.Shading.BackgroundPatternColor = (WdColor)fillColor;
                        rng.ParagraphFormat.Alignment = wdAlign;
                    }
                    catch { failed++; continue; }

                    // Counts by the direction actually used after any fallback, which the summary
                    // message reports separately.
                    if (useAbove) doneAbove++; else doneLeft++;
                }
            }
            catch (Exception ex) { WordHelper.Error("运算失败：" + ex.Message); return; }

            int done = doneAbove + doneLeft;
            if (done == 0)
            {
                WordHelper.Info("所选单元格都没有找到可计算的数值（左侧或上方均无数值）。");
                return;
            }
            string action = (useProduct && !useSum) ? "求积" : "求和";
            var msg = new StringBuilder();
            msg.Append(string.Format("已计算 {0} 个单元格（{1}）", done, action));
            if (doneLeft > 0) msg.Append(string.Format("\n取左侧数据：{0} 个", doneLeft));
            if (doneAbove > 0) msg.Append(string.Format("\n取上方数据：{0} 个", doneAbove));
            if (failed > 0) msg.Append(string.Format("\n有 {0} 个单元格未找到可计算的数值，已跳过", failed));
            WordHelper.Info(msg.ToString());
        }

        /// <summary>
        /// Reads rows 1 to row-1 of the given column, stripping the end-of-cell marks, line breaks
        /// and spaces that Word appends to cell text. Cells that fail to parse as double under the
        /// current culture, or that cannot be addressed because of merging, are skipped. An empty
        /// list tells the caller to try the other direction.
        /// </summary>
        private static List<double> CollectAbove(Table tbl, int row, int col)
        {
            var nums = new List<double>();
            for (int r = 1; r < row; r++)
            {
                try
                {
                    string txt = tbl.Cell(r, col).Range.Text.Trim(new char[] { '\r', '\a', '\n', ' ' });
                    double v;
                    if (double.TryParse(txt, out v)) nums.Add(v);
                }
                catch { }
            }
            return nums;
        }

        /// <summary>
        /// Same as CollectAbove but walks columns 1 to col-1 of the given row.
        /// </summary>
        private static List<double> CollectLeft(Table tbl, int row, int col)
        {
            var nums = new List<double>();
            for (int c = 1; c < col; c++)
            {
                try
                {
                    string txt = tbl.Cell(row, c).Range.Text.Trim(new char[] { '\r', '\a', '\n', ' ' });
                    double v;
                    if (double.TryParse(txt, out v)) nums.Add(v);
                }
                catch { }
            }
            return nums;
        }

        /// <summary>
        /// Returns Rows.Count when Word can supply it; otherwise returns the highest RowIndex found
        /// among all cells, and 0 if that scan fails too. With 0, every cell has r &gt;= totalRows
        /// and so tries the column above first.
        /// </summary>
        private static int GetTableRowCount(Table tbl)
        {
            try { return tbl.Rows.Count; } catch { }
            int maxRow = 0;
            try
            {
                foreach (Cell c in tbl.Range.Cells)
                {
                    try { if (c.RowIndex > maxRow) maxRow = c.RowIndex; } catch { }
                }
            }
            catch { }
            return maxRow;
        }

        /// <summary>
        /// "F" gives fixed decimals with no grouping, while "N" adds the current culture's group
        /// separators. Example: 1234.5 with 2 decimals gives "1234.50" or "1,234.50". A negative
        /// decimal count is clamped to 0.
        /// </summary>
        private static string FormatNumber(double v, bool useThousand, int decimals)
        {
            if (decimals < 0) decimals = 0;
            if (!useThousand)
                return v.ToString("F" + decimals.ToString());
            return v.ToString("N" + decimals.ToString());
        }

        /// <summary>
        /// Prepends a number and "、" to each paragraph in the selection. Styles "2" to "5" use
        /// ten-entry symbol lists that repeat through the modulo, so the 11th paragraph gets the
        /// first symbol again. Any other input, including "1", produces 1, 2, 3 and so on.
        /// Cancelling the prompt returns without change.
        /// </summary>
        public static void InsertNumbering()
        {
            string style = WordHelper.Input("请输入编号样式（1-阿拉伯数字 2-中文数字 3-罗马数字 4-甲乙丙丁 5-子丑寅卯）：", "插入编号", "1");
            if (style == null) return;
            Selection sel = WordHelper.Selection; if (sel == null) return;
            string[] numbers;
            switch (style)
            {
                case "2": numbers = new[] { "一", "二", "三", "四", "五", "六", "七", "八", "九", "十" }; break;
                case "3": numbers = new[] { "Ⅰ", "Ⅱ", "Ⅲ", "Ⅳ", "Ⅴ", "Ⅵ", "Ⅶ", "Ⅷ", "Ⅸ", "Ⅹ" }; break;
                case "4": numbers = new[] { "甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸" }; break;
                case "5": numbers = new[] { "子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉" }; break;
                default: numbers = null; break;
            }
            int count = sel.Paragraphs.Count;
            int idx = 0;
            foreach (Paragraph p in sel.Paragraphs)
            {
                try
                {
                    // Example: with style "2", idx 10 gives numbers[0], which is "一"; with the
                    // default style, idx 10 gives "11".
                    string num = numbers != null ? numbers[idx % numbers.Length] : (idx + 1).ToString();
                    p.Range.InsertBefore(num + "、");
                    // idx advances only after a successful insert, so the reported count excludes
                    // paragraphs whose insert threw.
                    idx++;
                }
                catch { }
            }
            WordHelper.Info(string.Format("已为 {0} 个段落添加编号", idx));
        }
        /// <summary>
        /// Encodes the selected text, trimmed; if the selection is missing or blank, it prompts for
        /// content instead. Cancelling the prompt returns, while an empty answer is still passed on
        /// for encoding.
        /// </summary>
        public static void QRCode()
        {
            Selection sel = WordHelper.Selection;
            if (sel == null || string.IsNullOrWhiteSpace(sel.Text))
            {
                string input = WordHelper.Input("请输入要生成二维码的内容：", "二维码", "");
                if (input == null) return;
                GenerateQRCode(input);
                return;
            }
            GenerateQRCode(sel.Text.Trim());
        }

        /// <summary>
        /// Builds the code at error-correction level Q with 10 pixels per module, saves it as PNG
        /// under a fixed file name in the temp folder, inserts that file as an inline picture at
        /// the selection, adds a paragraph mark after it, and then deletes the file. Any failure in
        /// these steps is reported through the catch below.
        /// </summary>
        private static void GenerateQRCode(string text)
        {
            try
            {
                using (QRCodeGenerator generator = new QRCodeGenerator())
                using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q))
                using (QRCoder.QRCode qr = new QRCoder.QRCode(data))
                using (Bitmap bitmap = qr.GetGraphic(10))
                {
                    // The fixed name means each call overwrites the file left by the previous one.
                    string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renrifen_qr.png");
                    bitmap.Save(tempPath, System.Drawing.Imaging.ImageFormat.Png);
                    Selection sel = WordHelper.Selection;
                    sel.InlineShapes.AddPicture(tempPath);
                    sel.TypeParagraph();
                    System.IO.File.Delete(tempPath);
                    WordHelper.Info("已生成二维码");
                }
            }
            catch (Exception ex)
            {
                WordHelper.Error("生成二维码失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Types a new paragraph, then the trimmed selected text wrapped in asterisks in a 36-point
        /// "Code 39" font. The asterisks are the Code 39 start and stop characters. The bars appear
        /// only where that font is installed; otherwise the text shows in a substitute font.
        /// </summary>
        public static void Barcode()
        {
            Selection sel = WordHelper.Selection;
            if (sel == null || string.IsNullOrWhiteSpace(sel.Text))
            {
                WordHelper.Info("请先选中要生成条形码的数字文本");
                return;
            }
            string barcode = sel.Text.Trim();
            try
            {
                // 使用Code 39条形码字体
                sel.TypeParagraph();
                sel.Font.Name = "Code 39";
                sel.Font.Size = 36;
                sel.TypeText("*" + barcode + "*");
                WordHelper.Info("已生成条形码（需安装 Code 39 字体）");
            }
            catch (Exception ex)
            {
                WordHelper.Error("生成条形码失败：" + ex.Message);
            }
        }
        /// <summary>
        /// Prompts with today's date in yyyy-M-d form, parses the answer with the current culture,
        /// and shows the Gregorian date, the DayOfWeek enum name and the lunar date.
        /// </summary>
        public static void Calendar()
        {
            string dateStr = WordHelper.Input("请输入日期（如：2024-1-15）：", "查日历", DateTime.Today.ToString("yyyy-M-d"));
            if (dateStr == null) return;
            DateTime dt;
            if (!DateTime.TryParse(dateStr, out dt)) { WordHelper.Error("日期格式无效"); return; }
            string lunar = GetLunarDate(dt);
            WordHelper.Info(string.Format("公历：{0:yyyy年M月d日}\n星期：{1}\n农历：{2}",
                dt, dt.DayOfWeek, lunar));
        }

        /// <summary>
        /// Looks up the lunar year number, month and day through ChineseLunisolarCalendar and maps
        /// month and day to their traditional names by index. A date outside the calendar's
        /// supported range throws, and the catch then returns "未知".
        /// </summary>
        private static string GetLunarDate(DateTime dt)
        {
            string[] lunarMonths = { "正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "腊" };
            string[] lunarDays = {
                "初一","初二","初三","初四","初五","初六","初七","初八","初九","初十",
                "十一","十二","十三","十四","十五","十六","十七","十八","十九","二十",
                "廿一","廿二","廿三","廿四","廿五","廿六","廿七","廿八","廿九","三十"
            };
            try
            {
                System.Globalization.ChineseLunisolarCalendar lunar = new System.Globalization.ChineseLunisolarCalendar();
                int m = lunar.GetMonth(dt), d = lunar.GetDayOfMonth(dt), y = lunar.GetYear(dt);
                return string.Format("{0}年 {1}月{2}", y, lunarMonths[m - 1], lunarDays[d - 1]);
            }
            catch { return "未知"; }
        }
        /// <summary>
        /// Inserts a symbol at the selection. The named symbols are checked first; otherwise the
        /// trimmed input must be an integer from 1 to 20, which maps to a circled digit, for
        /// example "7" to "⑦". Anything else shows an error and inserts nothing.
        /// </summary>
        public static void CircledNumber()
        {
            string input = WordHelper.Input("请输入编号（1-20）或符号名称（如：平方、立方、摄氏度、千分号、不等号、平方米、除号）：", "带圈数值", "1");
            if (input == null) return;
            Selection sel = WordHelper.Selection;
            string inp = input.Trim();
            // 优先处理特殊符号名称
            string special;
            switch (inp)
            {
                case "平方": special = "²"; break;          // 上标2
                case "立方": special = "³"; break;          // 上标3
                case "摄氏度": special = "℃"; break;        // 摄氏度符号
                case "千分号": special = "‰"; break;        // 千分号
                case "不等号": special = "≠"; break;        // 不等号
                case "平方米": special = "㎡"; break;       // 平方米专用符号
                case "除号": special = "÷"; break;          // 数学除号
                default: special = ""; break;
            }
            // 如果不是特殊符号，则尝试解析为带圈数字
            if (string.IsNullOrEmpty(special) && int.TryParse(inp, out int n) && n >= 1 && n <= 20)
            {
                string[] circledNumbers = { "①","②","③","④","⑤","⑥","⑦","⑧","⑨","⑩","⑪","⑫","⑬","⑭","⑮","⑯","⑰","⑱","⑲","⑳" };
                special = circledNumbers[n - 1];
            }
            if (!string.IsNullOrEmpty(special))
            {
                sel.TypeText(special);
                WordHelper.Info("已插入");
            }
            else
                WordHelper.Error("无效的编号或符号");
        }
        /// <summary>
        /// Calls RemoveNumbers on each paragraph of the selection that has list numbering, passing
        /// Type.Missing for the optional number type. Paragraphs without numbering, and those whose
        /// call throws, are left as they are.
        /// </summary>
        public static void ManualNumbering()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            try
            {
                foreach (Paragraph p in sel.Paragraphs)
                {
                    try
                    {
                        if (p.Range.ListFormat.ListType != WdListType.wdListNoNumbering)
                        {
                            object oMissing = System.Type.Missing;
                            p.Range.ListFormat.RemoveNumbers(ref oMissing);
                        }
                    }
                    catch { }
                }
                WordHelper.Info("已将自动编号转换为手动编号");
            }
            catch (Exception ex) { WordHelper.Error("操作失败：" + ex.Message); }
        }
        public static void InvertSelection()
        {
            WordHelper.Info("反向选择：选中当前未选中的文字。请先选中一部分文字，然后运行此功能。");
        }
        /// <summary>
        /// Copies every signed integer or decimal in the selection to the clipboard, one per line.
        /// Example: "-3.5度，共12" yields "-3.5" and "12", while "1,234" yields "1" and "234" because
        /// commas are not part of the pattern.
        /// </summary>
        public static void ExtractNumber()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            MatchCollection matches = Regex.Matches(sel.Text, @"-?\d+(\.\d+)?");
            var sb = new StringBuilder();
            foreach (Match m in matches) sb.AppendLine(m.Value);
            if (sb.Length > 0)
            {
                System.Windows.Forms.Clipboard.SetText(sb.ToString());
                WordHelper.Info(string.Format("已提取 {0} 个数值到剪贴板", matches.Count));
            }
            else WordHelper.Info("未找到数值");
        }
        /// <summary>
        /// Switches the whole document's font color between black and white, and sets the
        /// background fill to the paired RGB value. A document with mixed font colors does not read
        /// back as black, so it takes the else branch and becomes black text.
        /// </summary>
        public static void DayNightMode()
        {
            WordDocument doc = WordHelper.ActiveDoc; if (doc == null) return;
            try
                {   FillFormat fill = doc.Background.Fill;
                    if (doc.Content.Font.Color == WdColor.wdColorBlack)
                    { doc.Content.Font.Color = WdColor.wdColorWhite; fill.ForeColor.RGB = 0; }
                    else
                    { doc.Content.Font.Color = WdColor.wdColorBlack; fill.ForeColor.RGB = 16777215; }
                WordHelper.Info("已切换显示模式");
            }
            catch (Exception ex) { WordHelper.Error("操作失败：" + ex.Message); }
        }
        /// <summary>
        /// SelectFile returns null when the dialog is cancelled; otherwise the chosen image is
        /// inserted inline at the selection.
        /// </summary>
        public static void Signature()
        {
            string path = WordHelper.SelectFile("图片|*.jpg;*.jpeg;*.png;*.bmp", "选择签名/签章图片");
            if (path == null) return;
            WordHelper.Selection.InlineShapes.AddPicture(path);
            WordHelper.Info("已插入签名/签章");
        }
        /// <summary>
        /// Uses the same number pattern as ExtractNumber and reports the sum, the average to two
        /// decimals and the count. Example: "3 and 4.5" gives sum 7.5, average 3.75, count 2; with
        /// no numbers, the average stays 0 instead of dividing by zero.
        /// </summary>
        public static void SelectNumbers()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            MatchCollection matches = Regex.Matches(sel.Text, @"-?\d+(\.\d+)?");
            double sum = 0, avg = 0; int count = 0;
            foreach (Match m in matches)
            {
                if (double.TryParse(m.Value, out double val)) { sum += val; count++; }
            }
            avg = count > 0 ? sum / count : 0;
            WordHelper.Info(string.Format("选中数值统计：\n合计：{0}\n平均：{1:F2}\n数量：{2}", sum, avg, count));
        }
        public static void ContractManage()
        {
            WordHelper.Info("合同管理功能：\n1. 逐条更新：通过输入框逐条更新合同中的目标值\n2. 批量更新：将所有原值导出到Excel，录入新值后一次性写入\n此功能需要选择合同模板文档。");
        }
        /// <summary>
        /// Inserts a hard page break at the selection through InsertBreak, which takes the break
        /// type by reference.
        /// </summary>
        public static void FreePaging()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            try
            {
                object breakType = WdBreakType.wdPageBreak;
                sel.InsertBreak(ref breakType);
                WordHelper.Info("已插入分页符");
            }
            catch (Exception ex) { WordHelper.Error("操作失败：" + ex.Message); }
        }
        // ── 金额大小写互转 ──
        private const string UpperChars = "[零壹贰叁肆伍陆柒捌玖拾佰仟万亿元圆角分负整]";
        /// <summary>
        /// YuanSuffixRe, LowerSuffixRe and FormatLowerAmount must use this same full-width
        /// character, so that amounts already restored are recognised.
        /// </summary>
        private const string RmbSymbol = "\uFFE5";   // ￥ 人民币符号（全角）
        /// <summary>
        /// Captures a signed integer or decimal followed by optional whitespace and 元. Example: in
        /// "共 1200.5 元" the capture is "1200.5", and the match ends after 元, which is where the
        /// uppercase suffix is inserted.
        /// </summary>
        private static readonly Regex YuanSuffixRe = new Regex(@"(-?\d+(?:\.\d+)?)\s*元", RegexOptions.Compiled);
        /// <summary>
        /// Matches full-width parentheses that contain an optional "大写：" label and one or more
        /// uppercase-amount characters; it is used only to detect a suffix that is already present.
        /// </summary>
        private static readonly Regex UpperParenRe = new Regex(@"（(?:大写：)?[零壹贰叁肆伍陆柒捌玖拾佰仟万亿元圆角分负整]+）", RegexOptions.Compiled);
        /// <summary>
        /// Same shape as UpperParenRe, but captures the uppercase text inside the parentheses so it
        /// can be parsed back to a number.
        /// </summary>
        private static readonly Regex RestoreParenRe = new Regex(@"（(?:大写：)?([零壹贰叁肆伍陆柒捌玖拾佰仟万亿元圆角分负整]+)）", RegexOptions.Compiled);
        /// <summary>
        /// Matches an unbracketed uppercase amount: optional 负, digits and units, 元, then 整, or a 角
        /// digit with an optional 分 digit, or a 分 digit alone. Example: "捌佰元整" matches, but "捌佰元"
        /// alone does not, because a tail is required.
        /// </summary>
        private static readonly Regex StandaloneUpperRe = new Regex(@"负?[零壹贰叁肆伍陆柒捌玖拾佰仟万亿]+元(?:整|[零壹贰叁肆伍陆柒捌玖]角(?:[零壹贰叁肆伍陆柒捌玖]分)?|[零壹贰叁肆伍陆柒捌玖]分)", RegexOptions.Compiled);
        /// <summary>
        /// Matches the ￥ form with exactly two decimals written by FormatLowerAmount, so
        /// RestoreRange can tell that an amount already has its lowercase suffix.
        /// </summary>
        private static readonly Regex LowerSuffixRe = new Regex(@"￥-?\d+\.\d{2}", RegexOptions.Compiled);

        // 判断文本是否以括号格式的大写金额开头（转换时用来跳过已处理的数字）
        private static bool StartsWithUpperParen(string s)
        {
            // The match must start at index 0, so leading whitespace makes this false;
            // AppendUpperForYuanSuffix skips spaces and tabs before calling it.
            if (string.IsNullOrEmpty(s)) return false;
            Match m = UpperParenRe.Match(s);
            return m.Success && m.Index == 0;
        }
        /// <summary>
        /// Example: 1200.5 gives "（大写：壹仟贰佰元伍角）".
        /// </summary>
        private static string FormatUpperParen(double amount)
        {
            return "（大写：" + ConvertAmountToChinese(amount) + "）";
        }
        /// <summary>
        /// Appends an uppercase suffix to money amounts in the selection. A selection with a
        /// positive Cells.Count goes to the per-cell path. Otherwise, if the trimmed selection
        /// parses as one number, the suffix goes directly after that number. Failing both, every
        /// "number元" in the selection is converted in one batch.
        /// </summary>
        public static void AmountToChinese()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            try
            {
                // 多单元格或行/列选中范围
                int cellCount = 0; try { cellCount = sel.Cells.Count; } catch { }
                if (cellCount > 0) { ConvertAmountInTableCells(sel); return; }
                string selText = sel.Text;
                if (string.IsNullOrEmpty(selText)) { WordHelper.Error("请先选中要转换的数值"); return; }
                // Selection.Text 尾部可能带 \r（段落）或 \a（表格单元格），都要去掉
                string selTrimmedE = selText.Trim().TrimEnd(new char[] { '\a' })
                    .Trim();
                double value;
                if (double.TryParse(selTrimmedE, out value))
                  {
                    // 定位数字本身在文档中的结束位置，大写金额追加在其后
                    int r = selText.IndexOf(selTrimmedE, StringComparison.Ordinal);
                    if (r < 0) r = 0;
                    int insertPos = sel.Start + r + selTrimmedE.Length;

                    int endChar = sel.Document.Content.End;
                    // Reads up to 64 characters after the number, stopping at the document end, to
                    // check for an existing suffix so that running the command twice does not add
                    // a second one.
                    string tail = insertPos < endChar
                        ? sel.Document.Range(insertPos, Math.Min(insertPos + 64, endChar)).Text
                        : "";
                    if (StartsWithUpperParen(tail))
                    {
                        WordHelper.Info("该数值已添加过大写，无需重复转换");
                        return;
                    }
                    string suffix = FormatUpperParen(value);
                    // Setting Text on a collapsed range inserts the suffix without replacing any
                    // existing text.
                    sel.Document.Range(insertPos, insertPos).Text = suffix;
                    WordHelper.Info("已添加：" + selTrimmedE + suffix);
                  }
                else
                {
                    int done = AppendUpperForYuanSuffix(sel.Range, selText);
                    if (done > 0)
                        WordHelper.Info(string.Format("已批量转换 {0} 处后缀为\u201c元\u201d的金额", done));
                    else
                        WordHelper.Error("未找到可转换的数值：请选中单个数字、表格单元格区域，或含\u201c数字元\u201d的文本");
                }
            }
            catch (Exception ex) { WordHelper.Error("转换失败：" + ex.Message); }
        }
        /// <summary>
        /// Converts each selected cell separately after collecting the cells into a list, before
        /// any cell is edited. Empty cells are ignored without being counted. A cell already
        /// containing a bracketed uppercase amount counts as skipped. A cell that is a bare number
        /// gets the suffix after its trimmed length from the cell start. Any other cell is tried
        /// for "number元" amounts, and counts as failed when none are found.
        /// </summary>
        private static void ConvertAmountInTableCells(Selection sel)
        {
            var cells = new List<Cell>();
            foreach (Cell fc in sel.Cells) cells.Add(fc);
            int total = cells.Count;
            int done = 0, skipped = 0, failed = 0;
            for (int i = 0; i < total; i++)
            {
                Range cr;
                try { cr = cells[i].Range; } catch { continue; }
                string cv = (cr.Text ?? string.Empty).Trim().TrimEnd(
                    new char[] { '\a' }).Trim();
                if (cv.Length == 0) continue;
                if (UpperParenRe.IsMatch(cv)) { skipped++; continue; }
                double value;
                if (double.TryParse(cv, out value))
                {
                    int endRel = cr.Start + cv.Length;
                    sel.Document.Range(endRel, endRel).Text = FormatUpperParen(value);
                    done++;
                    continue;
                }
                // The raw cell text is passed on, so match offsets line up with cr.Start.
                int appended = AppendUpperForYuanSuffix(cr, cr.Text);
                if (appended > 0) { done += appended; continue; }
                failed++;
            }
            string msg = string.Format("表格批量转换完成，成功 {0} 个单元格", done);
            if (skipped > 0) msg += string.Format("；{0} 个已含大写已跳过", skipped);
            if (failed > 0) msg += string.Format("；{0} 个内容不是有效金额", failed);
            WordHelper.Info(msg);
        }
        /// <summary>
        /// Appends an uppercase suffix after each "number元" in text, where offsets are relative to
        /// scope.Start, and returns how many were added. Example: in "100元和200元" the matches end at
        /// offsets 4 and 9. Inserting at 9 first leaves offset 4 valid, whereas inserting at 4
        /// first would shift the second position by the suffix length.
        /// </summary>
        private static int AppendUpperForYuanSuffix(Word.Range scope, string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int contentEnd = scope.Document.Content.End;

            // 先完整遍历替换点，避免 Range.Text 修改影响到后续的 Range.Start 计算
            // （按位置从后往前替换，前面金额的位置不受影响）
            var jobs = new List<KeyValuePair<int, double>>();
            foreach (Match m in YuanSuffixRe.Matches(text))
            {
                double value;
                // A capture that fails to parse is skipped, and no suffix is inserted for it.
                if (!double.TryParse(m.Groups[1].Value, out value)) continue;

                int amountEndRel = m.Index + m.Length;
                int absEnd = scope.Start + amountEndRel;
                string after = absEnd < contentEnd
                    ? scope.Document.Range(absEnd, Math.Min(absEnd + 64, contentEnd)).Text
                    : "";
                // Spaces and tabs after 元 are skipped, so "100元 （大写：壹佰元整）" is also recognised as
                // done.
                int p = 0;
                while (p < after.Length && (after[p] == ' ' || after[p] == '\t')) p++;
                if (StartsWithUpperParen(after.Substring(p))) continue;
                jobs.Add(new KeyValuePair<int, double>(amountEndRel, value));
            }
            // Applies the gathered insertions from the highest offset down; the return value is
            // the number of suffixes written.
            for (int i = jobs.Count - 1; i >= 0; i--)
            {
                int absPos = scope.Start + jobs[i].Key;
                scope.Document.Range(absPos, absPos).Text = FormatUpperParen(jobs[i].Value);
            }
            return jobs.Count;
        }
        /// <summary>
        /// Walks the digits of the integer part from the left, appending each nonzero digit with
        /// its place unit; zero digits add nothing except the 万 and 亿 units at places 4 and 8. The
        /// fraction is rounded to whole fen and split into 角 and 分, or 整 when it is zero. Example:
        /// 3050.25 gives 叁仟, 伍拾, 元, 贰角, 伍分, that is "叁仟伍拾元贰角伍分".
        /// </summary>
        private static string ConvertAmountToChinese(double amount)
        {
            if (amount == 0) return "零元整";
            string[] dxws = new[] { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };
            // Twelve place units cover integer parts of up to twelve digits; a longer integer part
            // indexes past the array and throws, and the caller's catch reports it.
            string[] units = new[] { "", "拾", "佰", "仟", "万", "拾", "佰", "仟", "亿", "拾", "佰", "仟" };
            long intPart = (long)Math.Abs(amount);
            int fenInt = (int)Math.Round((Math.Abs(amount) - intPart) * 100);
            var words = new StringBuilder();
            if (amount < 0) words.Append("负");
            string ip = intPart.ToString();
            int len = ip.Length;
            for (int i = 0; i < len; i++)
            {
                int digit = int.Parse(ip[i].ToString());
                int unit = len - 1 - i;
                if (digit != 0) words.Append(dxws[digit] + units[unit]);
                else if (unit == 4 || unit == 8) words.Append(units[unit]);
            }
            words.Append("元");
            if (fenInt == 0) words.Append("整");
            else
            {
                int jiao = fenInt / 10, fen = fenInt % 10;
                if (jiao != 0) words.Append(dxws[jiao] + "角");
                if (fen != 0) words.Append(dxws[fen] + "分");
            }
            return words.ToString();
        }

        /// <summary>
        /// Appends a ￥ lowercase amount after each uppercase amount in the selection, either cell
        /// by cell or over the selected range, and never alters the existing text. If a plain
        /// selection yields nothing, it looks for a bracketed uppercase amount right after the
        /// selection. This lets a user select just "800" in front of "（大写：捌佰元整）" and still have it
        /// restored.
        /// </summary>
        public static void RestoreToLower()
        {
            Selection sel = WordHelper.Selection;
            if (sel == null) return;
            try
            {
                // 多单元格或行/列选中范围
                int cellCount = 0; try { cellCount = sel.Cells.Count; } catch { }
                int total;
                if (cellCount > 0)
                {
                    var cells = new List<Cell>();
                    foreach (Cell fc in sel.Cells) cells.Add(fc);
                    total = 0;
                    foreach (Cell fc in cells)
                    {
                        Range cr;
                        try { cr = fc.Range; } catch { continue; }
                        total += RestoreRange(cr);
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(sel.Text))
                    { WordHelper.Error("请先选中要还原的大写金额"); return; }
                    total = RestoreRange(sel.Range);
                    if (total == 0)
                    {
                        int contentEnd = sel.Document.Content.End;
                        // Reading past the document end is avoided by clamping the look-ahead
                        // window to Content.End.
                        if (sel.End < contentEnd)
                        {
                            string afterText = sel.Document.Range(
                                sel.End, Math.Min(sel.End + 64, contentEnd)).Text;
                            int skip = 0;
                            while (skip < afterText.Length
                                && (afterText[skip] == ' ' || afterText[skip] == '\t')) skip++;
                            if (skip < afterText.Length)
                            {
                                Match tm = UpperParenRe.Match(afterText.Substring(skip));
                                if (tm.Success && tm.Index == 0)
                                {
                                    // The range is widened to run from the selection start to the
                                    // end of the bracketed amount, so RestoreRange sees the whole
                                    // bracket.
                                    total = RestoreRange(sel.Document.Range(
                                        sel.Start, sel.End + skip + tm.Length));
                                }
                            }
                        }
                    }
                }
                if (total > 0)
                    WordHelper.Info(string.Format("已在原数据后追加 {0} 处{1}小写金额（原有数字和大写均未改动）",
                        total, RmbSymbol));
                else
                    WordHelper.Error("选区内未找到可还原的大写金额（如\u201c（大写：捌佰元整）\u201d），或均已追加过小写");
            }
            catch (Exception ex) { WordHelper.Error("还原失败：" + ex.Message); }
        }
        /// <summary>
        /// Returns true when the text at startRel, after any spaces and tabs, begins with a ￥
        /// amount that has two decimals; this keeps repeated runs from adding a second lowercase
        /// amount.
        /// </summary>
        private static bool AlreadyHasLowerSuffix(string text, int startRel)
        {
            // 跳过空白后，判断紧跟其后的是否已是“￥数字”形式的小写金额
            int p = startRel;
            while (p < text.Length && (text[p] == ' ' || text[p] == '\t')) p++;
            if (p >= text.Length) return false;
            Match m = LowerSuffixRe.Match(text, p);
            return m.Success && m.Index == p;
        }

        /// <summary>
        /// InsertAt is an offset into the scope's text; Value is a decimal, so cents stay exact
        /// when the amount is formatted.
        /// </summary>
        private sealed class RestoreJob { public int InsertAt; public decimal Value; }
        /// <summary>
        /// Makes two passes over the scope's text. First it finds bracketed amounts, recording each
        /// bracket's span. Then it finds unbracketed amounts, skipping any that lie wholly inside a
        /// recorded span, so the 元…整 text inside a bracket is not restored twice. It inserts from
        /// the last offset backwards and returns the number of insertions.
        /// </summary>
        private static int RestoreRange(Word.Range scope)
        {
            string text = scope.Text;
            if (string.IsNullOrEmpty(text)) return 0;
            var jobs = new List<RestoreJob>();
            var parenRanges = new List<KeyValuePair<int, int>>();

            // 1) 先处理带“（大写：…）”的括注形式
            foreach (Match m in RestoreParenRe.Matches(text))
            {
                decimal value;
                string upper = m.Groups[1].Value;
                if (!TryParseChineseAmount(upper, out value)) continue;
                int insertAt = m.Index + m.Length;
                // The span is recorded before the already-restored check, so even a finished
                // bracket still shields its inner text from the second pass.
                parenRanges.Add(new KeyValuePair<int, int>(m.Index, insertAt));
                if (AlreadyHasLowerSuffix(text, insertAt)) continue;
                jobs.Add(new RestoreJob { InsertAt = insertAt, Value = value });
            }
            // 2) 再处理不带括号的独立大写金额
            foreach (Match m in StandaloneUpperRe.Matches(text))
            {
                bool inside = false;
                foreach (var pr in parenRanges)
                    if (m.Index >= pr.Key && m.Index + m.Length <= pr.Value) { inside = true; break; }
                if (inside) continue;
                decimal value;
                string upper = m.Value;
                if (!TryParseChineseAmount(upper, out value)) continue;
                int insertAt = m.Index + m.Length;
                if (AlreadyHasLowerSuffix(text, insertAt)) continue;
                jobs.Add(new RestoreJob { InsertAt = insertAt, Value = value });
            }

            // 从后往前追加，保证前面的替换点不受影响
            for (int i = jobs.Count - 1; i >= 0; i--)
            {
                int absPos = scope.Start + jobs[i].InsertAt;
                scope.Document.Range(absPos, absPos).Text = FormatLowerAmount(jobs[i].Value);
            }
            return jobs.Count;
        }

        /// <summary>
        /// Formats with the invariant culture, so the decimal mark is always a period and two
        /// decimals are kept. The sign goes before the symbol; for example, -12.5 becomes
        /// "-￥12.50".
        /// </summary>
        private static string FormatLowerAmount(decimal v)
        {
            // 小写金额保留两位小数（符合财务单据习惯）
            string num = Math.Abs(v).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            return (v < 0 ? "-" : "") + RmbSymbol + num;
        }

        /// <summary>
        /// Returns -1 for any character that is not an uppercase digit; the caller then treats it
        /// as a unit or ignores it.
        /// </summary>
        private static int ChineseDigit(char c)
        {
            switch (c)
            {
                case '零': return 0;
                case '壹': return 1;
                case '贰': return 2;
                case '叁': return 3;
                case '肆': return 4;
                case '伍': return 5;
                case '陆': return 6;
                case '柒': return 7;
                case '捌': return 8;
                case '玖': return 9;
                default: return -1;
            }
        }
        /// <summary>
        /// Parses an uppercase amount into a decimal. cur holds the latest digit, sub builds the
        /// part below 万, and 万 or 亿 multiply and flush sub into intVal. The characters after 元 or 圆
        /// give 角 and 分 from the digit just before each marker. Example: "叁仟伍拾元贰角伍分" gives 3000,
        /// then 3050, plus 0.2 and 0.05, for 3050.25. Another example: "壹万伍" gives 10000 at 万, plus
        /// 5, for 10005.
        /// </summary>
        private static bool TryParseChineseAmount(string s, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Removing 整 first means "捌佰元整" splits into integer part "捌佰" and an empty fraction
            // part.
            s = s.Trim().Replace("整", "");
            bool neg = false;
            if (s.StartsWith("负")) { neg = true; s = s.Substring(1); }

            int yuanIdx = s.IndexOf('元');
            if (yuanIdx < 0) yuanIdx = s.IndexOf('圆');
            string integerPart = yuanIdx >= 0 ? s.Substring(0, yuanIdx) : s;
            string fenPart = (yuanIdx >= 0 && yuanIdx + 1 < s.Length) ? s.Substring(yuanIdx + 1) : "";

            long intVal = 0, sub = 0, cur = 0;
            bool has = false;
            foreach (char ch in integerPart)
            {
                int d = ChineseDigit(ch);
                // A digit replaces cur rather than adding to it, so a 零 placeholder just sets cur
                // to 0.
                if (d >= 0) { cur = d; has = true; continue; }
                switch (ch)
                {
                    case '拾': sub += cur * 10; cur = 0; has = true; break;
                    case '佰': sub += cur * 100; cur = 0; has = true; break;
                    case '仟': sub += cur * 1000; cur = 0; has = true; break;
                    case '万': sub += cur; intVal += sub * 10000; sub = 0; cur = 0; has = true; break;
                    case '亿':
                        sub += cur; intVal += sub * 100000000; sub = 0; cur = 0; has = true; break;
                }
            }
            sub += cur; intVal += sub;

            decimal fen = 0;
            int jiaoIdx = fenPart.IndexOf('角');
            if (jiaoIdx >= 1) { int dj = ChineseDigit(fenPart[jiaoIdx - 1]); if (dj >= 0) fen += dj * 0.1m; }
            int fenIdx = fenPart.IndexOf('分');
            if (fenIdx >= 1) { int df = ChineseDigit(fenPart[fenIdx - 1]); if (df >= 0) fen += df * 0.01m; }
            // has stays false only when no digit, unit, 角 or 分 was seen; for example "元" alone
            // fails the parse instead of yielding zero.
            if (jiaoIdx >= 0 || fenIdx >= 0) has = true;
            if (!has) return false;
            value = (neg ? -1m : 1m) * (intVal + fen);
            return true;
        }
        /// <summary>
        /// Runs only the "number元" batch conversion over the whole selection, with no single-number
        /// or per-cell path.
        /// </summary>
        public static void AmountYuanToUpper()
        {
            // 遍历选区所有含"数字元"的文字，追加大写金额
            Selection sel = WordHelper.Selection;
            if (sel == null) return;
            try
            {
                int done = AppendUpperForYuanSuffix(sel.Range, sel.Text);
                if (done > 0)
                    WordHelper.Info(string.Format("已批量转换 {0} 处后缀为\u201c元\u201d的金额", done));
                else
                    WordHelper.Error("选区内未找到后缀为\u201c元\u201d的数值，或均已添加过大写");
            }
            catch (Exception ex) { WordHelper.Error("转换失败：" + ex.Message); }
        }
        /// <summary>
        /// Multiplies every number that has a decimal point by 100 and appends "%", for example
        /// 0.125 to "12.5%"; integers such as "5" are left alone. Assigning sel.Text replaces the
        /// whole selection with the rebuilt string.
        /// </summary>
        public static void DecimalToPercent()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            string s = sel.Text;
            s = Regex.Replace(s, @"(-?\d+\.\d+)", m =>
            {
                double v; return double.TryParse(m.Value, out v) ? (v * 100).ToString("G") + "%" : m.Value;
            });
            sel.Text = s;
            WordHelper.Info("已转换为百分比");
        }
        /// <summary>
        /// Evaluates the trimmed selection as a DataTable.Compute expression and only reports the
        /// result, leaving the document unchanged. Example: "(2+3)*4" gives 20; text that is not a
        /// valid expression ends in the error message.
        /// </summary>
        public static void CalcExpression()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            string expr = sel.Text.Trim();
            try
            {
                var dt = new System.Data.DataTable();
                var result = dt.Compute(expr, null);
                WordHelper.Info(string.Format("表达式结果：{0}", result));
            }
            catch { WordHelper.Error("表达式无效"); }
        }
        /// <summary>
        /// Adds group separators to numbers whose integer part has at least four digits. The
        /// lookbehind keeps digits after a decimal point from matching on their own. The format
        /// keeps at most three decimals, so 12345.6789 becomes "12,345.679", and 1234 becomes
        /// "1,234". The separators follow the current culture.
        /// </summary>
        public static void ThousandsSeparator()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            string s = sel.Text;
            s = Regex.Replace(s, @"\b(?<![\d.])(\d{4,})(?:\.\d+)?\b", m =>
            {
                double v; if (!double.TryParse(m.Value, out v)) return m.Value;
                if (Math.Abs(v) < 1000) return m.Value;
                return v.ToString("#,##0.###");
            });
            sel.Text = s;
            WordHelper.Info("已添加千分位分隔符");
        }
        /// <summary>
        /// Mode "1" maps ASCII punctuation to full-width forms; any other non-null answer maps
        /// back. Going to full width, every straight double quote becomes a left curly quote and
        /// every single quote a left single quote; going back, both left and right curly quotes map
        /// to the straight forms.
        /// </summary>
        public static void PunctuationFullHalf()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            string mode = WordHelper.Input("请选择：1-半角转全角 2-全角转半角", "标点统一", "1");
            if (mode == null) return;
            string s = sel.Text;
            if (mode == "1")
                s = s.Replace(",", "，").Replace(".", "。").Replace(";", "；").Replace(":", "：")
                     .Replace("?", "？").Replace("!", "！").Replace("\"", "“").Replace("'", "‘")
                     .Replace("(", "（").Replace(")", "）").Replace("[", "【").Replace("]", "】");
            else
                s = s.Replace("，", ",").Replace("。", ".").Replace("；", ";").Replace("：", ":")
                     .Replace("？", "?").Replace("！", "!").Replace("“", "\"").Replace("”", "\"")
                     .Replace("‘", "'").Replace("’", "'").Replace("（", "(").Replace("）", ")")
                     .Replace("【", "[").Replace("】", "]");
            sel.Text = s;
            WordHelper.Info("已统一标点");
        }
        public static void QuickSettings()
        {
            WordHelper.Info("快捷设置：\n1. 自动编号\n2. 禁止Internet及网络路径替换为超链接\n3. 禁止插入自动创建绘图画布\n4. 切换输入模式");
        }
        /// <summary>
        /// Calls Unprotect with no password only when some protection type is set; if Word refuses,
        /// the exception ends in the error message.
        /// </summary>
        public static void UnlockEditing()
        {
            WordDocument doc = WordHelper.ActiveDoc; if (doc == null) return;
            try
            {
                if (doc.ProtectionType != WdProtectionType.wdNoProtection)
                { object missing = System.Type.Missing; doc.Unprotect(ref missing); WordHelper.Info("已解除限制编辑"); }
                else WordHelper.Info("文档未设置限制编辑");
            }
            catch (Exception ex) { WordHelper.Error("解除失败：" + ex.Message); }
        }
        /// <summary>
        /// XORs each UTF-16 character of the selection with the password character at the same
        /// position modulo its length, then writes the result back over the selection. Applying the
        /// same key sequence again reverses the XOR. Passwords of eight or more characters are
        /// accepted, and the output can contain control characters.
        /// </summary>
        public static void ParagraphEncrypt()
        {
            Selection sel = WordHelper.Selection;
            if (sel == null || string.IsNullOrWhiteSpace(sel.Text)) { WordHelper.Error("请先选中要加密的段落"); return; }
            string pwd = WordHelper.Input("请输入8位密码：", "段落加密", "");
            if (pwd == null || pwd.Length < 8) { WordHelper.Error("密码至少8位"); return; }
            string text = sel.Text;
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // 简单XOR加密
                char encrypted = (char)(c ^ pwd[i % pwd.Length]);
                sb.Append(encrypted);
            }
            sel.Text = sb.ToString();
            WordHelper.Info("已加密段落");
        }
        /// <summary>
        /// Collects text that matches any of three patterns: a character doubled, a character
        /// tripled, or a two-character pair repeated. Results are deduplicated in first-seen order.
        /// Example: "好好学习习习" gives "好好" and "习习" from the first pattern and "习习习" from the second.
        /// </summary>
        public static void LocateDuplicateWords()
        {
            WordDocument doc = WordHelper.ActiveDoc; if (doc == null) return;
            string text = doc.Content.Text;
            string[] duplicatePatterns = { @"(\w)\1", @"(\w)\1\1", @"(\w{2})\1" };
            var results = new List<string>();
            foreach (string pattern in duplicatePatterns)
            {
                MatchCollection matches = Regex.Matches(text, pattern);
                foreach (Match m in matches)
                {
                    if (!results.Contains(m.Value)) results.Add(m.Value);
                }
            }
            if (results.Count > 0)
                WordHelper.Info(string.Format("找到 {0} 个重复字词：\n{1}", results.Count, string.Join("、", results)));
            else
                WordHelper.Info("未找到重复字词");
        }
        /// <summary>
        /// Counts the paragraphs whose text, including the paragraph mark, contains the string with
        /// a case-sensitive ordinal check, and calls Select on each of them.
        /// </summary>
        public static void SelectParagraphsByString()
        {
            string searchText = WordHelper.Input("请输入目标字符串：", "选择包含目标字符串的段落", "");
            if (searchText == null) return;
            WordDocument doc = WordHelper.ActiveDoc; if (doc == null) return;
            int count = 0;
            foreach (Paragraph p in doc.Paragraphs)
            {
                if (p.Range.Text.Contains(searchText)) { p.Range.Select(); count++; }
            }
            WordHelper.Info(string.Format("已选中 {0} 个包含 '{1}' 的段落", count, searchText));
        }
        public static void SelectParagraphsByFontColor()
        {
            WordDocument doc = WordHelper.ActiveDoc; if (doc == null) return;
            try
            {
                // The target is the font color at the current selection; a selection with mixed
                // colors does not yield a single color, so only paragraphs that also read as mixed
                // compare equal.
                WdColor targetColor = WordHelper.Selection.Font.Color;
                int count = 0;
                foreach (Paragraph p in doc.Paragraphs)
                {
                    try { if (p.Range.Font.Color == targetColor) { p.Range.Select(); count++; } }
                    catch { }
                }
                WordHelper.Info(string.Format("已选中 {0} 个相同字体颜色的段落", count));
            }
            catch (Exception ex) { WordHelper.Error("操作失败：" + ex.Message); }
        }
        /// <summary>
        /// A paragraph with only part of its text highlighted does not read back as no highlight,
        /// so it is counted here as well.
        /// </summary>
        public static void SelectHighlightedParagraphs()
        {
            WordDocument doc = WordHelper.ActiveDoc; if (doc == null) return;
            int count = 0;
            foreach (Paragraph p in doc.Paragraphs)
            {
                try { if (p.Range.HighlightColorIndex != WdColorIndex.wdNoHighlight) { p.Range.Select(); count++; } }
                catch { }
            }
            WordHelper.Info(string.Format("已选中 {0} 个有背景突显的段落", count));
        }
        /// <summary>
        /// A paragraph counts as plain text when its range contains no table and no inline picture;
        /// floating shapes are not checked.
        /// </summary>
        public static void SelectTextOnlyParagraphs()
        {
            WordDocument doc = WordHelper.ActiveDoc; if (doc == null) return;
            int count = 0;
            foreach (Paragraph p in doc.Paragraphs)
            {
                try
                {
                    if (p.Range.Tables.Count == 0 && p.Range.InlineShapes.Count == 0)
                    { p.Range.Select(); count++; }
                }
                catch { }
            }
            WordHelper.Info(string.Format("已选中 {0} 个纯文字段落", count));
        }
        /// <summary>
        /// Counts every substring of length 2 to 4 in the whole document text, including spaces,
        /// punctuation and paragraph marks, and lists the 20 most frequent. Example: "ABAB" gives
        /// AB 2 times, and BA, ABA, BAB and ABAB once each. OrderByDescending is stable, so ties
        /// keep the dictionary's enumeration order.
        /// </summary>
        public static void HighFrequencyWords()
        {
            WordDocument doc = WordHelper.ActiveDoc; if (doc == null) return;
            string text = doc.Content.Text;
            // 统计连续2-4字的词组
            var wordCount = new Dictionary<string, int>();
            for (int len = 2; len <= 4; len++)
            {
                for (int i = 0; i <= text.Length - len; i++)
                {
                    string word = text.Substring(i, len);
                    if (wordCount.ContainsKey(word)) wordCount[word]++;
                    else wordCount[word] = 1;
                }
            }
            var sorted = wordCount.OrderByDescending(kv => kv.Value).Take(20);
            var sb = new StringBuilder("高频词组（前20）：\n");
            foreach (var kv in sorted) sb.AppendLine(string.Format("{0}：{1}次", kv.Key, kv.Value));
            WordHelper.Info(sb.ToString());
        }
        /// <summary>
        /// Uses Unicode superscript and subscript characters instead of font formatting. The
        /// replacements also hit these strings inside longer words; for example, "mm2" becomes
        /// "mm²".
        /// </summary>
        public static void BatchSuperscript()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            string s = sel.Text;
            // 简单规则：常见单位和化学式替换为上标/下标字符
            s = s.Replace("M2", "M²").Replace("m2", "m²").Replace("M3", "M³").Replace("m3", "m³");
            s = s.Replace("H2O", "H₂O");
            sel.Text = s;
            WordHelper.Info("已批量设置上/下标");
        }
        /// <summary>
        /// Rewrites each "YYYY年M月D日" in the selection in Chinese numerals after checking that the
        /// date is valid, so a match such as "2023年2月30日" is left unchanged. Example: "2024年1月15日"
        /// becomes "二零二四年一月十五日". Replace changes every copy of the matched text at once, so a later
        /// identical match finds nothing left to replace.
        /// </summary>
        public static void DateToChinese()
        {
            Selection sel = WordHelper.Selection; if (sel == null) return;
            string s = sel.Text;
            // 匹配 YYYY年MM月DD日 格式
            foreach (Match m in Regex.Matches(s, @"(\d{4})年(\d{1,2})月(\d{1,2})日"))
            {
                DateTime dt;
                if (DateTime.TryParse(m.Groups[1].Value + "-" + m.Groups[2].Value + "-" + m.Groups[3].Value, out dt))
                {
                    string chinese = NumberToChinese(dt.Year) + "年" + NumberToChineseMonth(dt.Month) + "月" + NumberToChineseDay(dt.Day) + "日";
                    s = s.Replace(m.Value, chinese);
                }
            }
            sel.Text = s;
            WordHelper.Info("已转换日期为大写");
        }

        /// <summary>
        /// Spells each decimal digit separately with no place units, as used for years; for
        /// example, 2024 gives "二零二四".
        /// </summary>
        private static string NumberToChinese(int n)
        {
            string[] digits = { "零","一","二","三","四","五","六","七","八","九" };
            var sb = new StringBuilder();
            string ns = n.ToString();
            for (int i = 0; i < ns.Length; i++)
            {
                int d = ns[i] - '0';
                sb.Append(digits[d]);
            }
            return sb.ToString();
        }

        private static string NumberToChineseMonth(int n)
        {
            return new[] { "一","二","三","四","五","六","七","八","九","十","十一","十二" }[n - 1];
        }

        /// <summary>
        /// Builds day numerals with the tens spelled out. Examples: 9 gives "九", 10 gives "十", 15
        /// gives "十五", 21 gives "二十一" and 31 gives "三十一".
        /// </summary>
        private static string NumberToChineseDay(int n)
        {
            if (n < 10) return NumberToChinese(n);
            if (n == 10) return "十";
            if (n < 20) return "十" + (n > 10 ? NumberToChinese(n - 10) : "");
            if (n == 20) return "二十";
            if (n < 30) return "二十" + NumberToChinese(n - 20);
            if (n == 30) return "三十";
            return "三十" + NumberToChinese(n - 30);
        }
        /// <summary>
        /// Lists the text of paragraphs at outline levels 1 to 3; body text has a higher level
        /// value and fails the comparison. Blank headings are skipped, and paragraphs whose
        /// properties throw are ignored.
        /// </summary>
        public static void GenerateOutline()
        {
                WordDocument doc = WordHelper.ActiveDoc; if (doc == null) return;
            var sb = new StringBuilder();
            int count = 0;
            foreach (Paragraph p in doc.Paragraphs)
            {
                try
                {
                    if (p.OutlineLevel <= WdOutlineLevel.wdOutlineLevel3)
                    {
                        string text = p.Range.Text.Trim('\r', '\n');
                        if (!string.IsNullOrWhiteSpace(text)) { sb.AppendLine(text); count++; }
                    }
                }
                catch { }
            }
            if (count > 0)
                WordHelper.Info(string.Format("已生成大纲（{0}项）：\n{1}", count, sb.ToString()));
            else
                WordHelper.Info("未找到标题段落");
        }
        /// <summary>
        /// Searches forward from the selection for the first keyword only, split on the ASCII
        /// comma, wrapping to the document start when the end is reached. Every optional Execute
        /// argument is passed as Type.Missing, so the find settings made just before it apply.
        /// </summary>
        public static void FindNext()
        {
            string word = WordHelper.Input("请输入搜索关键字（多个用逗号分隔）：", "搜下一个", "");
            if (word == null) return;
            Find find = WordHelper.Selection.Find;
            find.ClearFormatting();
            find.Text = word.Split(',')[0].Trim();
            find.Forward = true;
            find.Wrap = WdFindWrap.wdFindContinue;
            object missing = System.Type.Missing;
            find.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
            WordHelper.Info("已定位到搜索结果");
        }
        /// <summary>
        /// For each comma-separated keyword, runs Replace All over the document content. "^&amp;"
        /// as the replacement text inserts the found text itself, so the words stay unchanged while
        /// the replacement's highlight formatting is applied to every occurrence.
        /// </summary>
        public static void MarkAll()
        {
            string keywords = WordHelper.Input("请输入要标示的关键字（多个用逗号分隔）：", "标示全部", "");
            if (keywords == null) return;
            WordDocument doc = WordHelper.ActiveDoc; if (doc == null) return;
            foreach (string kw in keywords.Split(','))
            {
                Find find = doc.Content.Find;
                find.ClearFormatting();
                find.Replacement.ClearFormatting();
                find.Text = kw.Trim();
                find.Replacement.Text = "^&";
                find.Replacement.Highlight = 7;
                find.Forward = true;
                find.Wrap = WdFindWrap.wdFindContinue;
                object missing = System.Type.Missing; object replaceAll = WdReplace.wdReplaceAll;
                find.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                             ref missing, ref missing, ref missing, ref missing, ref replaceAll, ref missing,
                             ref missing, ref missing, ref missing);
            }
            WordHelper.Info("已标示所有搜索目标");
        }
        public static void ExtractPinyin()
        {
                Selection sel = WordHelper.Selection;
                if (sel == null || string.IsNullOrWhiteSpace(sel.Text))
                {
                    WordHelper.Error("请先选中中文文本");
                    return;
                }

                WordHelper.Info("提取汉语拼音功能：\n请将选中的中文文本复制到拼音提取器中。\n此功能借助Word的拼音指南功能，识别的结果相当准确。");
        }
        /// <summary>
        /// Shows the activation dialog modally; an exception while creating or showing it is
        /// reported instead of being thrown.
        /// </summary>
        public static void VIPActivate()
        {
            try
            {
                VIPActivationDialog dlg = new VIPActivationDialog();
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                WordHelper.Error("打开VIP激活窗口失败：" + ex.Message);
            }
        }

    }
}
