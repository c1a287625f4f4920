/*
 * Runs batch edits on Word documents through the shared Word application held in Ribbon.WordApp.
 * Most commands follow one pattern: ask for a list of .doc/.docx files, read any extra parameters
 * through input prompts, then open each file, apply one change, save it and close it. A null
 * result from any picker or prompt ends the command before any file is touched. Each file is
 * handled inside its own try with an empty catch, so a file that throws is skipped and the loop
 * moves on. The closing Info message reports only the files that reached the end of their try
 * block.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;

namespace AlmeRia
{
    /// <summary>
    /// Stateless container: no fields are shared between commands, so each public method can be
    /// called on its own and in any order.
    /// </summary>
    internal static class MultiDocFeatures
    {
        #region --- 辅助方法 ---

        /// <summary>
        /// Shared entry point for the commands that work on Word files; the filter limits the
        /// picker to .doc and .docx.
        /// </summary>
        private static string[] SelectWordFiles()
        {
            return WordHelper.SelectFiles("Word文档|*.doc;*.docx", "选择Word文档");
        }

        #endregion

        #region --- 多文档（个）批量替换（3.87） ---

        /// <summary>
        /// Replaces every occurrence of one string with another in the main body of each selected
        /// document.
        /// </summary>
        public static void MultiDocReplace()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            string find = WordHelper.Input("请输入查找内容：", "多文档批量替换");
            if (find == null) return;
            string replace = WordHelper.Input("请输入替换内容：", "多文档批量替换");
            if (replace == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    // doc.Content is the main document story, so text in headers, footers and text
                    // boxes is not searched.
                    Find findObj = doc.Content.Find;
                    // Clears formatting criteria on both sides so format conditions left on the
                    // Find object do not narrow the matches or restyle the replacement text.
                    findObj.ClearFormatting();
                    findObj.Replacement.ClearFormatting();
                    findObj.Text = find;
                    findObj.Replacement.Text = replace;
                    findObj.Forward = true;
                    // With wdFindContinue and wdReplaceAll, one Execute call replaces all matches
                    // in the range, wherever the search starts.
                    findObj.Wrap = WdFindWrap.wdFindContinue;
                    findObj.Execute(Replace: WdReplace.wdReplaceAll);
                    // The document is saved before it is closed, and count is raised only after
                    // both calls succeed.
                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已处理 {count} 个文档");
        }

        #endregion

        #region --- 多文档（个）批量打印（3.88） ---

        /// <summary>
        /// Sends each selected document to the printer with PrintOut's default arguments and closes
        /// it without saving.
        /// </summary>
        public static void MultiDocPrint()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    doc.PrintOut();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已发送 {count} 个文档到打印机");
        }

        #endregion

        #region --- 批量命名文件（3.89） ---

        /// <summary>
        /// Renames the files in one folder. Directory.GetFiles lists only the top level of that
        /// folder and includes every extension, not only Word files.
        /// </summary>
        public static void RenameFiles()
        {
            string folder = WordHelper.SelectFolder("选择文件夹");
            if (folder == null) return;

            // Codes 1 and 2 add the text before or after the name. Codes 3 and 4 both remove every
            // occurrence of the text. Any other input leaves the name unchanged.
            string rule = WordHelper.Input("请输入命名规则：\n1-前加 2-后加 3-替换 4-删除", "批量命名文件", "1");
            if (rule == null) return;
            string text = WordHelper.Input("请输入文本：", "批量命名文件");
            if (text == null) return;

            string[] files = Directory.GetFiles(folder);
            int count = 0;

            foreach (string file in files)
            {
                try
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    string ext = Path.GetExtension(file);
                    string newName;

                    // Only the name without its extension is edited, and the extension is added
                    // back afterwards. Example with "report.docx" and text "v2": "1" gives
                    // "v2report.docx" and "2" gives "reportv2.docx". With text "rep", "3" or "4"
                    // gives "ort.docx".
                    switch (rule)
                    {
                        case "1": newName = text + name; break;
                        case "2": newName = name + text; break;
                        case "3": newName = name.Replace(text, ""); break;
                        case "4": newName = name.Replace(text, ""); break;
                        default: newName = name; break;
                    }

                    string newPath = Path.Combine(folder, newName + ext);
                    // The move is skipped when the rebuilt path equals the listed path, as it does
                    // under the default rule, so unchanged files are not counted. If File.Move
                    // throws, for example because the target name already exists, the catch skips
                    // that file.
                    if (newPath != file)
                    {
                        File.Move(file, newPath);
                        count++;
                    }
                }
                catch { }
            }
            WordHelper.Info($"已重命名 {count} 个文件");
        }

        #endregion

        #region --- 批量改文件属性 ---

        /// <summary>
        /// Writes the given name into the built-in Author property of each selected document.
        /// </summary>
        public static void ChangeFileProperties()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            string author = WordHelper.Input("请输入作者姓名：", "改文件属性");
            if (author == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    // 打开文档修改属性
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    try
                    {
                        // Built-in properties are reached through late binding with dynamic, so
                        // the "Author" entry is found by name when the code runs.
                        dynamic props = doc.BuiltInDocumentProperties;
                        props["Author"].Value = author;
                        doc.Save();
                    }
                    catch { }
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已修改 {count} 个文件的属性");
        }

        #endregion

        #region --- 批量加页码（3.91） ---

        /// <summary>
        /// Adds a centred page number to the primary footer of every section. FirstPage: true also
        /// numbers the first page of each section.
        /// </summary>
        public static void BatchPageNumber()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    foreach (Section section in doc.Sections)
                    {
                        PageNumbers pages = section.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary].PageNumbers;
                        pages.Add(PageNumberAlignment: WdPageNumberAlignment.wdAlignPageNumberCenter, FirstPage: true);
                    }
                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已为 {count} 个文档添加页码");
        }

        #endregion

        #region --- 批量清除页眉页脚（3.92） ---

        /// <summary>
        /// Deletes the contents of the primary header and primary footer in each section.
        /// First-page and even-page headers and footers are left as they are.
        /// </summary>
        public static void BatchClearHeaderFooter()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    foreach (Section section in doc.Sections)
                    {
                        section.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Delete();
                        section.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Delete();
                    }
                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已清除 {count} 个文档的页眉页脚");
        }


        #endregion

        #region --- 清除偶数页/奇数页 ---
        /// <summary>
        /// Passes false, so pages whose number is even are removed.
        /// </summary>
        public static void ClearEvenPages()
        {
            ClearPages(false);
        }

        /// <summary>
        /// Passes true, so pages whose number is odd are removed.
        /// </summary>
        public static void ClearOddPages()
        {
            ClearPages(true);
        }

        /// <summary>
        /// odd selects which page parity to delete, where parity comes from the page's 1-based
        /// number.
        /// </summary>
        private static void ClearPages(bool odd)
        {
            string[] files = SelectWordFiles();
            if (files == null) return;
            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    // The page count is read once, before any deletion.
                    int pageCount = doc.ComputeStatistics(WdStatistic.wdStatisticPages);
                    // Pages are visited from last to first so that deleting a page does not
                    // renumber the lower pages still to be visited. Example: with 5 pages and odd
                    // = true, the loop deletes page 5, then 3, then 1.
                    for (int i = pageCount; i >= 1; i--)
                    {
                        bool isOdd = (i % 2 == 1);
                        if (odd == isOdd)
                        {
                            Range startRange = doc.Range();
                            // After jumping to page i, startRange.Start is read as the position
                            // where that page begins.
                            startRange.GoTo(WdGoToItem.wdGoToPage, WdGoToDirection.wdGoToAbsolute, i);
                            int start = startRange.Start;
                            if (i < pageCount)
                            {
                                Range endRange = doc.Range();
                                endRange.GoTo(WdGoToItem.wdGoToPage, WdGoToDirection.wdGoToAbsolute, i + 1);
                                // The range ends one character before page i+1 begins, so that
                                // character is kept.
                                int end = endRange.Start - 1;
                                doc.Range(start, end).Delete();
                            }
                            else
                            {
                                // The last page has no following page, so it is deleted up to the
                                // end of the main story.
                                doc.Range(start, doc.Content.End).Delete();
                            }
                        }
                    }
                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已处理 {count} 个文档");
        }




        #endregion

        #region --- 批量添加编号 ---

        /// <summary>
        /// Prefixes each selected file name with a zero-padded serial number and an underscore. The
        /// file is renamed in its own folder and Word is not opened.
        /// </summary>
        public static void BatchAddNumber()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            int count = 0;
            int serial = 1;
            // Uses 3 digits when 100 or more files are selected and 2 otherwise. Example: with 12
            // files the first becomes "01_name.docx"; with 120 files it becomes "001_name.docx".
            // Serials above 999 simply print more digits.
            int digits = files.Length >= 100 ? 3 : 2;

            foreach (string file in files)
            {
                try
                {
                    string dir = Path.GetDirectoryName(file);
                    string ext = Path.GetExtension(file);
                    // The custom format "00" or "000" pads the serial with leading zeros.
                    string newName = serial.ToString(new string('0', digits)) + "_" + Path.GetFileNameWithoutExtension(file) + ext;
                    string newPath = Path.Combine(dir, newName);
                    File.Move(file, newPath);
                    count++;
                    serial++;
                }
                catch
                {
                    // The serial still advances when a rename fails. Numbers therefore follow the
                    // selection order, and a failed file leaves a gap.
                    serial++;
                }
            }
            WordHelper.Info($"已为 {count} 个文件添加编号");
        }

        #endregion

        #region --- 批量转换式 ---

        /// <summary>
        /// Saves a copy of each selected document in another format next to the original.
        /// </summary>
        public static void BatchConvertFormat()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            string target = WordHelper.Input("请输入目标格式（docx/doc/pdf）：", "批量转换式", "docx");
            if (target == null) return;

            WdSaveFormat format;
            string lowTarget = target.ToLower();
            // The choice is made on the lower-cased input, and any unrecognised value falls back
            // to .docx format.
            switch (lowTarget)
            {
                case "docx": format = WdSaveFormat.wdFormatXMLDocument; break;
                case "doc": format = WdSaveFormat.wdFormatDocument97; break;
                case "pdf": format = WdSaveFormat.wdFormatPDF; break;
                default: format = WdSaveFormat.wdFormatXMLDocument; break;
            }

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    // 同名文件，仅更换扩展名
                    string newFile = Path.ChangeExtension(file, target);
                    // 直接调用 SaveAs2 传递 FileName 和 FileFormat 参数
                    doc.SaveAs2(FileName: newFile, FileFormat: format);
                    // Only the copy is written; the original file is never saved in this loop.
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已转换 {count} 个文档");
        }

        #endregion


        #region --- 删除页眉页脚空行(3.98) ---

        /// <summary>
        /// Reduces blank lines in the primary header and footer of every section.
        /// </summary>
        public static void DeleteHeaderFooterEmptyLines()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);

                    foreach (Section section in doc.Sections)
                    {
                        HeaderFooter[] hfs = new HeaderFooter[]
                        {
                section.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary],
                section.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary]
                        };

                        foreach (HeaderFooter hf in hfs)
                        {
                            // Each header or footer has its own Find object, so the search stays
                            // inside that story.
                            Find find = hf.Range.Find;
                            find.ClearFormatting();
                            // Each pair of paragraph marks becomes one. Replacement text is not
                            // searched again, so one pass halves a run: four marks become two, and
                            // three become two.
                            find.Text = "^p^p";
                            find.Replacement.Text = "^p";
                            find.Execute(Replace: WdReplace.wdReplaceAll);
                        }
                    }

                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已处理 {count} 个文档");
        }

        #endregion

        #region --- 删除所有分节符(3.100) ---

        /// <summary>
        /// Works on each selected document section by section.
        /// </summary>
        public static void DeleteAllSectionBreaks()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);

                    // Sections are visited from the last down to the second, so the indexes of
                    // lower sections stay valid while higher ones change. Section 1 is never
                    // visited.
                    for (int i = doc.Sections.Count; i >= 2; i--)
                    {
                        Range rng = doc.Sections[i].Range;
                        rng.Delete();
                    }

                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已处理 {count} 个文档");
        }

        #endregion

        #region --- 批量页边距设置(3.101) ---

        /// <summary>
        /// Applies the same four margins to every section of each selected document.
        /// </summary>
        public static void BatchSetMargins()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            string marginsStr = WordHelper.Input("请输入页边距（厘米），上,下,左,右：", "批量设置页边距", "2.54,2.54,3.17,3.17");
            if (marginsStr == null) return;

            // The input must hold exactly four comma-separated values in the order top, bottom,
            // left, right. float.Parse accepts spaces around each value.
            string[] parts = marginsStr.Split(',');
            if (parts.Length != 4)
            {
                WordHelper.Error("格式错误");
                return;
            }

            // Word margins are in points, and 1 cm is about 28.35 pt. Example: 2.54 cm × 28.35 =
            // 72.009 pt, about one inch. A value that does not parse throws here, outside any try
            // in this method, before any document is opened.
            float top = float.Parse(parts[0]) * 28.35f;
            float bottom = float.Parse(parts[1]) * 28.35f;
            float left = float.Parse(parts[2]) * 28.35f;
            float right = float.Parse(parts[3]) * 28.35f;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);

                    foreach (Section section in doc.Sections)
                    {
                        PageSetup ps = section.PageSetup;
                        ps.TopMargin = top;
                        ps.BottomMargin = bottom;
                        ps.LeftMargin = left;
                        ps.RightMargin = right;
                    }

                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已设置 {count} 个文档的页边距");
        }

        #endregion

        #region --- 批量删除第N页(3.102) ---

        /// <summary>
        /// Removes the same page number from each selected document.
        /// </summary>
        public static void BatchDeleteNthPage()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            string pageNumStr = WordHelper.Input("请输入要删除的页码：", "批量删除第N页", "1");
            if (pageNumStr == null) return;
            int removePage;
            // Rejects input that is not a number or is below 1 before any file is opened.
            if (!int.TryParse(pageNumStr, out removePage) || removePage < 1)
            {
                WordHelper.Error("页码无效");
                return;
            }

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);

                    int totalPages = doc.ComputeStatistics(WdStatistic.wdStatisticPages);

                    // Documents shorter than the requested page are closed without saving and not
                    // counted.
                    if (removePage > totalPages)
                    {
                        doc.Close();
                        continue;
                    }

                    Range startRange = doc.Range();
                    startRange.GoTo(WdGoToItem.wdGoToPage, WdGoToDirection.wdGoToAbsolute, removePage);
                    int start = startRange.Start;

                    // Example: deleting page 3 of 5 removes text from the start of page 3 up to
                    // one character before page 4. Deleting page 5 of 5 removes text up to the end
                    // of the main story.
                    if (removePage < totalPages)
                    {
                        Range endRange = doc.Range();
                        endRange.GoTo(WdGoToItem.wdGoToPage, WdGoToDirection.wdGoToAbsolute, removePage + 1);
                        int end = endRange.Start - 1;
                        doc.Range(start, end).Delete();
                    }
                    else
                    {
                        doc.Range(start, doc.Content.End).Delete();
                    }

                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已删除 {count} 个文档的第 {removePage} 页");
        }

        #endregion

        #region --- 修改页眉页脚字体(3.103) ---

        /// <summary>
        /// Sets one font name and size on the primary header and footer of every section.
        /// </summary>
        public static void ModifyHeaderFooterFont()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            string fontName = WordHelper.Input("请输入字体名称：", "修改页眉页脚字体", "宋体");
            if (fontName == null) return;
            string fontSizeStr = WordHelper.Input("请输入字号（磅）：", "修改页眉页脚字体", "10.5");
            if (fontSizeStr == null) return;
            // The size is parsed once, before the loop. Input that does not parse throws here,
            // outside the per-file try.
            float fontSize = float.Parse(fontSizeStr);

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);

                    foreach (Section section in doc.Sections)
                    {
                        HeaderFooter[] hfs = new HeaderFooter[]
                        {
                section.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary],
                section.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary]
                        };

                        foreach (HeaderFooter hf in hfs)
                        {
                            hf.Range.Font.Name = fontName;
                            hf.Range.Font.Size = fontSize;
                        }
                    }

                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已修改 {count} 个文档的页眉页脚字体");
        }

        #endregion

        #region --- 删除最后一页/插入一页(3.104) ---

        /// <summary>
        /// Mode "1" deletes the last page of each file. Any other input takes the insert branch.
        /// </summary>
        public static void DeleteOrInsertLastPage()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            string mode = WordHelper.Input("请选择操作：1-删除最后一页 2-插入当前文档到末尾", "删除最后一页或插入一页", "1");
            if (mode == null) return;

            int count = 0;

            if (mode == "1")
            {
                foreach (string file in files)
                {
                    try
                    {
                        Document doc = Ribbon.WordApp.Documents.Open(file);
                        int lastPage = doc.ComputeStatistics(WdStatistic.wdStatisticPages);
                        Range rng = doc.Range();
                        rng.GoTo(WdGoToItem.wdGoToPage, WdGoToDirection.wdGoToAbsolute, lastPage);
                        // Removes everything from the start of the last page to the end of the
                        // main story.
                        doc.Range(rng.Start, doc.Content.End).Delete();
                        doc.Save();
                        doc.Close();
                        count++;
                    }
                    catch { }
                }
                WordHelper.Info($"已删除 {count} 个文档的最后一页");
            }
            else
            {
                // The currently active document is the source for the insert branch.
                Document src = WordHelper.ActiveDoc;
                if (src == null)
                {
                    WordHelper.Error("请先打开源文档");
                    return;
                }

                foreach (string file in files)
                {
                    try
                    {
                        Document doc = Ribbon.WordApp.Documents.Open(file);
                        // Only the plain text of the source is appended, so its formatting, images
                        // and tables are not copied.
                        doc.Content.InsertAfter(src.Content.Text);
                        doc.Save();
                        doc.Close();
                        count++;
                    }
                    catch { }
                }
                WordHelper.Info($"已插入到 {count} 个文档末尾");
            }
        }

        #endregion

        #region --- 批量插入提取图片(3.106) ---

        public static void BatchExtractImages()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            string outputDir = WordHelper.SelectFolder("选择导出目录");
            if (outputDir == null) return;

            int totalSaved = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    string name = Path.GetFileNameWithoutExtension(file);
                    int imgIndex = 1;

                    // Only InlineShapes of picture type are exported. Floating shapes are not part
                    // of this collection.
                    foreach (InlineShape shape in doc.InlineShapes)
                    {
                        if (shape.Type == WdInlineShapeType.wdInlineShapePicture)
                        {
                            string savePath = Path.Combine(outputDir, $"{name}_{imgIndex}.jpg");
                            // The picture reaches the image object through the system clipboard,
                            // so the clipboard's earlier contents are replaced.
                            shape.Range.CopyAsPicture();
                            if (Clipboard.ContainsImage())
                            {
                                Clipboard.GetImage().Save(savePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                                totalSaved++;
                                // imgIndex advances only when an image was saved, so the file
                                // numbers stay consecutive, for example _1, _2, _3.
                                imgIndex++;
                            }
                        }
                    }

                    // Documents are closed without saving, since nothing in them was changed.
                    // totalSaved counts images, not documents.
                    doc.Close();
                }
                catch { }
            }
            WordHelper.Info($"已提取 {totalSaved} 张图片");
        }

        #endregion

        #region --- 多个文档插入相同图片(3.107) ---

        /// <summary>
        /// Adds the chosen image file as an inline picture to the main body of each selected
        /// document.
        /// </summary>
        public static void InsertSameImageToMultiDoc()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            string imagePath = WordHelper.SelectFile("图片|*.jpg;*.jpeg;*.png;*.bmp", "选择图片");
            if (imagePath == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    doc.Content.InlineShapes.AddPicture(imagePath);
                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已向 {count} 个文档插入图片");
        }

        #endregion

        #region --- 批量添加水印（3.111） ---

        /// <summary>
        /// Puts a text watermark in the primary header of each section. Shapes anchored in a header
        /// show on every page that uses that header.
        /// </summary>
        public static void BatchAddWatermark()
        {
            string[] files = SelectWordFiles();
            if (files == null) return;

            string text = WordHelper.Input("请输入水印文字：", "批量添加水印", "机密");
            if (text == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    foreach (Section section in doc.Sections)
                    {
                        Microsoft.Office.Interop.Word.Shapes shapes = section.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Shapes;
                        // Creates WordArt with font size 36, bold on and italic off, at position
                        // 0,0. Anchor is passed as Missing so no anchor range is given.
                        Microsoft.Office.Interop.Word.Shape wm = shapes.AddTextEffect(
                            Microsoft.Office.Core.MsoPresetTextEffect.msoTextEffect1,
                            text, "宋体", 36, Microsoft.Office.Core.MsoTriState.msoTrue,
                            Microsoft.Office.Core.MsoTriState.msoFalse, 0, 0,
                            Anchor: System.Reflection.Missing.Value);
                        // A rotation of 315 degrees tilts the text 45 degrees counter-clockwise.
                        wm.Rotation = 315;
                        // wdWrapBehind places the shape behind the text, so body text does not
                        // wrap around it. It is then moved to 100 pt from the left and 200 pt from
                        // the top.
                        wm.WrapFormat.Type = WdWrapType.wdWrapBehind;
                        wm.Left = 100;
                        wm.Top = 200;
                    }
                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已为 {count} 个文档添加水印");
        }

        #endregion

        #region --- 批量清除页眉下划线（3.112） ---

        /// <summary>批量清除页眉下划线</summary>
        public static void BatchClearHeaderUnderline()
        {
            // The line under a header is drawn as the bottom border of its range, so setting that
            // border to no line removes it. Only the primary header of each section is changed.
            string[] files = SelectWordFiles();
            if (files == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    Document doc = Ribbon.WordApp.Documents.Open(file);
                    foreach (Section section in doc.Sections)
                    {
                        section.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone;
                    }
                    doc.Save();
                    doc.Close();
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已清除 {count} 个文档的页眉下划线");
        }

        #endregion
    }
}
