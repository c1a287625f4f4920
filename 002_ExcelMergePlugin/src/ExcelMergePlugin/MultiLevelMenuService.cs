/*
 * Builds chained drop-down lists in Excel: the first column of a target range offers top-level
 * values, and each later column offers only the children of the value chosen to its left. Generate
 * reads each level's source range from the active sheet into parent-to-children maps and checks
 * that every parent exists one level up. It then clears earlier helper sheets and names, writes
 * each level to a hidden helper sheet, and defines workbook names over those cells. Finally it
 * adds list validation to every target cell. Screen updating, alerts, calculation mode and the
 * active sheet are saved first and restored in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 多级表格下拉菜单关联联动服务
    /// </summary>
    public static class MultiLevelMenuService
    {
        /// <summary>
        /// Prefix for the helper sheet names, and the test CleanHelperSheets uses to delete them;
        /// named ranges use the separate "RENRIFEN_Cascade_" prefix.
        /// </summary>
        private const string HelperSheetPrefix = "_RENRIFEN_Menu_";

        /// <summary>
        /// 生成多级联动下拉菜单
        /// </summary>
        /// <param name="excelApp">Excel应用程序实例</param>
        /// <param name="levels">表格级数</param>
        /// <param name="rangeAddresses">各级数据源区域地址列表（第一个区域为第一级，往后依次是第二级、第三级……）</param>
        /// <param name="targetRangeAddress">目标单元格区域地址（在哪些单元格上生成下拉菜单）</param>
        /// <returns>成功生成的联动级数</returns>
        public static int Generate(Application excelApp, int levels, List<string> rangeAddresses, string targetRangeAddress)
        {
            // Allows one to five levels; the method returns this same count on success.
            if (levels < 1 || levels > 5)
            {
                throw new ArgumentException("级数必须在1到5之间");
            }
            // There must be exactly one source range per level, in order from top to bottom.
            if (rangeAddresses.Count != levels)
            {
                throw new ArgumentException("数据源区域数量与级数不匹配");
            }
            if (string.IsNullOrWhiteSpace(targetRangeAddress))
            {
                throw new ArgumentException("未指定目标单元格区域");
            }

            // These settings are captured before anything changes so the finally block can put
            // them back even when validation of the sources throws.
            bool oldScreenUpdating = excelApp.ScreenUpdating;
            bool oldDisplayAlerts = excelApp.DisplayAlerts;
            XlCalculation oldCalculation = excelApp.Calculation;
            Worksheet originalSheet = excelApp.ActiveSheet as Worksheet;

            excelApp.ScreenUpdating = false;
            excelApp.DisplayAlerts = false;

            try
            {
                // Manual calculation keeps Excel from recalculating after every cell write to the
                // helper sheets; the old mode is restored in finally.
                excelApp.Calculation = XlCalculation.xlCalculationManual;

                Workbook wb = excelApp.ActiveWorkbook;
                if (wb == null)
                    throw new InvalidOperationException("没有活动的工作簿");

                // 1. 读取所有数据源层次结构
                // parentLookup[i] = 第i级的父值到子值列表的映射
                // 对于第0级（顶级），映射为 null（表示没有父级）
                var parentLookup = new List<Dictionary<string, List<string>>>();
                // 第0级的全部值（顶级菜单选项）
                List<string> topLevelValues = new List<string>();

                for (int level = 0; level < levels; level++)
                {
                    // Every source address is resolved against whatever sheet is active, so all
                    // source ranges must sit on the sheet the user is viewing.
                    Worksheet worksheet = (Worksheet)excelApp.ActiveSheet;
                    Range range = worksheet.Range[rangeAddresses[level]];
                    object data = range.Value;

                    // 将数据规范化为二维数组（单列或单行区域）
                    object[,] arr;
                    int rowCount;
                    int colCount;
                    // A multi-cell Range.Value comes back as a 1-based object[,], so later loops
                    // index from 1.
                    if (data is object[,] multi)
                    {
                        arr = multi;
                        rowCount = arr.GetLength(0);
                        colCount = arr.GetLength(1);
                    }
                    else if (data != null)
                    {
                        // 单单元格
                        arr = new object[2, 2];
                        // A single cell returns a scalar, so it is wrapped in a 2x2 array and
                        // stored at [1,1] to match the 1-based indexing of the multi-cell case.
                        arr[1, 1] = data;
                        rowCount = 1;
                        colCount = 1;
                    }
                    else
                    {
                        throw new InvalidOperationException($"第{level + 1}级数据源区域为空。");
                    }

                    if (level == 0)
                    {
                        // 第一级：直接读全部值（第一列）
                        var topVals = new HashSet<string>();
                        // Only column 1 is read for the top level; values are trimmed, blanks are
                        // skipped and duplicates collapse in the set, which is case-sensitive
                        // here.
                        for (int r = 1; r <= rowCount; r++)
                        {
                            string val = arr[r, 1]?.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(val)) topVals.Add(val);
                        }
                        // Sorted order becomes the order of the first drop-down list.
                        topLevelValues = topVals.OrderBy(x => x).ToList();
                        // The null placeholder keeps parentLookup[i] aligned with level i, so
                        // index 0 never holds a map.
                        parentLookup.Add(null); // 顶级没有父级映射
                    }
                    else
                    {
                        // 其余级：第一列是上级项匹配关联字段，第二列是本级项匹配字段
                        if (colCount < 2)
                        {
                            throw new InvalidOperationException(
                                $"第{level + 1}级数据源需要至少两列（上级关联列 + 当级值列），当前只有{colCount}列。");
                        }

                        // Parent keys match case-insensitively, so "Fruit" and "fruit" in column 1
                        // share one child list; child duplicates, by contrast, are dropped only on
                        // exact match.
                        var lookup = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                        for (int r = 1; r <= rowCount; r++)
                        {
                            // A row counts only when both its parent and child cells are non-blank
                            // after trimming.
                            string parentVal = arr[r, 1]?.ToString()?.Trim();
                            string childVal = arr[r, 2]?.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(parentVal) && !string.IsNullOrEmpty(childVal))
                            {
                                if (!lookup.ContainsKey(parentVal))
                                    lookup[parentVal] = new List<string>();
                                if (!lookup[parentVal].Contains(childVal))
                                    lookup[parentVal].Add(childVal);
                            }
                        }

                        // 数据匹配校验：检查所有父值是否存在于上一级数据中
                        if (level == 1)
                        {
                            // 第2级：父值必须出现在第1级的值中
                            var topValSet = new HashSet<string>(topLevelValues, StringComparer.OrdinalIgnoreCase);
                            // Every parent in level 2 must be a top-level value, compared
                            // case-insensitively; one unknown parent aborts the whole run before
                            // the workbook is touched.
                            foreach (var parent in lookup.Keys)
                            {
                                if (!topValSet.Contains(parent))
                                {
                                    throw new InvalidOperationException(
                                        $"第{level + 1}级数据源中的父值 \"{parent}\" 不存在于第{level}级数据源中，请检查数据匹配。");
                                }
                            }
                        }
                        else if (level > 1)
                        {
                            // 第3级及以后：父值必须出现在上一级 parentLookup 的值集合中
                            var prevParentMap = parentLookup[level - 1];
                            // For level 3 and beyond, the allowed parents are the union of every
                            // child from the level above, whichever parent they belong to.
                            var allPrevValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var kv in prevParentMap)
                            {
                                foreach (var v in kv.Value) allPrevValues.Add(v);
                            }
                            foreach (var parent in lookup.Keys)
                            {
                                if (!allPrevValues.Contains(parent))
                                {
                                    throw new InvalidOperationException(
                                        $"第{level + 1}级数据源中的父值 \"{parent}\" 不存在于第{level}级数据源的子值中，请检查数据匹配。");
                                }
                            }
                        }
                       // Each lower level's map is appended at index level, beside the null stored
                       // for level 0.
                       parentLookup.Add(lookup);
                    }
                }

                // 校验映射是否为空
                for (int i = 1; i < levels; i++)
                {
                    // Catches a lower level whose rows were all blank, leaving an empty map.
                    if (parentLookup[i] == null || parentLookup[i].Count == 0)
                    {
                        throw new InvalidOperationException(
                            $"第{i + 1}级数据源没有有效的父值映射，请检查数据。");
                    }
                }

                // 2. 清理已有的辅助表和名称
                CleanHelperSheets(wb);

                // 3. 获取目标区域
                Worksheet activeSheet = (Worksheet)excelApp.ActiveSheet;
                Range targetRange = activeSheet.Range[targetRangeAddress];
                int startRow = targetRange.Row;
                int endRow = targetRange.Row + targetRange.Rows.Count - 1;
                int colStart = targetRange.Column;
                // The Column terms cancel, so this is simply the number of columns; for a target
                // like C2:E10 it is 3.
                int colEndIdx = targetRange.Column + targetRange.Columns.Count - 1 - targetRange.Column + 1;

                // 检查列数是否与级数一致
                if (colEndIdx != levels && colEndIdx != 1)
                {
                    throw new InvalidOperationException(
                        $"目标区域的列数({colEndIdx})与联动级数({levels})不一致，请选择{levels}列的区域。");
                }

                // 4. 创建第0级辅助表（顶级选项）
                string headSheetName = HelperSheetPrefix + "L1";
                // Because CleanHelperSheets has just run, this normally creates a fresh sheet at
                // the end of the workbook.
                Worksheet headSheet = GetOrCreateHelperSheet(wb, headSheetName);
                headSheet.UsedRange.Clear();
                for (int i = 0; i < topLevelValues.Count; i++)
                {
                    // Top values go down column A from row 1, so the name below spans exactly A1
                    // through A{count}.
                    headSheet.Cells[i + 1, 1] = topLevelValues[i];
                }
                // 第0级使用固定的命名
                if (topLevelValues.Count > 0)
                {
                    // If Add fails, the existing name is deleted and added again; unlike
                    // AddOrReplaceName, a second failure here is ignored.
                    try
                    {
                        ((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Names.Add(
                            "RENRIFEN_Cascade_L1",
                            "='" + headSheetName + "'!$A$1:$A$" + topLevelValues.Count);
                    }
                    catch
                    {
                        try
                        {
                            ((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Names.Item("RENRIFEN_Cascade_L1", System.Type.Missing, System.Type.Missing).Delete();
                            ((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Names.Add(
                                "RENRIFEN_Cascade_L1",
                                "='" + headSheetName + "'!$A$1:$A$" + topLevelValues.Count);
                        }
                        catch { }
                    }
                }

                // 5. 创建下级辅助表和命名
                for (int lvl = 1; lvl < levels; lvl++)
                {
                    // parentLookup[lvl] holds the children for level lvl+1, keyed by values from
                    // the column to its left.
                    var childLookup = parentLookup[lvl]; // 第[lvl]级的父->子映射
                    if (childLookup == null || childLookup.Count == 0) continue;

                    string helperSheetName = $"{HelperSheetPrefix}L{lvl + 1}";
                    Worksheet helper = GetOrCreateHelperSheet(wb, helperSheetName);
                    helper.UsedRange.Clear();

                    // 写入数据：A列父值，B列子值
                    int row = 1;
                    // Each parent's children are written as one contiguous block, which the OFFSET
                    // formula depends on. Example: Fruit→Apple, Pear and Veg→Leek give rows 1-2
                    // for Fruit and row 3 for Veg.
                    foreach (string parentKey in childLookup.Keys.OrderBy(x => x))
                    {
                        foreach (string childVal in childLookup[parentKey])
                        {
                            helper.Cells[row, 1] = parentKey;
                            helper.Cells[row, 2] = childVal;
                            row++;
                        }
                    }

                    int lastRow = row - 1;
                    if (lastRow > 0)
                    {
                        string nameBase = $"RENRIFEN_Cascade_L{lvl + 1}_Base";
                        string nameParents = $"RENRIFEN_Cascade_L{lvl + 1}_Parents";

                        // The base name is only the anchor cell B1; the OFFSET formula moves down
                        // from it to reach a parent's block of children.
                        string baseAddr = "='" + helperSheetName + "'!$B$1";

                        string parentsAddr = "='" + helperSheetName + "'!$A$1:$A$" + lastRow;

                        // 删除旧名，添加新名
                        AddOrReplaceName(nameBase, baseAddr);
                        AddOrReplaceName(nameParents, parentsAddr);
                    }
                }

                // A local function that captures wb; it can be called above its declaration. A
                // failed add is retried once after deleting the old name, and a second failure
                // stops the run.
                void AddOrReplaceName(string name, string addr)
                {
                    try
                    {
                        ((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Names.Add(name, addr);
                    }
                    catch
                    {
                        try
                        {
                            ((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Names.Item(name, System.Type.Missing, System.Type.Missing).Delete();
                            ((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Names.Add(name, addr);
                        }
                        catch (Exception inner)
                        {
                            throw new InvalidOperationException("创建命名范围失败: " + name, inner);
                        }
                    }
                }

                // 6. 为目标区域生成下拉菜单
                for (int r = startRow; r <= endRow; r++)
                {
                    // Column c of the target gets the level c+1 list, so the levels sit side by
                    // side from colStart.
                    for (int c = 0; c < levels; c++)
                    {
                        // Any existing validation is removed first, because Validation.Add raises
                        // an error on a cell that already has a rule.
                        Range cell = (Range)activeSheet.Cells[r, colStart + c];

                        // 清除已有下拉菜单
                        try { cell.Validation.Delete(); } catch { }

                        string formula;

                        if (c == 0)
                        {
                            // 第0级：直接引用顶级命名范围
                            formula = "=RENRIFEN_Cascade_L1";
                        }
                        else
                        {
                            // 第N级（N>0）：需要动态查找父值
                            // 父值来自第N-1列的值
                            string parentCell = ((Range)activeSheet.Cells[r, colStart + c - 1]).get_Address(false, false, XlReferenceStyle.xlA1);
                            string nameBase = $"RENRIFEN_Cascade_L{c + 1}_Base";
                            string nameParents = $"RENRIFEN_Cascade_L{c + 1}_Parents";

                            // OFFSET(起始单元格, MATCH() - 1, 0, COUNTIF(行数)) 动态偏移
                            formula = "=OFFSET(" + nameBase + ", MATCH(" + parentCell + ", " + nameParents + ", 0) - 1, 0, COUNTIF(" + nameParents + ", " + parentCell + "), 1)";
                        }

                        // 添加数据验证(第0级无需额外空值设置)
                        if (c == 0)
                        {
                            try
                            {
                                cell.Validation.Add(
                                    XlDVType.xlValidateList,
                                    XlDVAlertStyle.xlValidAlertStop,
                                    XlFormatConditionOperator.xlBetween,
                                    formula);
                            }
                            catch (Exception e)
                            {
                                throw new InvalidOperationException(
                                    $"设置第{c + 1}级下拉菜单失败（单元格 {cell.get_Address(false, false, XlReferenceStyle.xlA1)}）：{e.Message}", e);
                            }
                        }
                        else
                        {
                            // 第N级（N>0）：需要动态查找父值，并确保父列有允许选择的非空值
                            Range parentCellRange = (Range)activeSheet.Cells[r, colStart + c - 1];
                            // The parent's current value is saved so the finally block can put it
                            // back after the temporary value is written.
                            object oldParentValue = parentCellRange.get_Value();

                            // 临时为父列设置一个有效值以便通过数据验证
                            var firstOrDefault = parentLookup[c]?.Keys.FirstOrDefault() ?? " ";

                            string tempParent = firstOrDefault;

                            try
                            {
                                // 临时设置父列值（用于通过数据验证）
                                parentCellRange.set_Value(System.Type.Missing, tempParent);

                                
                                    cell.Validation.Add(
                                        XlDVType.xlValidateList,
                                        XlDVAlertStyle.xlValidAlertStop,
                                        XlFormatConditionOperator.xlBetween,
                                        formula);
                            }
                            catch (Exception e)
                            {
                                throw new InvalidOperationException(
                                    $"设置第{c + 1}级下拉菜单失败（单元格 {cell.get_Address(false, false, XlReferenceStyle.xlA1)}）：{e.Message}", e);
                            }
                            finally
                            {
                                // 恢复父列原始值
                                try { parentCellRange.set_Value(System.Type.Missing, oldParentValue); } catch { }
                            }
                        }

                        // 配置验证属性
                        try
                        {
                            // These properties are set after Add because they act on the rule just
                            // created; failures here are ignored.
                            cell.Validation.IgnoreBlank = true;
                            cell.Validation.InCellDropdown = true;
                            cell.Validation.ErrorTitle = "无效选择";
                            cell.Validation.ErrorMessage = "请从下拉列表中选择有效值。";
                        }
                        catch { }
                    }
                }

                // 7. 隐藏辅助表
                for (int lvl = 0; lvl < levels; lvl++)
                {
                    // The level 0 name is spelled out but equals HelperSheetPrefix + "L1",
                    // matching headSheetName.
                    string sheetName = lvl == 0 ? "_RENRIFEN_Menu_L1" : $"{HelperSheetPrefix}L{lvl + 1}";
                    try
                    {
                        if (((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Sheets[sheetName] is Worksheet s)
                        {
                            s.Visible = XlSheetVisibility.xlSheetHidden;
                        }
                    }
                    catch { }
                }
                // Reaching this point means every level was written, so the full level count is
                // returned.
                return levels;
            }
            finally
            {
                // Runs on both success and failure, so a thrown validation error still leaves
                // Excel's settings as they were.
                excelApp.Calculation = oldCalculation;
                excelApp.ScreenUpdating = oldScreenUpdating;
                excelApp.DisplayAlerts = oldDisplayAlerts;
                try
                {
                    // Returns the user to the sheet that was active before helper sheets were
                    // created and activated.
                    if (originalSheet != null)
                        originalSheet.Activate();
                }
                catch { }
            }
        }

        /// <summary>
        /// Reuses a sheet with this name when one exists, making it visible again, and otherwise
        /// appends a new worksheet after the last sheet.
        /// </summary>
        private static Worksheet GetOrCreateHelperSheet(Workbook wb, string name)
        {
            try
            {
                // Looking up a missing name throws, and the empty catch turns that into the create
                // path below.
                if (wb.Sheets[name] is Worksheet existing)
                {
                    existing.Visible = XlSheetVisibility.xlSheetVisible;
                    return existing;
                }
            }
            catch { }

            Sheets wss = ((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Sheets;
            // Passing the last sheet as "after" places the new helper at the end of the tab order.
            object after = ((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Sheets[((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Sheets.Count];
            Worksheet newWs = (Worksheet)wss.Add(System.Type.Missing, after, System.Type.Missing, System.Type.Missing);
            newWs.Name = name;
            return newWs;
        }

        /// <summary>
        /// 清理辅助表和命名
        /// </summary>
        private static void CleanHelperSheets(Workbook wb)
        {
            // The loop counts down because deleting sheet i shifts the later sheets to lower
            // indexes; counting up would skip the sheet that moves into slot i.
            for (int i = wb.Sheets.Count; i >= 1; i--)
            {
                try
                {
                    // Any sheet whose name starts with the helper prefix is removed; a sheet that
                    // fails to delete is skipped by the empty catch.
                    if (wb.Sheets[i] is Worksheet s && s.Name?.StartsWith(HelperSheetPrefix) == true)
                    {
                        s.Visible = XlSheetVisibility.xlSheetVisible;
                        s.Delete();
                    }
                }
                catch { }
            }

            // This runs backward for the same reason. Every name starting with RENRIFEN_Cascade_
            // is removed.
            for (int i = ((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Names.Count; i >= 1; i--)
            {
                try
                {
                    // Names are fetched by 1-based index, which is why the count-down order
                    // matters here as well.
                    Microsoft.Office.Interop.Excel.Name n = ((Microsoft.Office.Interop.Excel._Workbook)(Object)wb).Names.Item(i, System.Type.Missing, System.Type.Missing);
                    if (n.Name.StartsWith("RENRIFEN_Cascade_"))
                    {
                        n.Delete();
                    }
                }
                catch { }
            }
        }

        private static string SanitizeName(string input)
        {
            // Null or empty input maps to the fixed "_EMPTY_" string.
            if (string.IsNullOrEmpty(input)) return "_EMPTY_";
            // Spaces become underscores and letters are upper-cased, for example "1st item"
            // becomes "1ST_ITEM".
            string clean = input.Replace(' ', '_').ToUpperInvariant();
            // A leading digit gets an underscore prefix, so "1ST_ITEM" becomes "_1ST_ITEM".
            if (clean.Length > 0 && char.IsDigit(clean[0]))
                clean = "_" + clean;
            return clean;
        }
    }
}
