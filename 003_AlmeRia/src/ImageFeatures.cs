/*
 * Provides the image commands of a Word add-in: it scales pictures in the active document, resizes
 * or converts image files in a folder, lays pictures out in Word tables, exports the pictures
 * stored in .docx/.doc files, and gives pictures a uniform size or alignment. Each public method
 * is a complete command. It collects input through WordHelper prompts or a dialog and ends with a
 * WordHelper.Info or Error message. The table-insert commands share private helpers that move the
 * Selection into a cell and then call InsertAndResizeImage. Export copies or converts each file to
 * a temporary .docx package, lists its media parts with ReadDocxImageEntries, and writes them out
 * with WriteEntriesToFolder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;

namespace AlmeRia
{
    /// <summary>
    /// Holds no state apart from the four read-only XML namespaces used by the export code. Most
    /// loops that handle one item at a time wrap that item in an empty catch, so one bad picture or
    /// cell is skipped and the rest of the batch continues.
    /// </summary>
    internal static class ImageFeatures
    {
        /// <summary>
        /// Scales every picture relative to its current width, with the aspect ratio locked so the
        /// height follows. For example, with 50 a picture 400 pt wide becomes 200 pt wide. Floating
        /// Shapes are handled first, then InlineShapes, and the message reports the total from both
        /// collections.
        /// </summary>
        public static void BatchScaleImage()
        {
            Microsoft.Office.Interop.Word.Document doc = WordHelper.ActiveDoc;
            if (doc == null) return;

            // Input returns null when the prompt is cancelled, which ends the command without any
            // message.
            string percentStr = WordHelper.Input("请输入缩放百分比（如50表示缩小到50%，200表示放大到200%）：", "批量缩放图片", "50");
            if (percentStr == null) return;

            double percent;
            // TryParse uses the current culture. A value of zero or below is rejected because it
            // would give a zero or negative width.
            if (!double.TryParse(percentStr, out percent) || percent <= 0)
            {
                WordHelper.Error("请输入有效的百分比");
                return;
            }

            int count = 0;

            // Floating shapes
            foreach (Microsoft.Office.Interop.Word.Shape shape in doc.Shapes)
            {
                // The try covers one shape, so a shape whose type or size cannot be read or set is
                // skipped and not counted.
                try
                {
                    if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture)
                    {
                        // The aspect ratio is locked before the width changes, so Word recomputes
                        // the height proportionally instead of stretching the picture.
                        shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                        // The factor applies to the current width, so two runs at 50 leave a
                        // picture at 25 % of its size before the first run.
                        shape.Width = shape.Width * (float)(percent / 100.0);
                        count++;
                    }
                }
                catch { }
            }

            // InlineShapes
            foreach (Microsoft.Office.Interop.Word.InlineShape shape in doc.InlineShapes)
            {
                try
                {
                    // Only inline pictures are counted. Other inline shape types in the collection
                    // are left untouched.
                    if (shape.Type == WdInlineShapeType.wdInlineShapePicture)
                    {
                        shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                        shape.Width = shape.Width * (float)(percent / 100.0);
                        count++;
                    }
                }
                catch { }
            }

            WordHelper.Info($"已缩放 {count} 张图片");
        }

        /// <summary>
        /// Overwrites each image file in a folder with a copy scaled to the target pixel width,
        /// with the height kept in proportion. A 1600×1200 file at width 800 gets ratio 0.5 and
        /// becomes 800×600. Smaller images are enlarged in the same way.
        /// </summary>
        public static void UnifyImageSize()
        {
            string folder = WordHelper.SelectFolder("选择包含图片的文件夹");
            if (folder == null) return;

            // The target is in pixels, unlike the Word-side commands in this class, which work in
            // points or centimetres.
            string widthStr = WordHelper.Input("请输入目标宽度（像素）：", "统一图片尺寸", "800");
            if (widthStr == null) return;

            int targetWidth;
            if (!int.TryParse(widthStr, out targetWidth) || targetWidth <= 0) { WordHelper.Error("宽度无效"); return; }

            // Each pattern is searched separately and the results of all searches are processed in
            // turn.
            string[] patterns = { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif" };
            int count = 0;

            foreach (string pattern in patterns)
                foreach (string file in Directory.GetFiles(folder, pattern))
                    try
                    {
                        // The whole file is read into memory first, so no handle stays open on it
                        // while bmp.Save writes back to the same path. Image.FromFile would keep
                        // the file locked until it is disposed.
                        using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(file)))
                        using (Image img = Image.FromStream(ms))
                        {
                            // The height is truncated by the int cast. For example, 1000×333 at
                            // width 800 gives ratio 0.8, and 333 × 0.8 = 266.4 becomes 266.
                            float ratio = (float)targetWidth / img.Width;
                            int newWidth = targetWidth;
                            int newHeight = (int)(img.Height * ratio);
                            using (Bitmap bmp = new Bitmap(newWidth, newHeight))
                            using (Graphics g = Graphics.FromImage(bmp))
                            {
                                // High-quality bicubic interpolation is used for the resampling in
                                // DrawImage. It gives smoother results than the default mode,
                                // especially when shrinking.
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.DrawImage(img, 0, 0, newWidth, newHeight);
                                // RawFormat keeps the encoder of the source file, so the rewritten
                                // file still matches its extension.
                                bmp.Save(file, img.RawFormat);
                            }
                        }
                        // A file counts only once the save has finished. Any exception, for
                        // example from a file that is not a valid image, skips it without a
                        // message.
                        count++;
                    }
                    catch { }

            WordHelper.Info($"已统一 {count} 张图片尺寸");
        }

        /// <summary>
        /// Writes a converted copy next to each image file and leaves the source file in place. The
        /// new file has the same name with the typed extension.
        /// </summary>
        public static void ConvertImageFormat()
        {
            string folder = WordHelper.SelectFolder("选择包含图片的文件夹");
            if (folder == null) return;

            string target = WordHelper.Input("请输入目标格式（jpg/png/bmp/gif）：", "转换图片格式", "jpg");
            if (target == null) return;
            // Lower-casing and trimming dots lets ".PNG" or "png." select the same format as
            // "png".
            target = target.ToLower().Trim('.');

            ImageFormat format;
            // "jpeg" selects the JPEG encoder, but the typed text is also used as the extension,
            // so files come out as .jpeg rather than .jpg.
            switch (target)
            {
                case "jpg":
                case "jpeg":
                    format = ImageFormat.Jpeg;
                    break;
                case "png":
                    format = ImageFormat.Png;
                    break;
                case "bmp":
                    format = ImageFormat.Bmp;
                    break;
                case "gif":
                    format = ImageFormat.Gif;
                    break;
                default:
                    format = null;
                    break;
            }
            // Any text not listed in the switch leaves format null and stops the command before
            // any file is touched.
            if (format == null) { WordHelper.Error("不支持的格式"); return; }

            string[] patterns = { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif" };
            int count = 0;

            foreach (string pattern in patterns)
                foreach (string file in Directory.GetFiles(folder, pattern))
                    try
                    {
                        // ChangeExtension swaps only the last extension, so "photo.JPG" with
                        // target jpg gives "photo.jpg".
                        string newPath = Path.ChangeExtension(file, target);
                        // A file that already has the target extension, in any letter case, is
                        // skipped and not counted. For example, "photo.JPG" gives "photo.jpg" and
                        // is skipped.
                        if (string.Equals(newPath, file, StringComparison.OrdinalIgnoreCase)) continue;
                        // FromFile locks the source only until the using block ends. The output
                        // path differs from the source, so the lock does not block the save.
                        using (Image img = Image.FromFile(file)) { img.Save(newPath, format); }
                        count++;
                    }
                    catch { }

            WordHelper.Info($"已转换 {count} 张图片");
        }

        /// <summary>
        /// Runs the dialog-driven insert. The horizontal name/picture layout goes to its own
        /// routine. Otherwise a cursor inside a table appends to that table, and a cursor outside a
        /// table creates a new grid table. All three branches share the target size computed here.
        /// </summary>
        public static void BatchInsertImage()
        {
            using (InsertImageDialog dlg = new InsertImageDialog())
            {
                // Any result other than OK, including closing the dialog, cancels before the
                // document is touched.
                if (dlg.ShowDialog() != DialogResult.OK) return;

                string[] files = dlg.Files;
                if (files == null || files.Length == 0) return;

                Microsoft.Office.Interop.Word.Document doc = WordHelper.ActiveDoc;
                Microsoft.Office.Interop.Word.Selection sel = WordHelper.Selection;
                // Both the document and the Selection are needed, because the helpers type text
                // through the Selection.
                if (doc == null || sel == null)
                {
                    WordHelper.Error("未找到打开的 Word 文档");
                    return;
                }

                // Converts centimetres to points at 28.35 pt per cm, so 5 cm gives 141.75 pt. When
                // resizing is off, 0 tells InsertAndResizeImage to keep each picture at its
                // natural size.
                float targetWidthPt  = dlg.ResizeImage ? (float)(dlg.ImageWidthCm  * 28.35) : 0f;
                float targetHeightPt = dlg.ResizeImage ? (float)(dlg.ImageHeightCm * 28.35) : 0f;
                bool  lockRatio      = dlg.LockAspectRatio;

                try
                {
                    bool inTable = false;
                    // If get_Information throws, inTable stays false and the new-table branch is
                    // used.
                    try
                    {
                        // Word returns a boolean for wdWithInTable. Convert.ToInt32 maps true to a
                        // nonzero value, which means the cursor is in a table.
                        inTable = Convert.ToInt32(sel.get_Information(WdInformation.wdWithInTable)) != 0;
                    }
                    catch { }

                    // ---------- 横向（名称在左、图片在右）：整体插入含表头的新表格 ----------
                    if (dlg.Position == InsertImageDialog.NamePosition.Horizontal)
                    {
                        // The horizontal layout checks for a table itself, so this return must
                        // stay in front of the inTable branch.
                        RunHorizontalInsert(doc, sel, files, dlg, inTable, targetWidthPt, targetHeightPt, lockRatio);
                        return;
                    }

                    // ---------- 光标在表格中：追加到现有表格 ----------
                    if (inTable)
                    {
                        // The append counts only pictures that were really placed, so 0 means
                        // nothing could be inserted.
                        int appended = AppendImagesToExistingTable(sel, files, dlg, targetWidthPt, targetHeightPt, lockRatio);
                        if (appended > 0)
                        {
                            WordHelper.Info($"已从光标位置开始追加 {appended} 张图片到现有表格");
                        }
                        else
                        {
                            WordHelper.Info("未能追加图片，请确认光标位于表格中后重试");
                        }
                        return;
                    }

                    // ---------- 光标不在表格中：新建表格（每行 N 张，自动换行）----------
                    int inserted = InsertImagesInNewTable(doc, sel, files, dlg, targetWidthPt, targetHeightPt, lockRatio);
                    // The row count shown is the same ceiling division that InsertImagesInNewTable
                    // uses. For example, 7 files at 3 per row gives (7 + 2) / 3 = 3 rows.
                    int perRow   = dlg.Columns;
                    int rows     = (files.Length + perRow - 1) / perRow;
                    WordHelper.Info($"已插入 {inserted} 张图片（{rows}行×{perRow}列表格）");
                }
                catch (Exception ex)
                {
                    WordHelper.Error("插入失败：" + ex.Message);
                }
            }
        }

        // ================== 横向（名称在左 / 图片在右） ==================
        private static void RunHorizontalInsert(Microsoft.Office.Interop.Word.Document doc, Microsoft.Office.Interop.Word.Selection sel,
                                                string[] files, InsertImageDialog dlg,
                                                bool inTable, float targetWidthPt, float targetHeightPt, bool lockRatio)
        {
            // A slot is one name/picture pair, so the table needs twice this many columns.
            int slotsPerRow = dlg.Columns;

            // Outside a table, one new table with a header row is built at the cursor.
            if (!inTable)
            {
                // 整体新建一个表格
                int inserted = CreateHorizontalTable(doc, sel.Range, files, slotsPerRow, dlg, targetWidthPt, targetHeightPt, lockRatio);
                WordHelper.Info($"已插入 {inserted} 张图片（名称在左、图片在右，每行 {slotsPerRow} 张，含「名称/图片」表头）");
                return;
            }

            // 光标在表格中：尝试在当前表格后追加若干“名称+图片”槽位
            Microsoft.Office.Interop.Word.Table tbl = sel.Tables[1];
            // The value stays -1 if the column count cannot be read. That fails the even test
            // below and leads to the new-table branch.
            int totalCols   = -1;
            try { totalCols = tbl.Columns.Count; } catch { }

            // An even column count is treated as name/picture pairs. For example, 6 columns means
            // 3 slots per row.
            if (totalCols > 0 && totalCols % 2 == 0)
            {
                // The slot count comes from the existing table, not the dialog, so the layout
                // already in the document is kept.
                int cur      = totalCols / 2;                     // 当前表格每行槽位数
                int startRow = Convert.ToInt32(sel.get_Information(WdInformation.wdStartOfRangeRowNumber));
                int startCol = Convert.ToInt32(sel.get_Information(WdInformation.wdStartOfRangeColumnNumber));
                // Maps the 1-based cursor column to a 0-based slot. Columns 3 and 4 both give (col
                // − 1) / 2 = 1, so filling starts at that pair's name cell.
                int startSlot = (startCol - 1) / 2;                // 从当前槽位左格（名称格）开始填
                // A column past the last full pair resets the start to the first slot of the row.
                if (startSlot >= cur) startSlot = 0;

                // The appended pictures use the cur slots per row of the existing table. The
                // dialog's Columns value is not used here.
                int added = AppendHorizontalSlots(sel, tbl, startRow, startSlot, cur, files, targetWidthPt, targetHeightPt, lockRatio);
                if (added > 0)
                    WordHelper.Info($"已从光标位置开始追加 {added} 张图片（名称在左、图片在右，每行 {cur} 张）");
                else
                    WordHelper.Info("未能追加图片，请确认光标位于名称/图片表格中的空白位置后重试");
                return;
            }

            // 表格但列数不符合名称/图片结构：在表格下方新建一个表格
            Microsoft.Office.Interop.Word.Range after = GetRangeAfterTable(tbl);
            // The new table is placed in a paragraph after the current table instead of at the
            // cursor, so it is not created inside the current table.
            int added2 = CreateHorizontalTable(doc, after, files, slotsPerRow, dlg, targetWidthPt, targetHeightPt, lockRatio);
            WordHelper.Info($"光标所在表格不是名称/图片成对结构，已在表格下方新建表格并插入 {added2} 张图片（每行 {slotsPerRow} 张，含表头）");
        }

        /// <summary>从 (startRow, startSlot) 开始依次向名称/图片对格中填充；满了自动追加新行。</summary>
        private static int AppendHorizontalSlots(Microsoft.Office.Interop.Word.Selection sel, Microsoft.Office.Interop.Word.Table tbl,
                                                 int startRow, int startSlot, int slotsPerRow,
                                                 string[] files, float targetWidthPt, float targetHeightPt, bool lockRatio)
        {
            // The scan starts at startSlot in the first row and at slot 0 in later rows. A pair
            // gets a picture only if both of its cells are empty, so occupied pairs are skipped
            // and their content is left alone.
            int inserted = 0;
            int r = startRow;

            // Rows.Count is read again on each pass, and the scan stops early once every file has
            // been placed.
            while (r <= tbl.Rows.Count && inserted < files.Length)
            {
                for (int s = (r == startRow) ? startSlot : 0; s < slotsPerRow && inserted < files.Length; s++)
                {
                    Microsoft.Office.Interop.Word.Cell nameCell, imgCell;
                    try
                    {
                        // Slot s maps to 1-based columns s*2+1 for the name and s*2+2 for the
                        // picture. For example, slot 2 uses columns 5 and 6. Cell throws for
                        // positions that are merged or missing, and that pair is then skipped.
                        nameCell = tbl.Cell(r, s * 2 + 1);
                        imgCell  = tbl.Cell(r, s * 2 + 2);
                    }
                    catch { continue; }

                    if (IsCellEmpty(nameCell) && IsCellEmpty(imgCell))
                    {
                        try
                        {
                            // If filling fails, inserted does not advance, so the same file is
                            // tried in the next empty pair.
                            FillHorizontalSlot(sel, nameCell, imgCell, files[inserted], targetWidthPt, targetHeightPt, lockRatio);
                            inserted++;
                        }
                        catch { }
                    }
                }
                r++;
            }

            // Pictures still left after the existing rows go into rows appended one at a time at
            // the end of the table.
            while (inserted < files.Length)
            {
                // Type.Missing as the BeforeRow argument makes Rows.Add append the row at the
                // bottom, so the new row is always the last one.
                object behind = Type.Missing;
                tbl.Rows.Add(ref behind);
                int newR = tbl.Rows.Count;
                int before = inserted;
                for (int s = 0; s < slotsPerRow && inserted < files.Length; s++)
                {
                    try
                    {
                        FillHorizontalSlot(sel, tbl.Cell(newR, s * 2 + 1), tbl.Cell(newR, s * 2 + 2), files[inserted],
                                           targetWidthPt, targetHeightPt, lockRatio);
                        inserted++;
                    }
                    catch { }
                }
                // A new row that took no picture ends the loop, so a failure that repeats cannot
                // add rows forever. The return value is then smaller than files.Length.
                if (inserted == before) break;
            }

            return inserted;
        }

        /// <summary>在指定位置新建「名称/图片」横向结构的表格（带表头，整场景只有一个表格对象）。</summary>
        private static int CreateHorizontalTable(Microsoft.Office.Interop.Word.Document doc, Microsoft.Office.Interop.Word.Range atRange,
                                                 string[] files, int perRow, InsertImageDialog dlg,
                                                 float targetWidthPt, float targetHeightPt, bool lockRatio)
        {
            // The table needs two columns per slot, so 3 slots per row gives 6 columns.
            int cols  = perRow * 2;                                    // 每个槽位：名称列 + 图片列
            // Data rows use ceiling division. For example, 5 files at 2 per row gives 3 data rows
            // plus the header row, so 4 rows in all.
            int dRows = (files.Length + perRow - 1) / perRow;
            int rows  = dRows + 1;                                     // 首行表头

            // The table is added at atRange, which is the cursor position or the empty paragraph
            // below an existing table.
            Microsoft.Office.Interop.Word.Table tbl = doc.Tables.Add(atRange, rows, cols, Type.Missing, Type.Missing);
            // Auto-fit is turned off so that inserted pictures do not widen the columns.
            tbl.AllowAutoFit = false;
            ApplyTableBorders(tbl, dlg.ShowBorder);

            // 表头行：名称 | 图片
            for (int s = 0; s < perRow; s++)
            {
                // Every slot in the header row gets a name label and a picture label, including
                // slots that stay empty in the last data row.
                StyleHeaderCell(tbl.Cell(1, s * 2 + 1), "名称");
                StyleHeaderCell(tbl.Cell(1, s * 2 + 2), "图片");
            }

            // idx advances in the loop header even when a fill throws, so the return value counts
            // files attempted, not pictures placed. Data starts at row 2, below the header.
            int idx = 0;
            for (int r = 0; r < dRows; r++)
            {
                for (int s = 0; s < perRow && idx < files.Length; idx++, s++)
                {
                    try
                    {
                        // The Selection is fetched again here instead of being passed in, because
                        // FillHorizontalSlot moves it from cell to cell anyway.
                        FillHorizontalSlot(WordHelper.Selection, tbl.Cell(r + 2, s * 2 + 1), tbl.Cell(r + 2, s * 2 + 2), files[idx],
                                           targetWidthPt, targetHeightPt, lockRatio);
                    }
                    catch { }
                }
            }
            return idx;
        }

        /// <summary>名称单元格写入文件名，图片单元格插入并缩放。</summary>
        private static void FillHorizontalSlot(Microsoft.Office.Interop.Word.Selection sel, Microsoft.Office.Interop.Word.Cell nameCell,
                                               Microsoft.Office.Interop.Word.Cell imgCell, string file,
                                               float targetWidthPt, float targetHeightPt, bool lockRatio)
        {
            // The label is the file name without its folder and extension.
            string name = System.IO.Path.GetFileNameWithoutExtension(file);

            // Vertical alignment may throw for some cells. That is ignored, and the text is still
            // written.
            try { nameCell.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalCenter; } catch { }
            // Selecting the whole cell and collapsing to its start gives an insertion point inside
            // the cell. Typing into the full selection would replace the cell's content instead.
            nameCell.Range.Select();
            sel.Collapse(WdCollapseDirection.wdCollapseStart);
            sel.TypeText(name);
            // Only the paragraph where the Selection now sits is centered, which is the name just
            // typed.
            CenterCurrentParagraph(sel);

            try { imgCell.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalCenter; } catch { }
            // The same select-and-collapse step moves the cursor into the picture cell before the
            // picture is inserted there.
            imgCell.Range.Select();
            sel.Collapse(WdCollapseDirection.wdCollapseStart);
            InsertAndResizeImage(sel, file, targetWidthPt, targetHeightPt, lockRatio);
            CenterCurrentParagraph(sel);
        }

        private static void StyleHeaderCell(Microsoft.Office.Interop.Word.Cell cell, string text)
        {
            Microsoft.Office.Interop.Word.Range r = cell.Range;
            // The header is written through the cell Range, not the Selection, so it replaces
            // whatever the cell held and does not move the cursor.
            r.Text = text;
            // The value 1 turns bold on for the whole cell range.
            r.Bold = 1;
            r.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
            try { cell.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalCenter; } catch { }
            // ColorTranslator.ToWin32 packs the colour as a Win32 COLORREF, which is the numeric
            // form WdColor accepts for an RGB shading colour.
            try { cell.Shading.BackgroundPatternColor = (WdColor)System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.FromArgb(0xD9, 0xE1, 0xF2)); } catch { }
        }

        private static Microsoft.Office.Interop.Word.Range GetRangeAfterTable(Microsoft.Office.Interop.Word.Table tbl)
        {
            // 在表格下方新建一个段落，返回该段落范围，用于追加新表
            Microsoft.Office.Interop.Word.Range r = tbl.Range.Duplicate;
            // Duplicate gives a separate Range, so collapsing it does not change tbl.Range. The
            // first collapse puts the position just after the table.
            object dir = Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd;
            r.Collapse(ref dir);
            // InsertParagraphAfter extends r over the new paragraph, and the second collapse moves
            // to its end. A table added at that point is separated from the old one by a
            // paragraph.
            r.InsertParagraphAfter();
            dir = Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd;
            r.Collapse(ref dir);
            return r;
        }

        private static void ApplyTableBorders(Microsoft.Office.Interop.Word.Table tbl, bool showBorder)
        {
            if (showBorder)
            {
                // All outer and inner borders get single 0.5 pt lines.
                foreach (WdBorderType t in new WdBorderType[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderLeft, WdBorderType.wdBorderBottom, WdBorderType.wdBorderRight, WdBorderType.wdBorderHorizontal, WdBorderType.wdBorderVertical })
                {
                    var b = tbl.Borders[t];
                    b.LineStyle = WdLineStyle.wdLineStyleSingle;
                    b.LineWidth = WdLineWidth.wdLineWidth050pt;
                }
                // The diagonal borders are cleared explicitly, so the cells show no diagonal
                // lines.
                tbl.Borders[WdBorderType.wdBorderDiagonalDown].LineStyle = WdLineStyle.wdLineStyleNone;
                tbl.Borders[WdBorderType.wdBorderDiagonalUp].LineStyle   = WdLineStyle.wdLineStyleNone;
            }
            else
            {
                // Enable = 0 turns off every border of the table at once.
                tbl.Borders.Enable = 0;
            }
        }

        /// <summary>
        /// 光标位于现有表格中时：从光标所在单元格开始依次向表格内追加图片（含表格行不足时）。
        /// </summary>
        private static int AppendImagesToExistingTable(Microsoft.Office.Interop.Word.Selection sel, string[] files, InsertImageDialog dlg,
                                                       float targetWidthPt, float targetHeightPt, bool lockRatio)
        {
            // Selection.Tables is 1-based, so this is the first table in the Selection.
            Microsoft.Office.Interop.Word.Table tbl = sel.Tables[1];
            // The start row and column of the Selection mark the first cell the scan considers.
            int startRow = Convert.ToInt32(sel.get_Information(WdInformation.wdStartOfRangeRowNumber));
            int startCol = Convert.ToInt32(sel.get_Information(WdInformation.wdStartOfRangeColumnNumber));
            int cols;
            // Reading Columns.Count may throw. In that case the dialog's column count is used, and
            // values below 1 are raised to 1 so the loops still run.
            try { cols = tbl.Columns.Count; }
            catch { cols = dlg.Columns; }
            if (cols < 1) cols = 1;

            int inserted = 0;
            // 1) 从光标单元格开始，逐行、逐列填入空单元格（直到单元格用完）
            int r = startRow;
            while (r <= tbl.Rows.Count && inserted < files.Length)
            {
                // The first row starts at the cursor column. Every later row starts at column 1.
                int cStart = (r == startRow) ? startCol : 1;
                for (int c = cStart; c <= cols && inserted < files.Length; c++)
                {
                    Microsoft.Office.Interop.Word.Cell cell;
                    // A position that does not exist in an irregular row throws and is skipped.
                    try { cell = tbl.Cell(r, c); }
                    catch { continue; }
                    try
                    {
                        // The continue runs inside the try and moves on to the next cell. Cells
                        // with text or a picture are never overwritten.
                        if (!IsCellEmpty(cell)) continue;
                        // A failed fill leaves inserted unchanged, so the same file is tried in
                        // the next empty cell.
                        FillCellWithImage(sel, cell, files[inserted], dlg, targetWidthPt, targetHeightPt, lockRatio);
                        inserted++;
                    }
                    catch { }
                }
                r++;
            }

            // 2) 当前表格行空间不够，继续向表格内追加新行
            while (inserted < files.Length)
            {
                object behind = Type.Missing;
                tbl.Rows.Add(ref behind);
                // The appended row is the last row, and its cells are filled from column 1 without
                // an emptiness check because the row is new.
                int newR = tbl.Rows.Count;
                int cStart = 1;
                int before = inserted;
                for (int c = cStart; c <= cols && inserted < files.Length; c++)
                {
                    Microsoft.Office.Interop.Word.Cell cell;
                    try { cell = tbl.Cell(newR, c); }
                    catch { continue; }
                    try
                    {
                        FillCellWithImage(sel, cell, files[inserted], dlg, targetWidthPt, targetHeightPt, lockRatio);
                        inserted++;
                    }
                    catch { }
                }
                if (inserted == before) break; // 防止死循环：本行没能插入任何内容
            }

            return inserted; // 返回已插入图片数；0 表示插入失败，调用方据此判断
        }

        private static int InsertImagesInNewTable(Microsoft.Office.Interop.Word.Document doc, Microsoft.Office.Interop.Word.Selection sel,
                                                  string[] files, InsertImageDialog dlg,
                                                  float targetWidthPt, float targetHeightPt, bool lockRatio)
        {
            int perRow = dlg.Columns;                              // 每行固定数量的图片，自动换行
            int total  = files.Length;
            int rows   = (total + perRow - 1) / perRow;            // 按每行数量换算所需行数

            // The table gets enough rows for every file. For example, 10 files at 4 per row gives
            // 3 rows, and the last row keeps two empty cells.
            Microsoft.Office.Interop.Word.Table tbl = doc.Tables.Add(sel.Range, rows, perRow, Type.Missing, Type.Missing);
            tbl.AllowAutoFit = false; // 行列单独控制尺寸，插入图片不触发自动调整
            ApplyTableBorders(tbl, dlg.ShowBorder);
            // idx advances after each attempt, even a failed one, so the returned count includes
            // files whose insert threw.
            int idx = 0;
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= perRow; c++)
                {
                    // This break leaves only the inner loop. Any rows still left cannot receive
                    // more files, because every file has been used.
                    if (idx >= total) break;
                    try
                    {
                        FillCellWithImage(sel, tbl.Cell(r, c), files[idx], dlg, targetWidthPt, targetHeightPt, lockRatio);
                    }
                    catch { }
                    idx++;
                }
            }
            return idx;
        }

        /// <summary>
        /// 判断单元格是否为空（无图片、无文字），用于复用已有表格中的空单元格。
        /// </summary>
        private static bool IsCellEmpty(Microsoft.Office.Interop.Word.Cell cell)
        {
            try
            {
                // Any inline shape makes the cell count as occupied, whatever its text.
                if (cell.Range.InlineShapes.Count > 0) return false;
                // A Word cell's text ends with the end-of-cell marker, a carriage return followed
                // by character 7. So a blank cell still returns a non-empty string, and these
                // characters are trimmed before the length test.
                string t = cell.Range.Text;
                if (!string.IsNullOrEmpty(t))
                {
                    // Trailing spaces and tabs are also ignored, so a cell holding only whitespace
                    // counts as empty.
                    t = t.TrimEnd('\r', '\n', (char)7, ' ', '\t');
                    if (t.Length > 0) return false;
                }
                // A cell whose content cannot be read is reported as occupied by the catch below,
                // so it is never written to.
                return true;
            }
            catch { return false; }
        }

        /// <summary>在指定单元格中插入图片及可选的文件名标签（复用于新建表格与追加模式）。</summary>
        private static void FillCellWithImage(Microsoft.Office.Interop.Word.Selection sel, Microsoft.Office.Interop.Word.Cell cell, string file,
                                              InsertImageDialog dlg, float targetWidthPt, float targetHeightPt, bool lockRatio)
        {
            // The label is the file name without folder or extension.
            string name = System.IO.Path.GetFileNameWithoutExtension(file);
            // Selecting the cell and collapsing to its start puts the insertion point at the start
            // of the cell.
            cell.Range.Select();
            sel.Collapse(WdCollapseDirection.wdCollapseStart);
            // Horizontal does not reach this switch, because BatchInsertImage sends that mode to
            // RunHorizontalInsert first.
            switch (dlg.Position)
            {
                case InsertImageDialog.NamePosition.None:
                    InsertAndResizeImage(sel, file, targetWidthPt, targetHeightPt, lockRatio);
                    break;
                case InsertImageDialog.NamePosition.BelowImage:
                    InsertAndResizeImage(sel, file, targetWidthPt, targetHeightPt, lockRatio);
                    // After the picture, TypeParagraph starts a new paragraph, so the name goes on
                    // its own line below it. Only that name paragraph is centered here.
                    sel.TypeParagraph();
                    sel.TypeText(name);
                    CenterCurrentParagraph(sel);
                    break;
                case InsertImageDialog.NamePosition.AboveImage:
                    // The name is typed first and centered. Then TypeParagraph starts the
                    // paragraph that receives the picture.
                    sel.TypeText(name);
                    CenterCurrentParagraph(sel);
                    sel.TypeParagraph();
                    InsertAndResizeImage(sel, file, targetWidthPt, targetHeightPt, lockRatio);
                    break;
            }
        }

        /// <summary>插入图片后按目标尺寸缩放：锁定比例时只设宽度等比缩放，否则按宽高拉伸。</summary>
        private static void InsertAndResizeImage(Microsoft.Office.Interop.Word.Selection sel, string file,
                                                 float targetWidthPt, float targetHeightPt, bool lockRatio)
        {
            // The picture is added at the collapsed Selection with the default AddPicture options.
            Microsoft.Office.Interop.Word.InlineShape shape = sel.InlineShapes.AddPicture(file);
            // A target width of 0 or less means resizing is off, so the picture keeps its natural
            // size.
            if (shape == null || targetWidthPt <= 0) return;
            if (lockRatio)
            {
                shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                shape.Width = targetWidthPt;   // 设一边即按原宽高比等比缩放
            }
            else
            {
                // The ratio is unlocked before the two assignments, so setting Height does not
                // change the Width just set. The picture is stretched to exactly the target box.
                shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                shape.Width  = targetWidthPt;
                shape.Height = targetHeightPt; // 强制拉伸铺满
            }
        }

        private static void CenterCurrentParagraph(Microsoft.Office.Interop.Word.Selection sel)
        {
            // Alignment failures are ignored, so a paragraph that refuses centering does not stop
            // the insert.
            try { sel.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter; } catch { }
        }

        /// <summary>
        /// Inserts the i-th chosen picture into the i-th selected cell and optionally sizes and
        /// centers each one. It asks again when the number of files and the number of cells differ.
        /// </summary>
        public static void InsertImageToSelectedCells()
        {
            Microsoft.Office.Interop.Word.Selection sel = WordHelper.Selection;
            if (sel == null) { WordHelper.Error("请先在Word表格中选中要插入图片的单元格"); return; }

            // 先复制选中的单元格集合
            List<Cell> targetCells = new List<Cell>();
            // The cells are copied into a list first. This fixes their order and count before any
            // content changes, and the finally block below releases each one. Enumeration errors
            // leave the list empty or partly filled.
            try { foreach (Cell c in sel.Cells) targetCells.Add(c); } catch { }

            if (targetCells.Count == 0)
            {
                WordHelper.Error("未选中任何单元格，请先将光标置于表格中，或先拖选要插入图片的单元格");
                return;
            }

            // ---- 弹出选项对话框 ----
            double? widthCm  = null;
            double? heightCm = null;
            bool centerH = true;
            bool centerV = true;

            using (InsertImageToCellsDialog dlg = new InsertImageToCellsDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                widthCm   = dlg.WidthCm;
                heightCm  = dlg.HeightCm;
                centerH   = dlg.CenterH;
                centerV   = dlg.CenterV;
            }

            // ---- 选择图片文件 ----
            string[] paths;
            // Choosing Yes in the mismatch prompt loops back to the file picker. Choosing No, or
            // picking a matching number of files, leaves the loop. Cancelling the picker ends the
            // command.
            do
            {
                paths = WordHelper.SelectFiles("图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.emf;*.wmf|所有文件|*.*", "选择要插入的图片（可多选）");
                if (paths == null || paths.Length == 0) return;

                if (paths.Length != targetCells.Count)
                {
                    if (MessageBox.Show(string.Format("您当前选择的图片数量和单元格数量不相等，图片{0}个，单元格{1}个\n", paths.Length, targetCells.Count) +
                                        "选择【是】：重新选择图片，选择【否】继续插入图片", "提示", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        continue;
                }
                break;
            } while (true);

            // ---- 插入图片 ----
            int inserted = 0;
            try
            {
                // The loop stops at the shorter of the two lists, so extra files or extra cells
                // are simply left unused.
                for (int i = 0; i < targetCells.Count && i < paths.Length; i++)
                {
                    Cell cell = targetCells[i];
                    try
                    {
                        // LinkToFile false and SaveWithDocument true embed the picture in the
                        // document instead of linking to the file.
                        InlineShape shape = cell.Range.InlineShapes.AddPicture(paths[i], LinkToFile: false, SaveWithDocument: true);

                        // 设置大小
                        if (widthCm.HasValue && heightCm.HasValue)
                        {
                            shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                            shape.Width  = (float)(widthCm.Value * 28.3465);
                            shape.Height = (float)(heightCm.Value * 28.3465);
                        }
                        else if (widthCm.HasValue)
                        {
                            shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                            shape.Width = (float)(widthCm.Value * 28.3465);
                        }
                        else if (heightCm.HasValue)
                        {
                            shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                            shape.Height = (float)(heightCm.Value * 28.3465);
                        }

                        // 水平居中
                        if (centerH)
                        {
                            // Centering applies to every paragraph in the cell range, not only the
                            // picture's.
                            try { cell.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter; }
                            catch { }
                        }

                        // 垂直居中
                        if (centerV)
                        {
                            try { cell.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalCenter; }
                            catch { }
                        }

                        inserted++;
                    }
                    catch { }
                }
            }
            finally
            {
                // Each cell's COM reference is released whether or not its insert succeeded.
                foreach (Cell c in targetCells) WordHelper.ReleaseCom(c);
            }

            if (inserted == 0)
            {
                WordHelper.Error("图片插入失败，请确认所选文件为有效的图片格式");
                return;
            }

            string msg = string.Format("已向 {0} 个单元格插入图片", inserted);
            // The message adds how many files were left over, or how many cells got no picture.
            if (paths.Length > targetCells.Count)
                msg += string.Format("（共选择 {0} 张图片，多出的 {1} 张未使用）", paths.Length, paths.Length - targetCells.Count);
            else if (paths.Length < targetCells.Count)
                msg += string.Format("（共选择 {0} 张图片，另有 {1} 个单元格未插入）", paths.Length, targetCells.Count - paths.Length);
            WordHelper.Info(msg);
        }

        /// <summary>
        /// Fills a new grid of the chosen column count with every file in a folder, row by row.
        /// Files are not filtered by extension, so a file that is not a picture fails in AddPicture
        /// and leaves its cell empty.
        /// </summary>
        public static void InsertImageToTableV()
        {
            string folder = WordHelper.SelectFolder("选择包含图片的文件夹");
            if (folder == null) return;

            string colStr = WordHelper.Input("请输入表格列数：", "插入图片到表格", "1");
            if (colStr == null) return;

            int cols;
            if (!int.TryParse(colStr, out cols) || cols < 1) { WordHelper.Error("列数无效"); return; }

            string[] files = Directory.GetFiles(folder);
            // Array.Sort compares the names as strings, so "img10" sorts before "img2".
            Array.Sort(files);

            if (files.Length == 0) { WordHelper.Info("文件夹中没有文件"); return; }

            Microsoft.Office.Interop.Word.Document doc = WordHelper.ActiveDoc;
            Microsoft.Office.Interop.Word.Selection sel = WordHelper.Selection;
            // The row count is a ceiling division. For example, 7 files in 3 columns needs 3 rows.
            int rows = (files.Length + cols - 1) / cols;

            try
            {
                Microsoft.Office.Interop.Word.Table tbl = doc.Tables.Add(sel.Range, rows, cols);
                int idx = 0;
                for (int r = 1; r <= rows; r++)
                    for (int c = 1; c <= cols; c++)
                    {
                        // Stops the inner loop once every file has been used. The outer loop then
                        // reaches its row limit.
                        if (idx >= files.Length) break;
                        // idx advances on success and on failure, so the message reports files
                        // attempted, not pictures placed.
                        try { tbl.Cell(r, c).Range.InlineShapes.AddPicture(files[idx]); idx++; }
                        catch { idx++; }
                    }
                WordHelper.Info($"已插入 {idx} 张图片到表格");
            }
            catch (Exception ex) { WordHelper.Error("操作失败：" + ex.Message); }
        }

        /// <summary>
        /// Builds a two-column table with one row per file: the file name without extension on the
        /// left, the picture on the right. Files are not filtered by type.
        /// </summary>
        public static void InsertImageToTableH()
        {
            string folder = WordHelper.SelectFolder("选择包含图片的文件夹");
            if (folder == null) return;

            string[] files = Directory.GetFiles(folder);
            Array.Sort(files);

            if (files.Length == 0) { WordHelper.Info("文件夹中没有文件"); return; }

            Microsoft.Office.Interop.Word.Document doc = WordHelper.ActiveDoc;
            Microsoft.Office.Interop.Word.Selection sel = WordHelper.Selection;

            try
            {
                // The table has exactly one row per file, with no header row.
                Microsoft.Office.Interop.Word.Table tbl = doc.Tables.Add(sel.Range, files.Length, 2);
                for (int i = 0; i < files.Length; i++)
                {
                    try
                    {
                        tbl.Cell(i + 1, 1).Range.Text = System.IO.Path.GetFileNameWithoutExtension(files[i]);
                        tbl.Cell(i + 1, 2).Range.InlineShapes.AddPicture(files[i]);
                    }
                    catch { }
                }
                // The message reports the number of files, including any whose row failed.
                WordHelper.Info($"已插入 {files.Length} 张图片");
            }
            catch (Exception ex) { WordHelper.Error("操作失败：" + ex.Message); }
        }

        // ================== 批量导出图片（原始高清图） ==================

        /// <summary>弹出导出设置 → 确认后逐个文档解包导出其中的全部原始图片。</summary>
        public static void BatchExportImage()
        {
            // The export runs only after OK, while the dialog is still alive so its settings can
            // be read.
            using (ExportImagesDialog dlg = new ExportImagesDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                RunBatchExport(dlg);
            }
        }

        private static void RunBatchExport(ExportImagesDialog dlg)
        {
            // outBase is used directly for a single document. With several documents, each gets a
            // subfolder under it.
            string outBase = dlg.ExportFolder;

            List<string> targets = new List<string>();
            // Mode 0 exports the active document from its saved file on disk. Any other mode uses
            // the files picked in the dialog.
            if (dlg.Mode == 0)
            {
                Microsoft.Office.Interop.Word.Document doc = WordHelper.ActiveDoc;
                if (doc == null) { WordHelper.Error("当前没有打开的Word文档"); return; }
                try
                {
                    // An empty Path means the document has never been saved, so there is no file
                    // to read.
                    if (string.IsNullOrEmpty(doc.Path))
                    {
                        WordHelper.Error("请先将当前文档保存到本地，再导出图片。");
                        return;
                    }
                    // Unsaved edits are not in the file on disk, so the user must save first or
                    // the export stops.
                    if (!doc.Saved)
                    {
                        if (MessageBox.Show("当前文档有未保存的修改，需要先保存才能高清导出最新的图片。是否立即保存？",
                                             "批量导出图片", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;
                        doc.Save();
                    }
                    targets.Add(doc.FullName);
                }
                catch (Exception ex)
                {
                    WordHelper.Error("保存当前文档失败：" + ex.GetBaseException().Message);
                    return;
                }
            }
            else if (dlg.SelectedFiles != null)
            {
                targets.AddRange(dlg.SelectedFiles);
            }

            if (targets.Count == 0) return;

            // With more than one document, each one gets its own subfolder, so files with the same
            // name from different documents do not collide.
            bool multi = targets.Count > 1;
            int totalExported = 0;
            List<string> noImageDocs = new List<string>();
            List<string> failDocs = new List<string>();

            // Alerts are silenced while .doc files are converted, and the finally block restores
            // them. prevAlerts stays null if reading the old level failed, and then nothing is
            // restored.
            Microsoft.Office.Interop.Word.Application wordApp = Ribbon.WordApp;
            Microsoft.Office.Interop.Word.WdAlertLevel? prevAlerts = null;
            System.Windows.Forms.Cursor prevCursor = System.Windows.Forms.Cursor.Current;
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;

            try
            {
                if (wordApp != null)
                {
                    try
                    {
                        prevAlerts = wordApp.DisplayAlerts;
                        wordApp.DisplayAlerts = WdAlertLevel.wdAlertsNone;
                    }
                    catch { }
                }

                foreach (string file in targets)
                {
                    string docName = System.IO.Path.GetFileNameWithoutExtension(file);
                    string docxTemp = null;
                    try
                    {
                        // A .docx file is copied to a temporary .zip, so the package can be read
                        // even while the source stays open in Word. Every other extension goes
                        // through the Word conversion.
                        if (string.Equals(System.IO.Path.GetExtension(file), ".docx", StringComparison.OrdinalIgnoreCase))
                        {
                            docxTemp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renrifen_src_" + Guid.NewGuid().ToString("N") + ".zip");
                            File.Copy(file, docxTemp, true);
                        }
                        else
                        {
                            // .doc 需先用 Word 转换为 .docx
                            docxTemp = ConvertDocToTempDocx(file, wordApp);
                        }

                        // An empty list is reported by name as a document without pictures, and no
                        // folder is created for it.
                        List<DocImageEntry> entries = ReadDocxImageEntries(docxTemp);
                        if (entries.Count == 0)
                        {
                            noImageDocs.Add(docName);
                            continue;
                        }

                        // UniqueFolderName picks a folder name that does not exist yet. For
                        // example, if "Report" exists, "Report (2)" is used.
                        string outDir = multi ? System.IO.Path.Combine(outBase, UniqueFolderName(outBase, docName)) : outBase;
                        Directory.CreateDirectory(outDir);

                        totalExported += WriteEntriesToFolder(docxTemp, entries, outDir);
                    }
                    catch (Exception ex)
                    {
                        // GetBaseException gives the innermost error message, which is usually the
                        // most specific one.
                        failDocs.Add(docName + "：" + ex.GetBaseException().Message);
                    }
                    finally
                    {
                        // This finally block also runs after the continue above, so every
                        // temporary package is deleted.
                        TryDeleteFile(docxTemp);
                    }
                }
            }
            finally
            {
                System.Windows.Forms.Cursor.Current = prevCursor;
                if (wordApp != null && prevAlerts != null)
                {
                    try { wordApp.DisplayAlerts = prevAlerts.Value; } catch { }
                }
            }

            // The summary always reports the number of documents processed and the total number of
            // pictures, followed by the lists of documents without pictures and of failures when
            // those lists are not empty.
            string result = string.Format("导出完成：共处理 {0} 个文档，导出 {1} 张高清图片。\r\n输出目录：{2}", targets.Count, totalExported, outBase);
            if (noImageDocs.Count > 0) result += "\r\n以下文档中没有图片：" + string.Join("、", noImageDocs);
            if (failDocs.Count > 0)    result += "\r\n以下文档导出失败：\r\n" + string.Join("\r\n", failDocs);
            WordHelper.Info(result);
        }

        // ---------------- 直接解析 docx（.doc 已在调用前转换为 .docx） ----------------

        private struct DocImageEntry
        {
            /// <summary>
            /// PartPath is the path of the media part inside the package, for example
            /// "word/media/image1.png". Name holds nearby cell text or null.
            /// </summary>
            public string PartPath;
            public string Name;
        }

        /// <summary>
        /// NsW covers table cells and text runs, NsA the DrawingML blip, NsR the relationship
        /// attributes, and NsV the older VML image data.
        /// </summary>
        private static readonly System.Xml.Linq.XNamespace NsW = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly System.Xml.Linq.XNamespace NsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly System.Xml.Linq.XNamespace NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly System.Xml.Linq.XNamespace NsV = "urn:schemas-microsoft-com:vml";

        /// <summary>读取 docx 中全部图片：顺序与文档一致，并取图片所在表格单元格的名称。</summary>
        private static List<DocImageEntry> ReadDocxImageEntries(string docxPath)
        {
            // The relationship ids are matched case-insensitively to the part paths they point to.
            List<DocImageEntry> result = new List<DocImageEntry>();
            Dictionary<string, string> ridToPart = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            using (var zip = System.IO.Compression.ZipFile.OpenRead(docxPath))
            {
                // 1) rId -> 图片部件路径
                var relsEntry = zip.GetEntry("word/_rels/document.xml.rels");
                // Without a relationships part, the map stays empty and no picture reference can
                // be resolved.
                if (relsEntry != null)
                {
                    using (Stream s = relsEntry.Open())
                    {
                        System.Xml.Linq.XDocument rels = System.Xml.Linq.XDocument.Load(s);
                        foreach (System.Xml.Linq.XElement rel in rels.Root.Elements())
                        {
                            string id = (string)rel.Attribute("Id");
                            string target = (string)rel.Attribute("Target");
                            string mode = (string)rel.Attribute("TargetMode");
                            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(target)) continue;
                            // Externally linked pictures have no part inside the package, so they
                            // are skipped.
                            if (string.Equals(mode, "External", StringComparison.OrdinalIgnoreCase)) continue;
                            // Relationship targets are relative to the word folder, so
                            // "media/image1.png" resolves to "word/media/image1.png".
                            ridToPart[id] = ResolvePartPath("word", target);
                        }
                    }
                }

                // 2) 解析 document.xml 中的图片引用
                var docEntry = zip.GetEntry("word/document.xml");
                // A package without word/document.xml returns an empty list, which the caller
                // reports as a document without pictures.
                if (docEntry == null) return result;

                System.Xml.Linq.XDocument doc;
                using (Stream s = docEntry.Open())
                {
                    doc = System.Xml.Linq.XDocument.Load(s);
                }

                // Descendants walks the body in document order, so the export order follows the
                // document. A picture referenced twice produces two entries.
                foreach (System.Xml.Linq.XElement el in doc.Descendants())
                {
                    string rid = null;
                    // DrawingML pictures carry their id in r:embed on a:blip, and VML pictures
                    // carry it in r:id on v:imagedata.
                    if (el.Name == NsA + "blip") rid = (string)el.Attribute(NsR + "embed");
                    else if (el.Name == NsV + "imagedata") rid = (string)el.Attribute(NsR + "id");
                    if (string.IsNullOrEmpty(rid)) continue;

                    string partPath;
                    if (!ridToPart.TryGetValue(rid, out partPath)) continue;
                    // Only parts under word/media/ are kept, so other targets with a matching id
                    // are ignored.
                    if (!partPath.StartsWith("word/media/", StringComparison.OrdinalIgnoreCase)) continue;

                    result.Add(new DocImageEntry { PartPath = partPath, Name = GuessImageName(el) });
                }
            }
            return result;
        }

        /// <summary>取图片所在单元格或同行左侧单元格的文字作为导出文件名。</summary>
        private static string GuessImageName(System.Xml.Linq.XElement imageEl)
        {
            // The nearest w:tc ancestor is used, which for nested tables is the innermost cell. A
            // picture outside any table gets null, and the writer then names it by position.
            System.Xml.Linq.XElement cell = imageEl.Ancestors(NsW + "tc").FirstOrDefault();
            if (cell == null) return null;

            // 1) 单元格内部文字（有些表格把预览图列直接写成图片名）
            string cellText = CellPlainText(cell);
            // Text in the picture's own cell wins over text in the cell to its left.
            if (!string.IsNullOrWhiteSpace(cellText)) return cellText;

            // 2) 同行前一个单元格文字
            if (cell.Parent != null)
            {
                // The previous w:tc sibling in the same row is the name column of the layout
                // CreateHorizontalTable builds.
                System.Xml.Linq.XElement prev = cell.ElementsBeforeSelf().LastOrDefault(x => x.Name == NsW + "tc");
                if (prev != null)
                {
                    string prevText = CellPlainText(prev);
                    if (!string.IsNullOrWhiteSpace(prevText)) return prevText;
                }
            }
            return null;
        }

        /// <summary>取单元格可见文字（去掉制表符/换行，并裁剪过长文字）。</summary>
        private static string CellPlainText(System.Xml.Linq.XElement cell)
        {
            // Only w:t runs are concatenated, so field codes and other non-text elements do not
            // appear in the name.
            string t = string.Concat(cell.Descendants(NsW + "t").Select(x => x.Value));
            t = t.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            t = t.Trim();
            // Names are cut to 80 characters. TrimEnd then drops a space left at the cut.
            if (t.Length > 80) t = t.Substring(0, 80).TrimEnd();
            return t;
        }

        /// <summary>把 docx 关系中的相对路径（如 ../media/image1.png）解析成 zip 内部路径。</summary>
        private static string ResolvePartPath(string baseDir, string target)
        {
            // A leading "/" means the path starts at the package root. Otherwise the target is
            // joined to baseDir, so ("word", "media/a.png") gives "word/media/a.png".
            string combined = target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : baseDir + "/" + target;
            List<string> parts = new List<string>();
            foreach (string p in combined.Split('/'))
            {
                if (p == "." || p.Length == 0) continue;
                // ".." removes the previous segment but never goes above the root. Empty and "."
                // segments are dropped.
                if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
                parts.Add(p);
            }
            return string.Join("/", parts);
        }

        /// <summary>按序把 docx 中的图片写入目标目录，返回实际写出的数量。</summary>
        private static int WriteEntriesToFolder(string docxPath, List<DocImageEntry> entries, string outDir)
        {
            // The used set tracks names given out during this call, so two pictures with the same
            // cell text are told apart even before either file exists.
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int exported = 0;
            // The package is opened again here, because ReadDocxImageEntries closed its copy after
            // listing the entries.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(docxPath))
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    DocImageEntry entry = entries[i];
                    var zipEntry = zip.GetEntry(entry.PartPath);
                    // A part listed in the relationships but missing from the package is skipped
                    // and not counted.
                    if (zipEntry == null) continue;

                    string ext = System.IO.Path.GetExtension(entry.PartPath);
                    // A part without an extension is written as .png.
                    if (string.IsNullOrEmpty(ext)) ext = ".png";
                    string baseName = SanitizeFileName(entry.Name);
                    // A picture without a usable name is named by its 1-based position in the
                    // list, so the third entry becomes "image_3".
                    if (string.IsNullOrEmpty(baseName)) baseName = "image_" + (i + 1);

                    string fullPath = UniqueFilePath(outDir, baseName, ext, used);
                    using (Stream s = zipEntry.Open())
                    using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        s.CopyTo(fs);
                    }
                    exported++;
                }
            }
            return exported;
        }

        /// <summary>用 Word 程序把 .doc 转为 .docx（内置格式转换器），返回临时 docx 路径。</summary>
        private static string ConvertDocToTempDocx(string docFile, Microsoft.Office.Interop.Word.Application app)
        {
            // Without a Word instance a .doc file cannot be converted, and the exception is
            // recorded as a failure for that document.
            if (app == null) throw new InvalidOperationException("Word 程序不可用，无法转换 .doc 文件");

            string tmpDir = System.IO.Path.GetTempPath();
            // The temporary .doc and .docx share one id, so the pair belongs together and does not
            // clash with other runs.
            string id = Guid.NewGuid().ToString("N");
            string tmpDoc  = System.IO.Path.Combine(tmpDir, "renrifen_src_" + id + ".doc");
            string tmpDocx = System.IO.Path.Combine(tmpDir, "renrifen_src_" + id + ".docx");

            // 先把 .doc 复制到临时目录，避免锁定用户原文件
            File.Copy(docFile, tmpDoc, true);

            Microsoft.Office.Interop.Word.Document srcDoc = null;
            try
            {
                // The copy is opened read-only, hidden, without a conversion prompt and without
                // being added to the recent-files list. All other Open options use their defaults.
                object path = tmpDoc;
                object confirm = false, readOnly = true, addToRecent = false;
                object m1 = Type.Missing, m2 = Type.Missing, m3 = Type.Missing, m4 = Type.Missing, m5 = Type.Missing,
                       m6 = Type.Missing, m7 = Type.Missing;
                object visible = false, oRep = Type.Missing, rtl = Type.Missing,
                       doNotRep = Type.Missing, doNotRepCfg = Type.Missing;

                srcDoc = app.Documents.Open(ref path, ref confirm, ref readOnly, ref addToRecent, ref m1, ref m2, ref m3, ref m4,
                                            ref m5, ref m6, ref m7, ref visible, ref oRep, ref rtl, ref doNotRep, ref doNotRepCfg);

                // 直接另存为 .docx（相当于内置格式转换器）
                object outFile  = tmpDocx;
                // wdFormatXMLDocument saves in the .docx package format that ReadDocxImageEntries
                // reads.
                object saveFmt  = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatXMLDocument;

                srcDoc.SaveAs2(ref outFile, ref saveFmt);
                // The finally block still runs after this return, closing the hidden document and
                // deleting the .doc copy. The .docx is left for the caller, which deletes it after
                // reading.
                return tmpDocx;
            }
            finally
            {
                if (srcDoc != null)
                {
                    // The document is closed without saving, so the temporary .doc is not written
                    // to again before it is deleted.
                    try { object sa = false, ofm = Type.Missing, rt = Type.Missing; srcDoc.Close(ref sa, ref ofm, ref rt); }
                    catch { }
                }
                TryDeleteFile(tmpDoc);
            }
        }

        // ---------------- 文件名/目录等工具方法 ----------------

        private static string SanitizeFileName(string name)
        {
            // Null or blank text returns null, which makes the callers fall back to a default
            // name.
            if (string.IsNullOrWhiteSpace(name)) return null;
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            // 同时去掉文件系统禁止的特殊符号
            foreach (char c in new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })
                name = name.Replace(c, '_');
            // Surrounding spaces and trailing dots are removed because Windows does not keep
            // trailing dots in file names. For example, "A/B: C." becomes "A_B_ C".
            name = name.Trim().TrimEnd('.');
            return name.Length > 0 ? name : null;
        }

        private static string UniqueFilePath(string dir, string baseName, string ext, HashSet<string> used)
        {
            // Both this run's set and the disk are checked. If "cat.png" is taken, the name
            // becomes "cat (2).png", then "cat (3).png".
            string fileName = baseName + ext;
            int n = 2;
            while (used.Contains(fileName) || System.IO.File.Exists(System.IO.Path.Combine(dir, fileName)))
            {
                fileName = baseName + " (" + n + ")" + ext;
                n++;
            }
            used.Add(fileName);
            return System.IO.Path.Combine(dir, fileName);
        }

        private static string UniqueFolderName(string parent, string preferred)
        {
            // A name that sanitizes to nothing falls back to a fixed default folder name.
            string safe = SanitizeFileName(preferred) ?? "Word文档";
            string name = safe;
            int n = 2;
            while (Directory.Exists(System.IO.Path.Combine(parent, name)))
            {
                name = safe + " (" + n + ")";
                n++;
            }
            return name;
        }

        private static void TryDeleteFile(string path)
        {
            // A missing path returns quietly, so callers can pass null for a temporary file that
            // was never created.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try { File.Delete(path); } catch { }
        }

        public static void BatchInsertWebImage()
        {
            // The hint is shown first. The command then uses whatever text is already selected.
            WordHelper.Info("请选中包含图片链接的文本，然后运行此功能。");
            Microsoft.Office.Interop.Word.Selection sel = WordHelper.Selection;
            if (sel == null) return;

            string urls = sel.Text;
            if (string.IsNullOrWhiteSpace(urls)) { WordHelper.Error("请先选中图片链接"); return; }

            // A match is http or https, then a run without whitespace, ending in one of the listed
            // image extensions. Any query text after the extension is not part of the match.
            MatchCollection matches = Regex.Matches(urls, @"https?://[^\s]+\.(jpg|jpeg|png|gif|bmp|webp)", RegexOptions.IgnoreCase);
            if (matches.Count == 0) { WordHelper.Info("未找到图片链接"); return; }

            int count = 0;
            using (WebClient client = new WebClient())
            {
                foreach (Match m in matches)
                {
                    try
                    {
                        // The temporary name is based on count, which advances only on success, so
                        // after a failed download the next link reuses the same name.
                        string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"renrifen_img_{count}.tmp");
                        client.DownloadFile(m.Value, tempPath);
                        sel.InlineShapes.AddPicture(tempPath);
                        // A paragraph follows each picture, so the downloaded pictures end up on
                        // separate lines.
                        sel.TypeParagraph();
                        // The temporary file is deleted after the insert, because AddPicture
                        // embeds the picture by default.
                        System.IO.File.Delete(tempPath);
                        count++;
                    }
                    catch { }
                }
            }
            WordHelper.Info($"已插入 {count} 张网络图片");
        }

        public static void UnifyDocImageSize()
        {
            Microsoft.Office.Interop.Word.Document doc = WordHelper.ActiveDoc;
            if (doc == null) return;

            string widthStr = WordHelper.Input("请输入目标宽度（厘米）：", "统一图片尺寸", "5");
            if (widthStr == null) return;

            double w;
            if (!double.TryParse(widthStr, out w) || w <= 0) { WordHelper.Error("宽度无效"); return; }

            // At 28.35 pt per cm, a 5 cm width becomes 141.75 pt. The height follows because the
            // ratio is locked.
            float wPt = (float)(w * 28.35);  // cm -> pt
            int count = 0;

            // Only inline pictures are resized. Floating shapes are not part of this collection.
            foreach (Microsoft.Office.Interop.Word.InlineShape shape in doc.InlineShapes)
                try
                {
                    if (shape.Type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture)
                    {
                        shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoTrue;
                        shape.Width = wPt;
                        count++;
                    }
                }
                catch { }

            WordHelper.Info($"已统一 {count} 张图片尺寸");
        }

        /// <summary>
        /// Uses exactly the same percentage prompt as BatchScaleImage.
        /// </summary>
        public static void ScaleDocImage() { BatchScaleImage(); }

        public static void MergeImages()
        {
            string[] files = WordHelper.SelectFiles("图片文件|*.jpg;*.jpeg;*.png;*.bmp", "选择要拼合的图片");
            if (files == null || files.Length < 2) { WordHelper.Error("请至少选择2张图片"); return; }

            string dir = WordHelper.Input("请输入拼合方向（h=横向，v=纵向）：", "多合一拼合图片", "h");
            if (dir == null) return;
            // Any answer starting with h, in either case, joins the pictures side by side. Every
            // other answer stacks them vertically.
            bool horizontal = dir.ToLower().StartsWith("h");

            try
            {
                List<Image> images = new List<Image>();
                // FromFile keeps each source file locked until the Dispose loop at the end of the
                // try.
                foreach (string f in files) images.Add(Image.FromFile(f));

                int totalW, totalH;
                if (horizontal)
                {
                    // Side by side, the widths add up and the tallest picture sets the height. For
                    // example, 300×200 and 400×100 give a 700×200 canvas.
                    totalW = 0; totalH = 0;
                    foreach (Image img in images) { totalW += img.Width; if (img.Height > totalH) totalH = img.Height; }
                }
                else
                {
                    // Stacked, the heights add up and the widest picture sets the width.
                    totalW = 0; totalH = 0;
                    foreach (Image img in images) { totalH += img.Height; if (img.Width > totalW) totalW = img.Width; }
                }

                using (Bitmap merged = new Bitmap(totalW, totalH))
                using (Graphics g = Graphics.FromImage(merged))
                {
                    // The white fill shows where smaller pictures leave part of the canvas
                    // uncovered.
                    g.Clear(Color.White);
                    int offset = 0;
                    int currentLine = 0;
                    foreach (Image img in images)
                    {
                        // Each picture is drawn at the running offset along the merge direction,
                        // so the pictures are placed one after another without gaps.
                        g.DrawImage(img, offset, currentLine);
                        if (horizontal) offset += img.Width;
                        else currentLine += img.Height;
                    }

                    string savePath = WordHelper.SaveFile("图片|*.jpg;*.png", "保存拼合图片", "merged.jpg");
                    if (savePath != null)
                    {
                        // A .png extension selects PNG. Any other extension is saved as JPEG.
                        ImageFormat fmt = System.IO.Path.GetExtension(savePath).ToLower() == ".png" ? ImageFormat.Png : ImageFormat.Jpeg;
                        merged.Save(savePath, fmt);
                        WordHelper.Info($"已拼合 {images.Count} 张图片，保存到：\n{savePath}");
                    }
                }

                foreach (Image img in images) img.Dispose();
            }
            catch (Exception ex) { WordHelper.Error("拼合失败：" + ex.Message); }
        }

        public static void AdjustImageWrap()
        {
            Microsoft.Office.Interop.Word.Document doc = WordHelper.ActiveDoc;
            if (doc == null) return;

            string choice = WordHelper.Input("请选择环绕方式：\n1-四周型 2-紧密型 3-上下型 4-衬于文字上方",
                                              "调整图片显示方式", "1");
            if (choice == null) return;

            // Any answer other than 1 to 4 falls back to square wrapping.
            Microsoft.Office.Interop.Word.WdWrapType wrapType;
            switch (choice)
            {
                case "1": wrapType = Microsoft.Office.Interop.Word.WdWrapType.wdWrapSquare; break;
                case "2": wrapType = Microsoft.Office.Interop.Word.WdWrapType.wdWrapTight; break;
                case "3": wrapType = Microsoft.Office.Interop.Word.WdWrapType.wdWrapTopBottom; break;
                case "4": wrapType = Microsoft.Office.Interop.Word.WdWrapType.wdWrapFront; break;
                default: wrapType = Microsoft.Office.Interop.Word.WdWrapType.wdWrapSquare; break;
            }

            int count = 0;
            // Every floating shape gets the wrap type, not just pictures, and the count includes
            // any shape that accepted it.
            foreach (Microsoft.Office.Interop.Word.Shape shape in doc.Shapes)
                try { shape.WrapFormat.Type = wrapType; count++; }
                catch { }

            WordHelper.Info($"已调整 {count} 张图片的环绕方式");
        }

        public static void CenterImages()
        {
            Microsoft.Office.Interop.Word.Document doc = WordHelper.ActiveDoc;
            if (doc == null) return;

            int count = 0;
            foreach (Microsoft.Office.Interop.Word.InlineShape shape in doc.InlineShapes)
                try
                {
                    // The paragraph that holds each inline shape is centered, including any text
                    // in the same paragraph.
                    if (shape.Range.ParagraphFormat != null)
                    {
                        shape.Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        count++;
                    }
                }
                catch { }

            WordHelper.Info($"已居中 {count} 张图片");
        }

        public static void ImportImageByCellValue()
        {
            // Looks up a picture for each non-empty cell by the cell's text and replaces that text
            // with the picture.
            Microsoft.Office.Interop.Word.Table tbl = WordHelper.GetSelectedTable();
            if (tbl == null) { WordHelper.Error("请先将光标放在表格中"); return; }

            string folder = WordHelper.SelectFolder("选择图片所在文件夹");
            if (folder == null) return;

            int count = 0;
            for (int r = 1; r <= tbl.Rows.Count; r++)
                for (int c = 1; c <= tbl.Columns.Count; c++)
                    try
                    {
                        // Trimming removes the end-of-cell marker (\r and \a) so that only the
                        // visible text is used as the file name.
                        string cellValue = tbl.Cell(r, c).Range.Text.Trim(new char[] { '\r', '\a', '\n', ' ' });
                        if (string.IsNullOrEmpty(cellValue)) continue;

                        // The candidates are tried in order: the exact text, then the text with
                        // .jpg, then with .png. The first one that exists is used.
                        string[] paths = { System.IO.Path.Combine(folder, cellValue),
                                           System.IO.Path.Combine(folder, cellValue + ".jpg"),
                                           System.IO.Path.Combine(folder, cellValue + ".png") };
                        foreach (string p in paths)
                            if (System.IO.File.Exists(p))
                            {
                                Microsoft.Office.Interop.Word.Cell cell = tbl.Cell(r, c);
                                // The cell text is cleared first, so the picture replaces the name
                                // instead of sitting next to it.
                                cell.Range.Text = "";
                                cell.Range.InlineShapes.AddPicture(p);
                                count++;
                                break;
                            }
                    }
                    catch { }

            WordHelper.Info($"已导入 {count} 张图片");
        }

        public static void CreateImageCatalog()
        {
            string folder = WordHelper.SelectFolder("选择图片文件夹");
            if (folder == null) return;

            // All files are listed and sorted as strings. Only the five image extensions checked
            // below are inserted.
            string[] files = Directory.GetFiles(folder);
            Array.Sort(files);

            Microsoft.Office.Interop.Word.Document doc = WordHelper.ActiveDoc;
            if (doc == null) return;

            Microsoft.Office.Interop.Word.Selection sel = WordHelper.Selection;
            int count = 0;

            foreach (string f in files)
                try
                {
                    string ext = System.IO.Path.GetExtension(f).ToLower();
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp" || ext == ".gif")
                    {
                        // Each picture is followed by its file name on a new line and then a page
                        // break, so every picture gets its own page.
                        sel.InlineShapes.AddPicture(f);
                        sel.TypeParagraph();
                        sel.TypeText(System.IO.Path.GetFileName(f));
                        sel.TypeParagraph();
                        sel.InsertBreak(Microsoft.Office.Interop.Word.WdBreakType.wdPageBreak);
                        count++;
                    }
                }
                catch { }

            WordHelper.Info($"已创建 {count} 张图片的目录");
        }

        public static void SelectAllImages()
        {
            Microsoft.Office.Interop.Word.Document doc = WordHelper.ActiveDoc;
            if (doc == null) return;

            int count = 0;
            foreach (Microsoft.Office.Interop.Word.Shape shape in doc.Shapes)
                try
                {
                    if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture)
                    {
                        // The first Select replaces the current selection, and each later call
                        // passes false so the shape is added to it.
                        object replace = count == 0;
                        shape.Select(ref replace);
                        count++;
                    }
                }
                catch { }

            WordHelper.Info($"已选中 {count} 张非嵌入型图片");
        }

        public static void UnifyColImageFormat()
        {
            Microsoft.Office.Interop.Word.Table tbl = WordHelper.GetSelectedTable();
            if (tbl == null) { WordHelper.Error("请先将光标放在表格中"); return; }

            try
            {
                Microsoft.Office.Interop.Word.Selection sel = WordHelper.Selection;
                // The column of the selection start decides which column is made uniform.
                int col = (int)sel.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdStartOfRangeColumnNumber);

                float w = 0, h = 0;
                // The first picture inside the selection is the reference. Its width and height
                // are copied to the others.
                foreach (Microsoft.Office.Interop.Word.InlineShape shape in sel.InlineShapes)
                    if (shape.Type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture)
                    { w = shape.Width; h = shape.Height; break; }
                // A width still at 0 means the selection contained no picture.
                if (w == 0) { WordHelper.Error("请先选中一张图片作为参考"); return; }

                int count = 0;
                // Every row's cell in that column has its pictures set to exactly the reference
                // width and height, with the ratio unlocked. Rows where that cell cannot be
                // addressed throw and are skipped.
                for (int r = 1; r <= tbl.Rows.Count; r++)
                    try
                    {
                        foreach (Microsoft.Office.Interop.Word.InlineShape shape in tbl.Cell(r, col).Range.InlineShapes)
                            if (shape.Type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture)
                            { shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse; shape.Width = w; shape.Height = h; count++; }
                    }
                    catch { }

                WordHelper.Info($"已统一 {count} 张图片格式");
            }
            catch (Exception ex) { WordHelper.Error("操作失败：" + ex.Message); }
        }

        public static void UnifyRowImageFormat()
        {
            Microsoft.Office.Interop.Word.Table tbl = WordHelper.GetSelectedTable();
            if (tbl == null) { WordHelper.Error("请先将光标放在表格中"); return; }

            try
            {
                Microsoft.Office.Interop.Word.Selection sel = WordHelper.Selection;
                // The row of the selection start decides which row is made uniform.
                int row = Convert.ToInt32(sel.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdStartOfRangeRowNumber));

                float w = 0, h = 0;
                foreach (Microsoft.Office.Interop.Word.InlineShape shape in sel.InlineShapes)
                    if (shape.Type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture)
                    { w = shape.Width; h = shape.Height; break; }
                if (w == 0) { WordHelper.Error("请先选中一张图片作为参考"); return; }

                int count = 0;
                // Every picture in that row's cells is stretched to exactly the reference size.
                foreach (Microsoft.Office.Interop.Word.Cell cell in tbl.Rows[row].Cells)
                    foreach (Microsoft.Office.Interop.Word.InlineShape shape in cell.Range.InlineShapes)
                        if (shape.Type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture)
                        { shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse; shape.Width = w; shape.Height = h; count++; }

                WordHelper.Info($"已统一 {count} 张图片格式");
            }
            catch (Exception ex) { WordHelper.Error("操作失败：" + ex.Message); }
        }

        public static void UnifyTableImageFormat()
        {
            Microsoft.Office.Interop.Word.Table tbl = WordHelper.GetSelectedTable();
            if (tbl == null) { WordHelper.Error("请先将光标放在表格中"); return; }

            try
            {
                Microsoft.Office.Interop.Word.Selection sel = WordHelper.Selection;

                float w = 0, h = 0;
                foreach (Microsoft.Office.Interop.Word.InlineShape shape in sel.InlineShapes)
                    if (shape.Type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture)
                    { w = shape.Width; h = shape.Height; break; }
                if (w == 0) { WordHelper.Error("请先选中一张图片作为参考"); return; }

                int count = 0;
                // All cells of the table are visited, so every inline picture in it gets exactly
                // the reference size.
                foreach (Microsoft.Office.Interop.Word.Cell cell in tbl.Range.Cells)
                    foreach (Microsoft.Office.Interop.Word.InlineShape shape in cell.Range.InlineShapes)
                        if (shape.Type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture)
                        { shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse; shape.Width = w; shape.Height = h; count++; }

                WordHelper.Info($"已统一 {count} 张图片格式");
            }
            catch (Exception ex) { WordHelper.Error("操作失败：" + ex.Message); }
        }
    }
}
