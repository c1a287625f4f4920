/*
 * Highlights numbers in the active Word document by turning their font red. Each public command
 * gets a reference value, a prefix or a suffix from the user, turns it into a comparison, and
 * hands that to MarkNumbers. MarkNumbers runs a wildcard Find over the whole body. It pulls the
 * number out of each hit with NumberRegex, colors the hit only when the comparison accepts it, and
 * finally reports how many were colored.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;

namespace AlmeRia
{
    /// <summary>
    /// 数字标示功能
    /// </summary>
    internal static class MarkFeatures
    {
        /// <summary>
        /// Pulls the first signed integer or decimal out of a found span, so a hit such as "借-12.5"
        /// or "250元" yields -12.5 or 250 without the surrounding text.
        /// </summary>
        private static readonly Regex NumberRegex = new Regex(@"-?\d+(\.\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// 标示所有的数
        /// </summary>
        public static void MarkAllNumbers()
        {
            // The always-true test colors every hit whose text contains a parsable number.
            MarkNumbers(m => true);
        }

        /// <summary>
        /// 标示大于某个值的数
        /// </summary>
        public static void MarkGreaterThan()
        {
            string input = WordHelper.Input("请输入参考值：", "标示大于参考值", "0");
            // A null answer from the prompt ends the command with no change and no message.
            if (input == null) return;
            if (!double.TryParse(input, out double refVal))
            {
                WordHelper.Error("请输入有效数值");
                return;
            }
            // The lambda captures refVal; with input "100" a hit of 250 is colored, but 100 is
            // not, because the comparison is strict.
            MarkNumbers(m => m > refVal);
        }

        /// <summary>
        /// 标示小于某个值的数
        /// </summary>
        public static void MarkLessThan()
        {
            string input = WordHelper.Input("请输入参考值：", "标示小于参考值", "0");
            if (input == null) return;
            if (!double.TryParse(input, out double refVal))
            {
                WordHelper.Error("请输入有效数值");
                return;
            }
            MarkNumbers(m => m < refVal);
        }

        /// <summary>
        /// 标示带后缀的值
        /// </summary>
        public static void MarkWithSuffix()
        {
            string suffix = WordHelper.Input("请输入后缀（如：元）：", "标示带后缀的值", "元");
            if (suffix == null) return;
            // Only the Find pattern changes here, so every digits-plus-suffix hit is colored.
            MarkNumbers(m => true, suffix: suffix);
        }

        /// <summary>
        /// 标示带前缀的值
        /// </summary>
        public static void MarkWithPrefix()
        {
            string prefix = WordHelper.Input("请输入前缀（如：借）：", "标示带前缀的值", "借");
            if (prefix == null) return;
            MarkNumbers(m => true, prefix: prefix);
        }

        /// <summary>
        /// 标示大于某个值且有后缀的值
        /// </summary>
        public static void MarkGreaterThanSuffix()
        {
            string input = WordHelper.Input("请输入参考值和后缀，用逗号分隔（如：100,元）：", "标示大于&后缀", "100,元");
            if (input == null) return;
            // Splitting on the ASCII comma turns "100,元" into ["100","元"]. Input without that
            // comma, or with extra commas such as "100,元,x", gives a count other than two and is
            // rejected.
            var parts = input.Split(',');
            if (parts.Length != 2 || !double.TryParse(parts[0], out double refVal))
            {
                WordHelper.Error("格式错误");
                return;
            }
            MarkNumbers(m => m > refVal, suffix: parts[1]);
        }

        /// <summary>
        /// 标示小于某个值且有后缀的值
        /// </summary>
        public static void MarkLessThanSuffix()
        {
            string input = WordHelper.Input("请输入参考值和后缀，用逗号分隔（如：100,元）：", "标示小于&后缀", "100,元");
            if (input == null) return;
            var parts = input.Split(',');
            if (parts.Length != 2 || !double.TryParse(parts[0], out double refVal))
            {
                WordHelper.Error("格式错误");
                return;
            }
            MarkNumbers(m => m < refVal, suffix: parts[1]);
        }

        /// <summary>
        /// 标示大于某个值且有前缀的值
        /// </summary>
        public static void MarkGreaterThanPrefix()
        {
            string input = WordHelper.Input("请输入参考值和前缀，用逗号分隔（如：100,借）：", "标示大于&前缀", "100,借");
            if (input == null) return;
            var parts = input.Split(',');
            if (parts.Length != 2 || !double.TryParse(parts[0], out double refVal))
            {
                WordHelper.Error("格式错误");
                return;
            }
            MarkNumbers(m => m > refVal, prefix: parts[1]);
        }

        /// <summary>
        /// 标示小于某个值且有前缀的值
        /// </summary>
        public static void MarkLessThanPrefix()
        {
            string input = WordHelper.Input("请输入参考值和前缀，用逗号分隔（如：100,借）：", "标示小于&前缀", "100,借");
            if (input == null) return;
            var parts = input.Split(',');
            if (parts.Length != 2 || !double.TryParse(parts[0], out double refVal))
            {
                WordHelper.Error("格式错误");
                return;
            }
            MarkNumbers(m => m < refVal, prefix: parts[1]);
        }

        /// <summary>
        /// 查找并标示符合条件的数字
        /// </summary>
        private static void MarkNumbers(Func<double, bool> predicate, string suffix = null, string prefix = null)
        {
            Document doc = WordHelper.ActiveDoc;
            // Without an active document nothing is searched and no count is reported.
            if (doc == null) return;

            Range docRange = doc.Content;
            // The Find belongs to a Range, so each successful Execute moves docRange onto the
            // matched text; the loop relies on this to read and color each hit.
            Find findObj = docRange.Find;
            findObj.ClearFormatting();
            findObj.Replacement.ClearFormatting();
            findObj.Replacement.Font.Color = WdColor.wdColorRed;
            findObj.Forward = true;
            findObj.Wrap = WdFindWrap.wdFindStop;
            findObj.Format = true;
            // Wildcards are needed because the pattern uses Word's [0-9]{1,} syntax.
            findObj.MatchWildcards = true;

            int markedCount = 0;
            try
            {
                string pattern;
                // The suffix is tested first, so if both were given the prefix would be ignored.
                if (suffix != null)
                    pattern = @"-?[0-9]{1,}(.?[0-9]{1,})?" + suffix;
                else if (prefix != null)
                    pattern = prefix + @"-?[0-9]{1,}(.?[0-9]{1,})?";
                else
                    pattern = @"-?[0-9]{1,}(.?[0-9]{1,})?";

                findObj.Text = pattern;
                findObj.Replacement.Text = "^&";

                Find find = findObj;
                // Type.Missing makes Execute use the settings already stored on the Find object;
                // only replace is given, as wdReplaceNone, so text is located but never rewritten.
                object findText = Type.Missing;
                object matchCase = Type.Missing;
                object matchWholeWord = Type.Missing;
                object matchWildcards = Type.Missing;
                object matchSoundsLike = Type.Missing;
                object matchAllWordForms = Type.Missing;
                object forward = Type.Missing;
                object wrap = Type.Missing;
                object format = Type.Missing;
                object replaceWith = Type.Missing;
                object replace = WdReplace.wdReplaceNone;
                object matchKashida = Type.Missing;
                object matchDiacritics = Type.Missing;
                object matchAlefHamza = Type.Missing;
                object matchControl = Type.Missing;

                find.Execute(ref findText, ref matchCase, ref matchWholeWord, ref matchWildcards,
                             ref matchSoundsLike, ref matchAllWordForms, ref forward, ref wrap,
                             ref format, ref replaceWith, ref replace, ref matchKashida,
                             ref matchDiacritics, ref matchAlefHamza, ref matchControl);

                // Found turns false once wdFindStop reaches the document end without another
                // match.
                while (findObj.Found)
                {
                    string foundText = docRange.Text;
                    var match = NumberRegex.Match(foundText);
                    // Word reports only where a hit is, so its value is parsed here; hits whose
                    // number fails to parse are skipped.
                    if (match.Success && double.TryParse(match.Value, out double value))
                    {
                        if (predicate(value))
                        {
                            docRange.Font.Color = WdColor.wdColorRed;
                            markedCount++;
                        }
                    }

                    // 继续查找下一个
                    docRange.Collapse(WdCollapseDirection.wdCollapseEnd);
                    // Collapsing to the hit's end and stretching to the story end makes the next
                    // Execute start right after this hit, so the loop always moves forward.
                    docRange.MoveEnd(WdUnits.wdStory, 1);
                    find.Execute(ref findText, ref matchCase, ref matchWholeWord, ref matchWildcards,
                                 ref matchSoundsLike, ref matchAllWordForms, ref forward, ref wrap,
                                 ref format, ref replaceWith, ref replace, ref matchKashida,
                                 ref matchDiacritics, ref matchAlefHamza, ref matchControl);
                }
            }
            catch { }
            // Exceptions during the search are swallowed above, so this still reports the count
            // reached before any failure.
            WordHelper.Info($"已标示 {markedCount} 个数值");
        }
    }
}
