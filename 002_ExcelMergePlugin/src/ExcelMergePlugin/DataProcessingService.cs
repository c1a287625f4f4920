/*
 * Static Excel interop helpers that work on the current selection, or on the active sheet's used
 * range for the whitespace cleanup. They delete blank cells, change letter case, convert between
 * numbers and Chinese uppercase RMB amounts, apply a reversible character shift keyed by a
 * password, and insert SUM formulas into blank cells. Every selection-based entry point casts
 * Application.Selection to a Range, throws InvalidOperationException when that fails, and then
 * walks cells by 1-based row and column indexes relative to the selection. Case conversion and the
 * password shift read all values at once through GetRangeValues and then write back cell by cell.
 * Each public method returns how many cells it deleted or wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 数据处理服务类
    /// 提供各种数据处理功能：大小写转换、金额大小写转换、加密解密等
    /// </summary>
    public static class DataProcessingService
    {
        #region 删除空单元格

        /// <summary>
        /// 删除选中区域中的空单元格（删除后上移）
        /// </summary>
        /// <param name="excelApp">Excel应用程序对象</param>
        /// <returns>删除的单元格数量</returns>
        public static int DeleteEmptyCells(Application excelApp)
        {
            // When the selection is not a cell range, the as-cast yields null and the method
            // throws before anything on the sheet changes.
            Range selection = excelApp.Selection as Range;
            if (selection == null)
            {
                throw new InvalidOperationException("Please select a range first");
            }
            
            int deletedCount = 0;
            // The bounds are taken once before any deletion, so the loops cover the selection's
            // original shape.
            int rows = selection.Rows.Count;
            int cols = selection.Columns.Count;
            
            // 保存原始状态
            bool originalDisplayAlerts = excelApp.DisplayAlerts;
            // Both flags are saved so the finally block can put them back even if a deletion
            // throws midway.
            bool originalScreenUpdating = excelApp.ScreenUpdating;
            excelApp.DisplayAlerts = false;
            excelApp.ScreenUpdating = false;
            
            try
            {
                // 遍历每列，从右向左，从下向上
                for (int col = cols; col >= 1; col--)
                {
                    // Rows are visited from bottom to top because a delete shifts only the cells
                    // below it upward. The cells above, which are still to be visited, keep their
                    // row indexes.
                    for (int row = rows; row >= 1; row--)
                    {
                        Range cell = (Range)selection.Cells[row, col];
                        if (IsCellEmpty(cell))
                        {
                            // Only this column moves. For example, deleting the second of three
                            // cells pulls the third up into its place, and neighbouring columns
                            // stay aligned as they were.
                            cell.Delete(XlDeleteShiftDirection.xlShiftUp);
                            deletedCount++;
                        }
                    }
                }
            }
            finally
            {
                excelApp.DisplayAlerts = originalDisplayAlerts;
                excelApp.ScreenUpdating = originalScreenUpdating;
            }
            
            return deletedCount;
        }
        
        /// <summary>
        /// 检查单元格是否为空
        /// </summary>
        private static bool IsCellEmpty(Range cell)
        {
            // A cell counts as empty when its value is null or its text is whitespace only. The
            // deletion and SUM routines share this test.
            if (cell.Value == null)
            {
                return true;
            }
            return string.IsNullOrWhiteSpace(cell.Value.ToString());
        }

        #endregion

        #region 辅助函数

        /// <summary>
        /// 获取列字母（如A, B, C, ..., AA, AB等）
        /// </summary>
        private static string GetColLetter(int colNum)
        {
            string col = "";
            while (colNum > 0)
            {
                // The decrement turns column numbers into bijective base 26, which has no zero
                // digit. For example, 28 becomes 27, 27 % 26 = 1 gives 'B' and leaves 1; then 0
                // gives 'A', so the result is "AB".
                colNum--;
                col = (char)('A' + (colNum % 26)) + col;
                colNum = colNum / 26;
            }
            return col;
        }

        /// <summary>
        /// 快速读取区域数据（兼容单个单元格）
        /// </summary>
        private static object[,] GetRangeValues(Range range)
        {
            // The result array is sized rows+1 by cols+1 and only indexes from 1 are filled.
            // Callers can therefore use the same r and c for this array and for selection.Cells.
            int rows = range.Rows.Count;
            int cols = range.Columns.Count;
            
            // 创建1-based数组
            object[,] result = new object[rows + 1, cols + 1];
            
            // Excel单个单元格返回的不是2D数组，需要特殊处理
            if (rows == 1 && cols == 1)
            {
                // For a single cell, Range.Value is a scalar rather than an array, so it is stored
                // directly.
                result[1, 1] = range.Value;
                return result;
            }
            
            // For a multi-cell range, Value is an object[,] whose bounds start at 1, so indexes
            // copy across unchanged.
            object[,] values = range.Value as object[,];
            if (values != null)
            {
                // 复制到1-based数组
                for (int i = 1; i <= rows; i++)
                {
                    for (int j = 1; j <= cols; j++)
                    {
                        result[i, j] = values[i, j];
                    }
                }
            }
            else
            {
                // 备用方法
                for (int i = 1; i <= rows; i++)
                {
                    for (int j = 1; j <= cols; j++)
                    {
                        // When Value is not a 2D array, each cell is read through its own Range.
                        result[i, j] = ((Range)range.Cells[i, j]).Value;
                    }
                }
            }
            
            return result;
        }

        #endregion

        #region 大小写转换

        /// <summary>
        /// 大小写转换类型
        /// </summary>
        public enum CaseConvertType
        {
            /// <summary>
            /// 小写转大写
            /// </summary>
            ToUpper = 0,
            /// <summary>
            /// 大写转小写
            /// </summary>
            ToLower = 1,
            /// <summary>
            /// 首字母大写（每个单词首字母大写，其余小写）
            /// </summary>
            CapitalizeFirst = 2
        }

        /// <summary>
        /// 转换选中区域的大小写
        /// </summary>
        /// <param name="excelApp">Excel应用程序对象</param>
        /// <param name="convertType">转换类型</param>
        /// <returns>处理的单元格数量</returns>
        public static int ConvertCase(Application excelApp, CaseConvertType convertType)
        {
            Range selection = excelApp.Selection as Range;
            if (selection == null)
            {
                throw new InvalidOperationException("Please select a range first");
            }

            // 快速读取
            object[,] values = GetRangeValues(selection);
            // These are the same counts GetRangeValues used, so every r and c below lies inside
            // the array.
            int rows = selection.Rows.Count;
            int cols = selection.Columns.Count;
            int processed = 0;

            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    object cellVal = values[r, c];
                    if (cellVal != null)
                    {
                        string text = cellVal.ToString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            string newValue = ApplyCaseConversion(text, convertType);
                            // Only cells whose text actually changes are written and counted. For
                            // example, "ABC" under ToUpper is left alone and adds nothing to the
                            // count.
                            if (newValue != text)
                            {
                                Range cell = (Range)selection.Cells[r, c];
                                cell.Value = newValue;
                                processed++;
                            }
                        }
                    }
                }
            }
            return processed;
        }

        /// <summary>
        /// 应用大小写转换
        /// </summary>
        private static string ApplyCaseConversion(string text, CaseConvertType type)
        {
            // Any other enum value returns the text unchanged, so ConvertCase writes nothing for
            // it.
            switch (type)
            {
                case CaseConvertType.ToUpper:
                    // The invariant culture keeps the mapping the same whatever the user's
                    // regional settings are.
                    return text.ToUpperInvariant();

                case CaseConvertType.ToLower:
                    return text.ToLowerInvariant();

                case CaseConvertType.CapitalizeFirst:
                    return CapitalizeFirstLetter(text);

                default:
                    return text;
            }
        }

        /// <summary>
        /// 首字母大写（每个单词首字母大写，其余小写）
        /// </summary>
        private static string CapitalizeFirstLetter(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // 按空格、制表符、换行符分割单词
            string[] words = text.Split(new[] { ' ', '\t', '\n', '\r' });
            var result = new System.Text.StringBuilder();

            // Each piece is appended and followed by one space. For example, "hello WORLD" becomes
            // "Hello World " before the trim below.
            foreach (string word in words)
            {
                if (word.Length > 0)
                {
                    // 首字母大写，其余字母小写
                    result.Append(char.ToUpper(word[0]));
                    if (word.Length > 1)
                    {
                        result.Append(word.Substring(1).ToLower());
                    }
                }
                // Empty pieces between adjacent separators still add a space, so a run of spaces
                // keeps its length.
                result.Append(' ');
            }

            // 移除末尾多余的空格
            if (result.Length > 0)
            {
                // Split always returns at least one piece, so at least one space was appended, and
                // this removes the final one.
                result.Length--;
            }

            return result.ToString();
        }
        #endregion

        #region 金额转换（人民币大小写）

        /// <summary>
        /// 金额转换模式
        /// </summary>
        public enum AmountConvertMode
        {
            /// <summary>
            /// 小写数字转大写金额（如 100 → 壹佰元整）
            /// </summary>
            LowerToUpper = 0,
            /// <summary>
            /// 大写金额转小写数字（如 壹佰元整 → 100.00）
            /// </summary>
            UpperToLower = 1
        }

        /// <summary>
        /// 存放位置
        /// </summary>
        public enum StorageLocation
        {
            /// <summary>
            /// 原单元格存放
            /// </summary>
            OriginalCell = 0,
            /// <summary>
            /// 右侧列存放
            /// </summary>
            RightColumn = 1
        }

        /// <summary>
        /// 转换选中区域的金额（小写数字转大写）
        /// </summary>
        /// <param name="excelApp">Excel应用程序对象</param>
        /// <returns>处理的单元格数量</returns>
        public static int ConvertAmount(Application excelApp)
        {
            // This overload converts numbers to uppercase amounts and overwrites the source cells.
            return ConvertAmount(excelApp, AmountConvertMode.LowerToUpper, StorageLocation.OriginalCell);
        }

        /// <summary>
        /// 转换选中区域的金额
        /// </summary>
        /// <param name="excelApp">Excel应用程序对象</param>
        /// <param name="mode">转换模式（小写转大写 或 大写转小写）</param>
        /// <param name="storage">存放位置</param>
        /// <returns>处理的单元格数量</returns>
        public static int ConvertAmount(Application excelApp, AmountConvertMode mode, StorageLocation storage)
        {
            Range selection = excelApp.Selection as Range;
            if (selection == null)
            {
                throw new InvalidOperationException("Please select a range first");
            }

            int rows = selection.Rows.Count;
            int cols = selection.Columns.Count;
            int processed = 0;

            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    // Cells are read one at a time here rather than through GetRangeValues.
                    Range cell = (Range)selection.Cells[r, c];
                    object cellValue = cell.Value;
                    if (cellValue != null)
                    {
                        string text = cellValue.ToString();

                        string result;
                        // In LowerToUpper mode, text that is not a number comes back unchanged and
                        // is skipped by the check below.
                        if (mode == AmountConvertMode.LowerToUpper)
                        {
                            result = ConvertAmountToChinese(text);
                        }
                        else
                        {
                            result = ConvertChineseToAmount(text);
                        }

                        // A cell counts only when the converter produced a non-empty result that
                        // differs from the source text.
                        if (!string.IsNullOrEmpty(result) && result != text)
                        {
                            if (storage == StorageLocation.OriginalCell)
                            {
                                cell.Value = result;
                            }
                            else
                            {
                                // Cells[r, c + 1] is relative to the selection, so this is the
                                // cell immediately to the right. For the last selected column it
                                // lies just outside the selection. The source cell keeps its
                                // value.
                                Range targetCell = (Range)selection.Cells[r, c + 1];
                                targetCell.Value = result;
                            }
                            processed++;
                        }
                    }
                }
            }

            return processed;
        }

        /// <summary>
        /// 将数字金额转换为人民币大写
        /// </summary>
        private static string ConvertAmountToChinese(string amount)
        {
            string[] cnNums = { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };
            // The unit table is indexed by digit position counted from the right. Position 4 is 万
            // and position 8 is 亿, and 拾佰仟 repeat between them.
            string[] cnIntRadice = { "", "拾", "佰", "仟", "万", "拾", "佰", "仟", "亿" };

            decimal num;
            if (!decimal.TryParse(amount, out num))
                return amount;

            // Zero is handled up front because the digit loop would emit nothing before 元.
            if (num == 0)
                return "零元整";

            bool isNegative = num < 0;
            num = Math.Abs(num);

            // 分离整数部分和小数部分
            string integerPart = ((long)num).ToString();
            // The two digits after the point in the two-decimal form give the 角 and 分 digits.
            string decimalPart = num.ToString("F2").Split('.')[1];

            var result = new System.Text.StringBuilder();

            if (isNegative)
                result.Append("负");

            // 整数部分转换
            for (int i = 0; i < integerPart.Length; i++)
            {
                // Example: 1005.3 gives integer part "1005" and decimal part "30". The 1 at
                // position 3 yields 壹仟, and the zeros at positions 2 and 1 add nothing. The 5 at
                // position 0 follows a zero, which gives 零伍, so the result is 壹仟零伍元叁角.
                int digit = integerPart[i] - '0';
                int pos = integerPart.Length - 1 - i;

                if (digit != 0)
                {
                    // One 零 is written before a nonzero digit that follows any zero, so a run of
                    // zeros yields a single 零.
                    if (i > 0 && integerPart[i - 1] == '0')
                        result.Append("零");
                    result.Append(cnNums[digit]);
                    result.Append(cnIntRadice[pos]);
                }
                else if (pos % 4 == 0 && pos > 0)
                {
                    // The 万 or 亿 unit is written even when its digit is zero. For example, 100000
                    // yields 壹拾 then 万 then nothing, giving 壹拾万元整.
                    result.Append(cnIntRadice[pos]);
                }
            }

            result.Append("元");

            // 小数部分（角、分）
            if (decimalPart == "00")
            {
                result.Append("整");
            }
            else
            {
                // A zero 角 digit is omitted rather than written as 零. For example, 1.05 becomes
                // 壹元伍分.
                if (decimalPart[0] != '0')
                {
                    result.Append(cnNums[decimalPart[0] - '0']).Append("角");
                }
                if (decimalPart[1] != '0')
                {
                    result.Append(cnNums[decimalPart[1] - '0']).Append("分");
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// 将人民币大写转换为数字金额
        /// </summary>
        private static string ConvertChineseToAmount(string chinese)
        {
            // Blank input is returned as-is, and ConvertAmount then skips it as an empty result.
            if (string.IsNullOrWhiteSpace(chinese))
                return chinese;

            bool isNegative = false;
            string integerPart = "";
            string decimalPart = "";
            bool foundDecimal = false;

            // 解析中文大写
            foreach (char c in chinese)
            {
                // Characters are split at 元. Those before it form the integer text and those after
                // it form the fractional text, while 负 and 整 only set flags.
                if (c == '负')
                {
                    isNegative = true;
                    continue;
                }

                if (c == '整')
                {
                    // 整 marks the amount as having no fractional part, and the 角/分 parsing below
                    // is then skipped.
                    decimalPart = "整";
                    continue;
                }

                if (c == '元')
                {
                    foundDecimal = true;
                    continue;
                }

                if (foundDecimal)
                {
                    decimalPart += c.ToString();
                }
                else
                {
                    integerPart += c.ToString();
                }
            }

            // 转换整数部分
            long intVal = ParseChineseInteger(integerPart);

            // 转换小数部分
            int jiao = 0, fen = 0;
            // The fractional text is read as digit-and-unit pairs, and the unit decides whether
            // the digit is 角 or 分.
            if (decimalPart != "整" && !string.IsNullOrEmpty(decimalPart))
            {
                var cnNums = new System.Collections.Generic.Dictionary<char, int>
                {
                    {'零', 0}, {'壹', 1}, {'贰', 2}, {'叁', 3}, {'肆', 4},
                    {'伍', 5}, {'陆', 6}, {'柒', 7}, {'捌', 8}, {'玖', 9}
                };

                for (int i = 0; i < decimalPart.Length; i++)
                {
                    int digit;
                    if (cnNums.TryGetValue(decimalPart[i], out digit))
                    {
                        // A digit counts only when 角 or 分 follows it directly. The index then
                        // skips past the unit, so "伍角叁分" gives 角 = 5 and 分 = 3.
                        if (i + 1 < decimalPart.Length)
                        {
                            char next = decimalPart[i + 1];
                            if (next == '角')
                            {
                                jiao = digit;
                                i++;
                                continue;
                            }
                            if (next == '分')
                            {
                                fen = digit;
                                i++;
                                continue;
                            }
                        }
                    }
                }
            }

            // Example: "壹佰元伍角" gives 100 + 5/10 = 100.5, which is returned as "100.50".
            decimal result = intVal + jiao / 10m + fen / 100m;
            if (isNegative)
                result = -result;

            return result.ToString("F2");
        }

        /// <summary>
        /// 解析中文整数部分
        /// </summary>
        private static long ParseChineseInteger(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            var cnNums = new System.Collections.Generic.Dictionary<char, int>
            {
                {'零', 0}, {'壹', 1}, {'贰', 2}, {'叁', 3}, {'肆', 4},
                {'伍', 5}, {'陆', 6}, {'柒', 7}, {'捌', 8}, {'玖', 9}
            };

            // result accumulates the group below the current 万/亿 boundary, and section holds the
            // total of groups already closed.
            long result = 0;
            long section = 0;
            int number = 0;
            bool hasDigit = false;

            foreach (char c in text)
            {
                int digit;
                if (cnNums.TryGetValue(c, out digit))
                {
                    // A digit stays pending until a unit consumes it, and a later digit overwrites
                    // it.
                    number = digit;
                    hasDigit = true;
                }
                else if (hasDigit || c == '万' || c == '亿')
                {
                    switch (c)
                    {
                        case '拾':
                            result += (hasDigit ? number : 1) * 10;
                            break;
                        case '佰':
                            result += (hasDigit ? number : 1) * 100;
                            break;
                        case '仟':
                            result += (hasDigit ? number : 1) * 1000;
                            break;
                        case '万':
                            if (hasDigit) result += number;
                            // Example: "壹万贰仟叁佰". 壹万 moves 10000 into section. 贰仟 and 叁佰 then build
                            // a result of 2300, and the final sum is 12300.
                            result *= 10000;
                            section += result;
                            result = 0;
                            break;
                        case '亿':
                            if (hasDigit) result += number;
                            result *= 100000000;
                            section += result;
                            result = 0;
                            break;
                    }
                    number = 0;
                    hasDigit = false;
                }
            }

            // A trailing digit with no unit is the ones place, as in the 伍 of 壹拾伍.
            if (hasDigit)
                result += number;

            section += result;
            return section;
        }
        #endregion

        #region 加密解密

        /// <summary>
        /// 使用密码加密选中区域
        /// </summary>
        /// <param name="excelApp">Excel应用程序对象</param>
        /// <param name="password">加密密码</param>
        /// <param name="isEncrypt">true=加密，false=解密</param>
        /// <returns>处理的单元格数量</returns>
        public static int EncryptDecrypt(Application excelApp, string password, bool isEncrypt)
        {
            Range selection = excelApp.Selection as Range;
            if (selection == null)
            {
                throw new InvalidOperationException("Please select a range first");
            }

            // The key index below takes the position modulo the password length, so an empty
            // password is rejected here before any cell changes.
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Please enter a password");
            }

            // 快速读取
            object[,] values = GetRangeValues(selection);
            int rows = selection.Rows.Count;
            int cols = selection.Columns.Count;
            int processed = 0;

            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    object cellVal = values[r, c];
                    if (cellVal != null)
                    {
                        string text = cellVal.ToString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            // Every non-blank cell is rewritten and counted, even when the shifted
                            // text equals the original.
                            string newValue = isEncrypt ? Encrypt(text, password) : Decrypt(text, password);
                            Range cell = (Range)selection.Cells[r, c];
                            cell.Value = newValue;
                            processed++;
                        }
                    }
                }
            }
            return processed;
        }
        /// <summary>
        /// 加密字符串
        /// </summary>
        private static string Encrypt(string text, string password)
        {
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char plainChar = text[i];
                // The password repeats cyclically across the text, one key character per position.
                char keyChar = password[i % password.Length];
                // The char cast wraps the sum modulo 65536. For example, 'a' (97) with key 'b'
                // (98) becomes 195.
                char encrypted = (char)(plainChar + keyChar);
                result.Append(encrypted);
            }
            return result.ToString();
        }

        /// <summary>
        /// 解密字符串
        /// </summary>
        private static string Decrypt(string text, string password)
        {
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char encryptedChar = text[i];
                char keyChar = password[i % password.Length];
                // Subtracting the same key character wraps the same way, so 195 − 98 gives back
                // 97. With the same password this reverses Encrypt exactly.
                char original = (char)(encryptedChar - keyChar);
                result.Append(original);
            }
            return result.ToString();
        }

        #endregion

        #region 求和函数

        /// <summary>
        /// 在选中的空单元格中填充对上方数据的SUM求和公式（从上一个已填充的空单元格之后算到当前单元格之前）
        /// </summary>
        /// <param name="excelApp">Excel应用程序对象</param>
        /// <returns>填充的空单元格数量</returns>
        public static int SumAbove(Application excelApp)
        {
            Range selection = excelApp.Selection as Range;
            if (selection == null)
            {
                throw new InvalidOperationException("Please select a range first");
            }

            int filled = 0;
            int rows = selection.Rows.Count;
            int cols = selection.Columns.Count;
            int firstRow = selection.Row;
            int firstCol = selection.Column;

            // 逐列处理：每个空单元格只向上找，上方空的跳过
            for (int c = 1; c <= cols; c++)
            {
                int absCol = firstCol + c - 1;
                // Summing starts from the row just above the selection, so the first block begins
                // at the selection's top row.
                int prevEmpty = firstRow - 1;  // 选区上方的一行（求和从其下一行开始）

                for (int r = 1; r <= rows; r++)
                {
                    Range cell = (Range)selection.Cells[r, c];
                    if (IsCellEmpty(cell))
                    {
                        int absRow = firstRow + r - 1;
                        // Example: with A1:A6 selected and A4 and A6 blank, A4 gets SUM(A1:A3) and
                        // then A6 gets SUM(A5:A5).
                        int sumStart = prevEmpty + 1;   
                        int sumEnd = absRow - 1;        

                        // A blank cell with no rows between it and the previous boundary gets no
                        // formula and does not move the boundary. One example is a blank first
                        // row.
                        if (sumStart <= sumEnd)
                        {
                            string colLetter = GetColLetter(absCol);
                            // Row numbers are absolute sheet rows built from selection.Row, and
                            // the column is given by its letter.
                            cell.Formula = $"=SUM({colLetter}{sumStart}:{colLetter}{sumEnd})";
                            prevEmpty = absRow;
                            filled++;
                        }
                    }
                }
            }

            return filled;
        }

        /// <summary>
        /// 在选中的空单元格中填充对下方数据的SUM求和公式（从当前单元格之后算到下一个已填充的空单元格之前）
        /// </summary>
        /// <param name="excelApp">Excel应用程序对象</param>
        /// <returns>填充的空单元格数量</returns>
        public static int SumBelow(Application excelApp)
        {
            Range selection = excelApp.Selection as Range;
            if (selection == null)
            {
                throw new InvalidOperationException("Please select a range first");
            }

            int filled = 0;
            int rows = selection.Rows.Count;
            int cols = selection.Columns.Count;
            int firstRow = selection.Row;
            int firstCol = selection.Column;

            // 逐列处理：每个空单元格只向下找，下方空的跳过
            for (int c = 1; c <= cols; c++)
            {
                int absCol = firstCol + c - 1;
                // Summing ends at the row just below the selection, and rows are scanned from
                // bottom to top so each blank cell sums the block beneath it.
                int nextEmpty = firstRow + rows;  // 选区下方的一行（求和到其上一行结束）

                for (int r = rows; r >= 1; r--)
                {
                    Range cell = (Range)selection.Cells[r, c];
                    if (IsCellEmpty(cell))
                    {
                        int absRow = firstRow + r - 1;
                        // Example: with A1:A6 selected and A1 and A4 blank, A4 gets SUM(A5:A6) and
                        // then A1 gets SUM(A2:A3).
                        int sumStart = absRow + 1;      
                        int sumEnd = nextEmpty - 1;     

                        if (sumStart <= sumEnd)
                        {
                            string colLetter = GetColLetter(absCol);
                            cell.Formula = $"=SUM({colLetter}{sumStart}:{colLetter}{sumEnd})";
                            nextEmpty = absRow;
                            filled++;
                        }
                    }
                }
            }

            return filled;
        }
        #endregion

        #region 修复垃圾空单元格

        /// <summary>
        /// 清除工作表中假空单元格（包含空格的单元格）
        /// </summary>
        /// <param name="excelApp">Excel应用程序对象</param>
        /// <returns>清除的单元格数量</returns>
        public static int FixFakeEmptyCells(Application excelApp)
        {
            // This works on the active sheet's whole used range, not on the selection.
            Range usedRange = excelApp.ActiveSheet.UsedRange;
            int fixedCount = 0;

            foreach (Range cell in usedRange)
            {
                if (cell.Value != null)
                {
                    string value = cell.Value.ToString();
                    // 如果值看起来是空的（只有空白字符），则清除它
                    if (!string.IsNullOrEmpty(value) && string.IsNullOrWhiteSpace(value))
                    {
                        cell.Value = "";
                        fixedCount++;
                    }
                }
            }

            return fixedCount;
        }

        #endregion
    }
}
