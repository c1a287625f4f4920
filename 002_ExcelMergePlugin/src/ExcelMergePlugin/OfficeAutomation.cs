/*
 * Runs plans of Office actions and builds text snapshots of the active document, either through
 * the Excel application passed in or through a Word or PowerPoint instance that is already running
 * and is found through COM. CaptureSnapshot sends a normalized target to one of three capture
 * routines. Each returns a header, a SHA-256 fingerprint and a bounded text preview. Execute
 * validates the plan, then sends actions in order to per-application executors. It connects to
 * Word or PowerPoint once, reuses that object for the whole plan and stops running actions after
 * the first failure. COM objects obtained along the way are released in finally blocks through
 * ReleaseCom, and errors come back as text in the returned log or snapshot instead of as
 * exceptions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public static class OfficeAutomation
    {
        /// <summary>
        /// Does not throw to its caller: any exception, including the null-application check for
        /// Excel, is turned into a returned string that holds a failure label followed by the
        /// exception message.
        /// </summary>
        public static string CaptureSnapshot(Excel.Application excelApp, string target)
        {
            try
            {
                // The rest of the method compares only against "excel" and "word", so any other
                // normalized value falls through to the PowerPoint snapshot.
                target = OfficeActionPlanService.NormalizeTarget(target);
                if (target == "excel")
                {
                    if (excelApp == null) throw new InvalidOperationException("Excel 应用对象为空。");
                    return CaptureExcelSnapshot(excelApp);
                }
                if (target == "word") return CaptureWordSnapshot();
                return CapturePowerPointSnapshot();
            }
            catch (Exception ex)
            {
                return "快照获取失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Returns a multi-line log with one "[i/n] type (detail)：result" line per action and a
        /// closing summary line. If validation fails, every action is listed as not executed and
        /// nothing touches the document.
        /// </summary>
        public static string Execute(Excel.Application excelApp, OfficeActionPlan plan)
        {
            StringBuilder log = new StringBuilder();
            try
            {
                // A null plan is passed on with a null target. Any exception from validation, or
                // from the Excel null check just below, lands in the catch, where plan may still
                // be null.
                OfficeActionPlanService.Validate(plan, plan == null ? null : plan.Target);
                if (plan.Target == "excel" && excelApp == null)
                    throw new InvalidOperationException("Excel 应用对象为空。");
            }
            catch (Exception ex)
            {
                log.AppendLine("计划验证失败：" + ex.Message);
                // Starts at index 0 because no action has run yet. AppendUnexecuted returns
                // silently for a null plan or a null action list.
                AppendUnexecuted(plan, log, 0);
                log.Append("未执行任何动作。");
                return log.ToString();
            }

            log.AppendLine("目标：" + plan.Target + "；计划：" + plan.Summary);

            // Created lazily on the first Word or PowerPoint action and reused by every later
            // action in the plan, so the running instance is looked up only once. The finally
            // below releases it exactly once.
            object externalApp = null;
            bool encounteredFailure = false;
            try
            {
                for (int index = 0; index < plan.Actions.Count; index++)
                {
                    OfficeAction action = plan.Actions[index];
                    // For the third of five actions of type set_values with Range "A1:B2", the
                    // prefix reads "[3/5] set_values (A1:B2)".
                    string prefix = "[" + (index + 1).ToString() + "/" + plan.Actions.Count.ToString() + "] " + action.Type + " " + Describe(action);
                    // Once an action fails, each remaining action is only logged as skipped.
                    // Actions that already succeeded stay applied because nothing is undone.
                    if (encounteredFailure)
                    {
                        log.AppendLine(prefix + "：未执行（前一动作失败）");
                        continue;
                    }
                    try
                    {
                        if (plan.Target == "excel")
                        {
                            ExecuteExcelAction(excelApp, action);
                        }
                        else
                        {
                            // A failure to find a running instance is thrown inside this try, so
                            // it is logged as the failure of the current action and stops the
                            // rest.
                            if (externalApp == null) externalApp = ConnectActive(plan.Target);
                            if (plan.Target == "word") ExecuteWordAction(externalApp, action);
                            else ExecutePowerPointAction(externalApp, action);
                        }
                        log.AppendLine(prefix + "：成功");
                    }
                    catch (Exception ex)
                    {
                        encounteredFailure = true;
                        log.AppendLine(prefix + "：失败 - " + ex.Message);
                    }
                }
            }
            finally
            {
                // ReleaseCom ignores null, which covers Excel plans and plans that never
                // connected.
                ReleaseCom(externalApp);
            }

            log.Append(encounteredFailure ? "已在首个错误处停止，后续动作未执行。" : "全部动作执行成功。");
            return log.ToString();
        }

        /// <summary>
        /// Previews the top-left corner of the active sheet's UsedRange, capped at 20 rows by 10
        /// columns. It throws when there is no active workbook or when the active sheet is not a
        /// worksheet, for example a chart sheet.
        /// </summary>
        private static string CaptureExcelSnapshot(Excel.Application excelApp)
        {
            Excel.Workbook workbook = null;
            Excel.Worksheet sheet = null;
            Excel.Range used = null;
            Excel.Range rows = null;
            Excel.Range columns = null;
            Excel.Range preview = null;
            try
            {
                workbook = excelApp.ActiveWorkbook;
                if (workbook == null) throw new InvalidOperationException("没有活动工作簿。");
                sheet = workbook.ActiveSheet as Excel.Worksheet;
                if (sheet == null) throw new InvalidOperationException("活动对象不是工作表。");
                used = sheet.UsedRange;
                rows = used.Rows;
                columns = used.Columns;
                // For a used range of 50 rows by 3 columns, the preview is 20 by 3, anchored at
                // the used range's first cell.
                int previewRows = Math.Min(20, rows.Count);
                int previewColumns = Math.Min(10, columns.Count);
                preview = used.Resize[previewRows, previewColumns];
                // Value2 of a single cell is a scalar rather than a 2-D array. GetArrayValue
                // handles both shapes.
                object raw = preview.Value2;
                StringBuilder content = new StringBuilder();
                for (int row = 1; row <= previewRows; row++)
                {
                    for (int column = 1; column <= previewColumns; column++)
                    {
                        if (column > 1) content.Append('\t');
                        content.Append(CellText(GetArrayValue(raw, row, column), 200));
                    }
                    content.AppendLine();
                }
                // The fingerprint covers the workbook path, sheet name, used-range address and the
                // previewed text. Edits that fall outside the 20 by 10 preview and leave the
                // address unchanged therefore do not change the hash.
                string fingerprintText = Convert.ToString(workbook.FullName, CultureInfo.InvariantCulture) + "|" + sheet.Name + "|" + used.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) + "|" + content;
                return "文档指纹：" + Fingerprint(fingerprintText) + "\n工作簿：" + workbook.Name + "\n活动工作表：" + sheet.Name + "\n已用区域：" + used.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) + "（内容最多显示 20 行 × 10 列）\n" + content.ToString();
            }
            finally
            {
                // Released in the reverse order of acquisition. Entries never assigned are still
                // null and are skipped.
                ReleaseCom(preview);
                ReleaseCom(columns);
                ReleaseCom(rows);
                ReleaseCom(used);
                ReleaseCom(sheet);
                ReleaseCom(workbook);
            }
        }

        /// <summary>
        /// Uses late binding, so the same calls serve whichever program ID ConnectActive found
        /// running.
        /// </summary>
        private static string CaptureWordSnapshot()
        {
            object app = null;
            object document = null;
            object content = null;
            try
            {
                app = ConnectActive("word");
                document = ((dynamic)app).ActiveDocument;
                content = ((dynamic)document).Content;
                string text = Convert.ToString(((dynamic)content).Text, CultureInfo.InvariantCulture) ?? "";
                string name = Convert.ToString(((dynamic)document).Name, CultureInfo.InvariantCulture);
                string fullName = Convert.ToString(((dynamic)document).FullName, CultureInfo.InvariantCulture);
                // Content.End is reported as the character count. That count, together with the
                // truncated text, goes into the fingerprint.
                int length = Convert.ToInt32(((dynamic)content).End, CultureInfo.InvariantCulture);
                // Only the first 6000 characters are shown and hashed, so edits beyond that point
                // change the fingerprint only through the length.
                string snippet = text.Length <= 6000 ? text : text.Substring(0, 6000);
                return "文档指纹：" + Fingerprint(fullName + "|" + length.ToString() + "|" + snippet) + "\n文档：" + name + "\n字符数：" + length.ToString(CultureInfo.InvariantCulture) + "（正文最多显示 6000 字符）\n" + snippet;
            }
            finally
            {
                ReleaseCom(content);
                ReleaseCom(document);
                ReleaseCom(app);
            }
        }

        /// <summary>
        /// Reports the slide count, the index of the slide shown in the active window, the titles
        /// of up to the first 20 slides and the text of the active slide, limited to 4000
        /// characters.
        /// </summary>
        private static string CapturePowerPointSnapshot()
        {
            object app = null;
            object presentation = null;
            object slides = null;
            object window = null;
            object view = null;
            object activeSlide = null;
            try
            {
                app = ConnectActive("ppt");
                presentation = ((dynamic)app).ActivePresentation;
                slides = ((dynamic)presentation).Slides;
                int count = Convert.ToInt32(((dynamic)slides).Count, CultureInfo.InvariantCulture);
                window = ((dynamic)app).ActiveWindow;
                view = ((dynamic)window).View;
                // Any COM error while reading the window's view or its slide propagates to
                // CaptureSnapshot and becomes the failure message.
                activeSlide = ((dynamic)view).Slide;
                int activeIndex = Convert.ToInt32(((dynamic)activeSlide).SlideIndex, CultureInfo.InvariantCulture);
                StringBuilder titles = new StringBuilder();
                // With 35 slides, titles are read for slides 1 through 20. With 3 slides, for 1
                // through 3.
                for (int index = 1; index <= Math.Min(20, count); index++)
                {
                    object slide = null;
                    try
                    {
                        slide = ((dynamic)slides).Item(index);
                        titles.AppendLine(index.ToString(CultureInfo.InvariantCulture) + ". " + CellText(GetSlideTitle(slide), 500));
                    }
                    finally
                    {
                        // Slides.Item can hand back the same runtime wrapper already held in
                        // activeSlide. Final release here would then leave activeSlide unusable
                        // for GetSlideText, so that case is skipped and the outer finally releases
                        // it instead.
                        if (!ReferenceEquals(slide, activeSlide)) ReleaseCom(slide);
                    }
                }
                string activeText = GetSlideText(activeSlide, 4000);
                string presentationName = Convert.ToString(((dynamic)presentation).Name, CultureInfo.InvariantCulture);
                string fullName = Convert.ToString(((dynamic)presentation).FullName, CultureInfo.InvariantCulture);
                // The fingerprint combines the path, count, active index, title list and
                // active-slide text, so moving to another slide changes it.
                return "文档指纹：" + Fingerprint(fullName + "|" + count.ToString() + "|" + activeIndex.ToString() + "|" + titles + "|" + activeText) + "\n演示文稿：" + presentationName + "\n页数：" + count.ToString(CultureInfo.InvariantCulture) + "；当前页：" + activeIndex.ToString(CultureInfo.InvariantCulture) + "\n前 20 页标题：\n" + titles + "当前页文本（最多 4000 字符）：\n" + activeText;
            }
            finally
            {
                ReleaseCom(activeSlide);
                ReleaseCom(view);
                ReleaseCom(window);
                ReleaseCom(slides);
                ReleaseCom(presentation);
                ReleaseCom(app);
            }
        }

        /// <summary>
        /// The active workbook and sheet are read again for every action. An action that runs after
        /// add_worksheet therefore works on whatever sheet Excel reports as active at that moment.
        /// </summary>
        private static void ExecuteExcelAction(Excel.Application excelApp, OfficeAction action)
        {
            Excel.Workbook workbook = null;
            Excel.Worksheet sheet = null;
            try
            {
                workbook = excelApp.ActiveWorkbook;
                if (workbook == null) throw new InvalidOperationException("没有活动工作簿。");
                sheet = workbook.ActiveSheet as Excel.Worksheet;
                if (sheet == null) throw new InvalidOperationException("活动对象不是工作表。");

                switch (action.Type)
                {
                    case "set_values":
                        SetExcelValues(sheet, action);
                        break;
                    case "format_range":
                        FormatExcelRange(sheet, action);
                        break;
                    case "auto_fit_columns":
                        AutoFitExcelColumns(sheet, action);
                        break;
                    case "set_aggregate_formula":
                        SetExcelAggregate(sheet, action);
                        break;
                    case "add_worksheet":
                        AddWorksheet(workbook, action.Name);
                        break;
                    case "rename_worksheet":
                        // Renames the active sheet. An exception Excel raises for the name reaches
                        // Execute and is logged as this action's failure.
                        sheet.Name = action.NewName;
                        break;
                    default:
                        throw new InvalidOperationException("不支持的 Excel 动作。");
                }
            }
            finally
            {
                ReleaseCom(sheet);
                ReleaseCom(workbook);
            }
        }

        /// <summary>
        /// Takes the row count from Values and the column count from the first row. Every row is
        /// then indexed up to that width, so Values must be non-empty and each row at least as long
        /// as the first.
        /// </summary>
        private static void SetExcelValues(Excel.Worksheet sheet, OfficeAction action)
        {
            Excel.Range range = null;
            try
            {
                range = sheet.Range[action.Range];
                int rows = action.Values.Count;
                int columns = action.Values[0].Count;
                // A 1 by 1 payload is written as a scalar instead of a one-element array.
                if (rows == 1 && columns == 1)
                {
                    range.Value2 = action.Values[0][0];
                    return;
                }
                // For two rows of three values, a zero-based object[2,3] is filled and written to
                // the range in a single COM call.
                object[,] matrix = new object[rows, columns];
                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < columns; column++) matrix[row, column] = action.Values[row][column];
                }
                range.Value2 = matrix;
            }
            finally
            {
                ReleaseCom(range);
            }
        }

        private static void FormatExcelRange(Excel.Worksheet sheet, OfficeAction action)
        {
            Excel.Range range = null;
            Excel.Font font = null;
            Excel.Interior interior = null;
            try
            {
                range = sheet.Range[action.Range];
                // In this method, a null or unset property means leave that formatting unchanged.
                if (action.NumberFormat != null) range.NumberFormat = action.NumberFormat;
                if (action.HorizontalAlignment != null)
                {
                    string alignment = action.HorizontalAlignment.ToLowerInvariant();
                    // "left" and "right" are matched without regard to case. Any other value,
                    // including "center" or an unknown word, gives centered alignment.
                    range.HorizontalAlignment = alignment == "left" ? Excel.XlHAlign.xlHAlignLeft : alignment == "right" ? Excel.XlHAlign.xlHAlignRight : Excel.XlHAlign.xlHAlignCenter;
                }
                // The Font object is fetched only when at least one font property is requested, so
                // no extra COM object is created otherwise.
                if (action.Bold.HasValue || action.Italic.HasValue || action.FontSize.HasValue || action.FontName != null || action.FontColor != null)
                {
                    font = range.Font;
                    if (action.Bold.HasValue) font.Bold = action.Bold.Value;
                    if (action.Italic.HasValue) font.Italic = action.Italic.Value;
                    if (action.FontSize.HasValue) font.Size = action.FontSize.Value;
                    if (action.FontName != null) font.Name = action.FontName;
                    // ParseColor converts "#RRGGBB" into the blue-green-red integer that Excel's
                    // Color property expects.
                    if (action.FontColor != null) font.Color = ParseColor(action.FontColor);
                }
                if (action.FillColor != null)
                {
                    interior = range.Interior;
                    interior.Color = ParseColor(action.FillColor);
                }
            }
            finally
            {
                ReleaseCom(interior);
                ReleaseCom(font);
                ReleaseCom(range);
            }
        }

        private static void AutoFitExcelColumns(Excel.Worksheet sheet, OfficeAction action)
        {
            Excel.Range range = null;
            Excel.Range columns = null;
            try
            {
                range = sheet.Range[action.Range];
                // EntireColumn widens the fit to whole columns. For B2:C3, columns B and C are
                // fitted across all of their rows.
                columns = range.EntireColumn;
                columns.AutoFit();
            }
            finally
            {
                ReleaseCom(columns);
                ReleaseCom(range);
            }
        }

        private static void SetExcelAggregate(Excel.Worksheet sheet, OfficeAction action)
        {
            Excel.Range target = null;
            Excel.Range source = null;
            try
            {
                target = sheet.Range[action.Cell];
                source = sheet.Range[action.Range];
                // Upper-cases the function name and wraps the source address. With Aggregate
                // "sum", Range "A1:A10" and Cell "A11", A11 receives "=SUM($A$1:$A$10)", because
                // get_Address with missing arguments returns an absolute A1 address.
                string function = action.Aggregate.ToUpperInvariant();
                target.Formula = "=" + function + "(" + source.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) + ")";
            }
            finally
            {
                ReleaseCom(source);
                ReleaseCom(target);
            }
        }

        private static void AddWorksheet(Excel.Workbook workbook, string name)
        {
            Excel.Sheets sheets = null;
            Excel.Worksheet worksheet = null;
            try
            {
                sheets = workbook.Worksheets;
                // Adds a sheet with Excel's default placement. If the rename that follows throws,
                // the new sheet stays in the workbook under its default name.
                worksheet = (Excel.Worksheet)sheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                worksheet.Name = name;
            }
            finally
            {
                ReleaseCom(worksheet);
                ReleaseCom(sheets);
            }
        }

        /// <summary>
        /// Each Word action reads the active document and the current selection at the moment it
        /// runs, so text inserted by one action moves the selection seen by the next.
        /// </summary>
        private static void ExecuteWordAction(object app, OfficeAction action)
        {
            object document = null;
            object selection = null;
            try
            {
                document = ((dynamic)app).ActiveDocument;
                selection = ((dynamic)app).Selection;
                switch (action.Type)
                {
                    case "insert_text": ((dynamic)selection).TypeText(action.Text); break;
                    case "replace_in_selection": ReplaceInWordSelection(selection, action); break;
                    case "format_selection": FormatWordSelection(selection, action); break;
                    case "insert_table": InsertWordTable(document, selection, action); break;
                    // Word's built-in heading style constants run -2 for Heading 1, -3 for Heading
                    // 2 and so on. Level 1 therefore maps to -2. The style is applied to every
                    // paragraph the selection touches.
                    case "apply_heading": object paragraph = null; try { paragraph = ((dynamic)selection).Paragraphs; ((dynamic)paragraph).Style = -1 - action.Level.Value; } finally { ReleaseCom(paragraph); } break;
                    default: throw new InvalidOperationException("不支持的 Word 动作。");
                }
            }
            finally { ReleaseCom(selection); ReleaseCom(document); }
        }

        /// <summary>
        /// Find runs on a duplicate of the selection's range, so the range that Find redefines is a
        /// separate copy.
        /// </summary>
        private static void ReplaceInWordSelection(object selection, OfficeAction action)
        {
            object range = null;
            object duplicatedRange = null;
            object find = null;
            object replacement = null;
            try
            {
                range = ((dynamic)selection).Range;
                duplicatedRange = ((dynamic)range).Duplicate;
                find = ((dynamic)duplicatedRange).Find;
                // In the Execute call below, MatchCase through MatchAllWordForms are false and
                // Forward is true. Wrap 0 stops at the end of the range, and Replace 2 replaces
                // every occurrence inside it. The replacement text is also set on the Replacement
                // object.
                replacement = ((dynamic)find).Replacement;
                ((dynamic)replacement).Text = action.ReplacementText;
                ((dynamic)find).Execute(action.FindText, false, false, false, false, false, true, 0, false, action.ReplacementText, 2, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            finally
            {
                ReleaseCom(replacement);
                ReleaseCom(find);
                ReleaseCom(duplicatedRange);
                ReleaseCom(range);
            }
        }

        private static void FormatWordSelection(object selection, OfficeAction action)
        {
            object font = null;
            try
            {
                font = ((dynamic)selection).Font;
                // Word's automation model uses -1 for true, so booleans are mapped to -1 and 0.
                if (action.Bold.HasValue) ((dynamic)font).Bold = action.Bold.Value ? -1 : 0;
                if (action.Italic.HasValue) ((dynamic)font).Italic = action.Italic.Value ? -1 : 0;
                if (action.FontSize.HasValue) ((dynamic)font).Size = action.FontSize.Value;
                if (action.FontName != null) ((dynamic)font).Name = action.FontName;
                if (action.FontColor != null) ((dynamic)font).Color = ParseColor(action.FontColor);
            }
            finally { ReleaseCom(font); }
        }

        private static void InsertWordTable(object document, object selection, OfficeAction action)
        {
            object range = null;
            object tables = null;
            object table = null;
            try
            {
                range = ((dynamic)selection).Range;
                tables = ((dynamic)document).Tables;
                // The table is placed at the selection's range with the requested size. When
                // Values is present, it is indexed for every row and column, so it must cover the
                // full Rows by Columns grid.
                table = ((dynamic)tables).Add(range, action.Rows.Value, action.Columns.Value);
                if (action.Values == null || action.Values.Count == 0) return;
                for (int row = 1; row <= action.Rows.Value; row++)
                {
                    for (int column = 1; column <= action.Columns.Value; column++)
                    {
                        object cell = null;
                        object cellRange = null;
                        // PlainText formats values with the invariant culture, so 1.5 is written
                        // as "1.5" under any locale.
                        try { cell = ((dynamic)table).Cell(row, column); cellRange = ((dynamic)cell).Range; ((dynamic)cellRange).Text = PlainText(action.Values[row - 1][column - 1]); }
                        finally { ReleaseCom(cellRange); ReleaseCom(cell); }
                    }
                }
            }
            finally { ReleaseCom(table); ReleaseCom(tables); ReleaseCom(range); }
        }

        /// <summary>
        /// add_slide needs no slide number. The other PowerPoint actions read SlideNumber.Value and
        /// need it to be set.
        /// </summary>
        private static void ExecutePowerPointAction(object app, OfficeAction action)
        {
            object presentation = null;
            try
            {
                presentation = ((dynamic)app).ActivePresentation;
                if (action.Type == "add_slide") { AddPowerPointSlide(presentation, action); return; }
                object slide = GetPowerPointSlide(presentation, action.SlideNumber.Value);
                try
                {
                    if (action.Type == "set_slide_text") SetPowerPointText(slide, action.Title, action.Text);
                    else if (action.Type == "format_slide_text") FormatPowerPointText(slide, action);
                    else throw new InvalidOperationException("不支持的 PPT 动作。");
                }
                finally { ReleaseCom(slide); }
            }
            finally { ReleaseCom(presentation); }
        }

        private static void AddPowerPointSlide(object presentation, OfficeAction action)
        {
            object slides = null;
            object slide = null;
            try
            {
                slides = ((dynamic)presentation).Slides;
                int count = Convert.ToInt32(((dynamic)slides).Count, CultureInfo.InvariantCulture);
                // Layout 2 is PowerPoint's title-and-text layout. With 5 existing slides, the new
                // slide becomes slide 6 at the end.
                slide = ((dynamic)slides).Add(count + 1, 2);
                if (action.Title != null || action.Text != null) SetPowerPointText(slide, action.Title, action.Text);
            }
            finally { ReleaseCom(slide); ReleaseCom(slides); }
        }

        private static object GetPowerPointSlide(object presentation, int number)
        {
            object slides = null;
            try
            {
                slides = ((dynamic)presentation).Slides;
                int count = Convert.ToInt32(((dynamic)slides).Count, CultureInfo.InvariantCulture);
                // Only numbers above the current count are rejected here, with a message that
                // includes the count. For example, 7 against 5 slides fails.
                if (number > count) throw new InvalidOperationException("SlideNumber 超出当前页数 " + count.ToString() + "。");
                // The slide returned is owned by the caller, which releases it. The Slides
                // collection is released in the finally.
                return ((dynamic)slides).Item(number);
            }
            finally { ReleaseCom(slides); }
        }

        private static void SetPowerPointText(object slide, string title, string text)
        {
            if (title != null)
            {
                object shape = GetTitleShape(slide);
                try
                {
                    // set_slide_text fails when a title is requested and the slide has no title
                    // placeholder. A missing body placeholder surfaces as the COM error from
                    // GetBodyShape.
                    if (shape == null) throw new InvalidOperationException("当前页没有标题占位符。");
                    SetShapeText(shape, title);
                }
                finally { ReleaseCom(shape); }
            }
            if (text != null)
            {
                object shape = GetBodyShape(slide);
                try { SetShapeText(shape, text); }
                finally { ReleaseCom(shape); }
            }
        }

        private static void FormatPowerPointText(object slide, OfficeAction action)
        {
            // For Part "all", a missing title is tolerated and the body is still formatted. For
            // Part "title", it is an error. Any other Part value formats nothing.
            if (action.Part == "title" || action.Part == "all")
            {
                object shape = GetTitleShape(slide);
                try
                {
                    if (shape == null && action.Part == "title") throw new InvalidOperationException("当前页没有标题占位符。");
                    if (shape != null) FormatShapeText(shape, action);
                }
                finally { ReleaseCom(shape); }
            }
            if (action.Part == "body" || action.Part == "all")
            {
                object shape = GetBodyShape(slide);
                try { FormatShapeText(shape, action); }
                finally { ReleaseCom(shape); }
            }
        }

        private static object GetTitleShape(object slide)
        {
            object shapes = null;
            try
            {
                shapes = ((dynamic)slide).Shapes;
                // A COMException while reading the title shape is mapped to null. Callers treat
                // null as "no title placeholder".
                return ((dynamic)shapes).Title;
            }
            catch (COMException) { return null; }
            finally { ReleaseCom(shapes); }
        }

        private static object GetBodyShape(object slide)
        {
            object shapes = null;
            object placeholders = null;
            try
            {
                shapes = ((dynamic)slide).Shapes;
                placeholders = ((dynamic)shapes).Placeholders;
                // The second placeholder is used as the body. COM errors here, for example on a
                // slide with fewer placeholders, propagate to the caller.
                return ((dynamic)placeholders)[2];
            }
            finally { ReleaseCom(placeholders); ReleaseCom(shapes); }
        }

        private static void SetShapeText(object shape, string text)
        {
            object textFrame = null;
            object textRange = null;
            try
            {
                textFrame = ((dynamic)shape).TextFrame;
                textRange = ((dynamic)textFrame).TextRange;
                ((dynamic)textRange).Text = text;
            }
            finally { ReleaseCom(textRange); ReleaseCom(textFrame); }
        }

        private static void FormatShapeText(object shape, OfficeAction action)
        {
            object textFrame = null;
            object range = null;
            object font = null;
            object fontColor = null;
            try
            {
                textFrame = ((dynamic)shape).TextFrame;
                range = ((dynamic)textFrame).TextRange;
                font = ((dynamic)range).Font;
                if (action.Bold.HasValue) ((dynamic)font).Bold = action.Bold.Value ? -1 : 0;
                if (action.Italic.HasValue) ((dynamic)font).Italic = action.Italic.Value ? -1 : 0;
                if (action.FontSize.HasValue) ((dynamic)font).Size = action.FontSize.Value;
                if (action.FontName != null) ((dynamic)font).Name = action.FontName;
                if (action.FontColor != null)
                {
                    // PowerPoint exposes font color as a ColorFormat object, so the BGR value goes
                    // into its RGB property.
                    fontColor = ((dynamic)font).Color;
                    ((dynamic)fontColor).RGB = ParseColor(action.FontColor);
                }
            }
            finally { ReleaseCom(fontColor); ReleaseCom(font); ReleaseCom(range); ReleaseCom(textFrame); }
        }

        private static string GetSlideTitle(object slide)
        {
            object shape = GetTitleShape(slide);
            try { return shape == null ? "" : ReadShapeText(shape); }
            finally { ReleaseCom(shape); }
        }

        private static string GetSlideText(object slide, int maxLength)
        {
            object shapes = null;
            StringBuilder builder = new StringBuilder();
            try
            {
                shapes = ((dynamic)slide).Shapes;
                int count = Convert.ToInt32(((dynamic)shapes).Count, CultureInfo.InvariantCulture);
                // Stops once the collected text reaches maxLength. Shapes without a text frame are
                // skipped, and a COM error on one shape skips only that shape.
                for (int index = 1; index <= count && builder.Length < maxLength; index++)
                {
                    object shape = null;
                    try
                    {
                        shape = ((dynamic)shapes).Item(index);
                        if (Convert.ToInt32(((dynamic)shape).HasTextFrame, CultureInfo.InvariantCulture) == 0) continue;
                        string text = ReadShapeText(shape);
                        if (builder.Length > 0 && text.Length > 0) builder.AppendLine();
                        // Truncates the last piece to the room left. For example, with maxLength
                        // 10 and 7 characters already collected, including the separator, only the
                        // first 3 characters of the next text are appended.
                        if (builder.Length + text.Length > maxLength) builder.Append(text, 0, Math.Max(0, maxLength - builder.Length));
                        else builder.Append(text);
                    }
                    catch (COMException) { }
                    finally { ReleaseCom(shape); }
                }
                return builder.ToString();
            }
            finally { ReleaseCom(shapes); }
        }

        private static string ReadShapeText(object shape)
        {
            object textFrame = null;
            object textRange = null;
            try
            {
                textFrame = ((dynamic)shape).TextFrame;
                textRange = ((dynamic)textFrame).TextRange;
                return Convert.ToString(((dynamic)textRange).Text, CultureInfo.InvariantCulture) ?? "";
            }
            finally { ReleaseCom(textRange); ReleaseCom(textFrame); }
        }

        private static object ConnectActive(string target)
        {
            // Tries the Microsoft program ID first and then two alternatives. The first one with a
            // running instance registered is returned.
            string[] programIds = target == "word" ? new[] { "Word.Application", "Kwps.Application", "wps.Application" } : new[] { "PowerPoint.Application", "Kwpp.Application", "wpp.Application" };
            COMException lastError = null;
            foreach (string programId in programIds)
            {
                try { return Marshal.GetActiveObject(programId); }
                catch (COMException ex) { lastError = ex; }
            }
            // When none is running, the last COM error is attached as the inner exception.
            throw new InvalidOperationException("未找到已打开的 " + (target == "word" ? "Microsoft Word/WPS 文字" : "Microsoft PowerPoint/WPS 演示") + " 实例。", lastError);
        }

        /// <summary>
        /// Value2 arrays usually start at index 1. The lower bounds are read instead of assumed, so
        /// the 1-based row and column map correctly. A scalar counts only as cell (1,1).
        /// </summary>
        private static object GetArrayValue(object raw, int row, int column)
        {
            object[,] matrix = raw as object[,];
            if (matrix == null) return row == 1 && column == 1 ? raw : null;
            return matrix.GetValue(row - 1 + matrix.GetLowerBound(0), column - 1 + matrix.GetLowerBound(1));
        }

        private static string CellText(object value, int maxLength)
        {
            // Tabs and line breaks are turned into spaces so the preview stays a tab-separated
            // grid. A 250-character value with a maxLength of 200 becomes 200 characters plus an
            // ellipsis.
            string text = PlainText(value).Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "…";
        }

        private static string PlainText(object value)
        {
            // Empty and DBNull cells give an empty string, not a type name.
            if (value == null || value == DBNull.Value) return "";
            IFormattable formattable = value as IFormattable;
            if (formattable != null) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Expects "#RRGGBB" and skips the first character. Channels are swapped into Office's
        /// blue-green-red order: "#FF8000" becomes red 0xFF, green 0x80 and blue 0x00, returned as
        /// 0x0080FF.
        /// </summary>
        private static int ParseColor(string color)
        {
            int value = int.Parse(color.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int red = value >> 16;
            int green = (value >> 8) & 0xff;
            int blue = value & 0xff;
            return red | (green << 8) | (blue << 16);
        }

        /// <summary>
        /// Returns 64 lowercase hex characters of the SHA-256 of the UTF-8 bytes. Null input is
        /// hashed as an empty string.
        /// </summary>
        private static string Fingerprint(string text)
        {
            using (SHA256 hash = SHA256.Create())
            {
                byte[] bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder builder = new StringBuilder(bytes.Length * 2);
                foreach (byte value in bytes) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Shows the first non-null of Range, Cell, Name, NewName and SlideNumber. An aggregate
        /// action with both Range and Cell therefore shows its Range.
        /// </summary>
        private static string Describe(OfficeAction action)
        {
            if (action.Range != null) return "(" + action.Range + ")";
            if (action.Cell != null) return "(" + action.Cell + ")";
            if (action.Name != null) return "(" + action.Name + ")";
            if (action.NewName != null) return "(" + action.NewName + ")";
            if (action.SlideNumber.HasValue) return "(第 " + action.SlideNumber.Value.ToString() + " 页)";
            return "";
        }

        /// <summary>
        /// A null entry is labeled with a placeholder type instead of throwing.
        /// </summary>
        private static void AppendUnexecuted(OfficeActionPlan plan, StringBuilder log, int start)
        {
            if (plan == null || plan.Actions == null) return;
            for (int index = start; index < plan.Actions.Count; index++)
            {
                string type = plan.Actions[index] == null ? "未知动作" : plan.Actions[index].Type;
                log.AppendLine("[" + (index + 1).ToString() + "/" + plan.Actions.Count.ToString() + "] " + type + "：未执行（计划验证失败）");
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops every reference count on the wrapper, so any other variable
        /// holding the same wrapper becomes unusable. Non-COM values are ignored, and an already
        /// detached wrapper's exception is swallowed.
        /// </summary>
        private static void ReleaseCom(object value)
        {
            if (value == null) return;
            try
            {
                if (Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
            }
            catch (InvalidComObjectException)
            {
            }
        }
    }
}
