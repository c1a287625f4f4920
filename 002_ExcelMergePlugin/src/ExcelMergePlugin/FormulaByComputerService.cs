/*
 * Keeps formulas out of a workbook on machines not listed in its configuration. Formulas are
 * collected, their cells are overwritten with their current values, and the formula text is parked
 * in a very hidden store sheet. The configuration (scope, sheet name, machine names) lives inside
 * the workbook as one custom document property, so each handler starts with LoadConfig and does
 * nothing when it returns null. ConvertFormulasToValues fills the store and
 * RestoreFormulasIfNeeded reads it back and empties it, so the two must alternate. Apply and
 * Remove switch the behaviour on and off, and Excel errors are swallowed throughout without any
 * signal to the caller.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 전산 보안: 지정 사용자에 수식 노출 방지 — 파일을 열 때 자동으로 수식 → 값 변환
    /// WorkbookOpen/BeforeSave 이벤트에서 처리, 지정 컴퓨터에서만 수식 구조 보존
    /// </summary>
    public static class FormulaByComputerService
    {
        /// <summary>
        /// Name of the custom document property that holds the configuration string; every lookup
        /// compares it case-insensitively.
        /// </summary>
        private const string PROP_KEY = "_RENRIFEN_FBC_Config";
        /// <summary>
        /// Field separator of the stored configuration, which has the shape
        /// "Scope|SheetName|Computer1,Computer2".
        /// </summary>
        private const string SEP = "|";
        /// <summary>
        /// Name of the sheet holding collected formulas, one per row starting at row 2, with row 1
        /// left empty.
        /// </summary>
        private const string STORE_SHEET = "_RENRIFEN_FBC_Formulas";
        /// <summary>
        /// One-based store columns used to index the array read back in RestoreFormulasFromStore.
        /// They match the order written in ConvertFormulasToValues, where zero-based indexes 0, 1
        /// and 2 land in columns 1, 2 and 3 (sheet name, A1 address, formula text).
        /// </summary>
        private const int STORE_COL_SHEET = 1;
        private const int STORE_COL_ADDR = 2;
        private const int STORE_COL_FORMULA = 3;

        // === 설정 저장/로드 ===

        public static void StoreConfig(Excel.Workbook wb, FormulaConfig cfg)
        {
            // Flattens the config into one string. For example, Scope "S", SheetName "Data" and
            // Computers {"PC1","PC2"} give "S|Data|PC1,PC2". A null sheet name or machine list
            // becomes an empty field, so the string always has three fields.
            string val = string.Join(SEP, new[]
            {
                cfg.Scope,
                cfg.SheetName ?? "",
                string.Join(",", cfg.Computers ?? new string[0])
            });
            // Updates an existing property of this name or adds a new one; a failure is swallowed
            // inside the helper.
            SetCustomProperty(wb, PROP_KEY, val);
        }

        /// <summary>
        /// Parses the string written by StoreConfig back into a FormulaConfig. A missing property,
        /// fewer than three fields or any exception gives null, which callers treat as the feature
        /// being off. For example, "W||A,,B" yields Scope "W", SheetName "" and Computers
        /// {"A","B"}.
        /// </summary>
        public static FormulaConfig LoadConfig(Excel.Workbook wb)
        {
            try
            {
                string val = GetCustomProperty(wb, PROP_KEY);
                if (string.IsNullOrEmpty(val)) return null;
                // StringSplitOptions.None keeps empty fields, so a blank sheet name in
                // whole-workbook mode still occupies index 1 and the machine list stays at index
                // 2.
                var parts = val.Split(new[] { SEP }, StringSplitOptions.None);
                if (parts.Length < 3) return null;
                return new FormulaConfig
                {
                    Scope     = parts[0],
                    SheetName = parts[1],
                    Computers = parts[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                };
            }
            catch { return null; }
        }

        public static void ClearConfig(Excel.Workbook wb)
        {
            DeleteCustomProperty(wb, PROP_KEY);
        }

        /// <summary>
        /// True only when the property exists with a non-empty value. GetCustomProperty returns
        /// null for a missing property and "" for a null value, and both count as absent.
        /// </summary>
        public static bool HasConfig(Excel.Workbook wb)
        {
            return !string.IsNullOrEmpty(GetCustomProperty(wb, PROP_KEY));
        }

        // === 커스텀 문서 속성 헬퍼 ===

        private static void SetCustomProperty(Excel.Workbook wb, string name, string value)
        {
            try
            {
                // The property collection is reached through dynamic late binding and is
                // one-based, hence the loop from 1 to Count.
                dynamic props = wb.CustomDocumentProperties;
                int count = props.Count;
                bool found = false;
                for (int i = 1; i <= count; i++)
                {
                    dynamic item = props.Item(i);
                    // Names match case-insensitively, so a property whose name differs only in
                    // case is updated rather than duplicated.
                    if (string.Equals(item.Name as string, name, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Value = value;
                        found = true;
                        break;
                    }
                }
                // Adds a text property not linked to content (LinkToContent false); type 4 is the
                // string type noted inline.
                if (!found)
                    props.Add(name, false, 4 /* msoPropertyTypeString */, value);
            }
            catch { }
        }

        /// <summary>
        /// Returns the property value as text, "" when its value is null, and null when no property
        /// matches or the collection cannot be read.
        /// </summary>
        private static string GetCustomProperty(Excel.Workbook wb, string name)
        {
            try
            {
                dynamic props = wb.CustomDocumentProperties;
                int count = props.Count;
                for (int i = 1; i <= count; i++)
                {
                    dynamic item = props.Item(i);
                    if (string.Equals(item.Name as string, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return item.Value?.ToString() ?? "";
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Deletes the first property whose name matches case-insensitively and stops. A missing
        /// property or an error leaves the collection unchanged.
        /// </summary>
        private static void DeleteCustomProperty(Excel.Workbook wb, string name)
        {
            try
            {
                dynamic props = wb.CustomDocumentProperties;
                int count = props.Count;
                for (int i = 1; i <= count; i++)
                {
                    dynamic item = props.Item(i);
                    if (string.Equals(item.Name as string, name, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Delete();
                        return;
                    }
                }
            }
            catch { }
        }

        // === 지정 컴퓨터 확인 ===

        private static bool IsDesignatedComputer(FormulaConfig cfg)
        {
            // An empty or missing machine list designates no computer, so every machine gets
            // values only.
            if (cfg.Computers == null || cfg.Computers.Length == 0) return false;
            string machineName = Environment.MachineName;
            foreach (var c in cfg.Computers)
            {
                // Entries are trimmed before comparing, so a list stored as "PC1, PC2" still
                // matches a machine named PC2. The comparison also ignores case.
                if (string.Equals(c.Trim(), machineName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // === 시트 목록 가져오기 ===

        private static List<Excel.Worksheet> GetTargetSheets(Excel.Workbook wb, bool allSheets, string sheetName)
        {
            // Whole-workbook mode returns every sheet. Otherwise the result holds at most one
            // sheet, whose name matches sheetName case-insensitively. No match or a null workbook
            // yields an empty list, and ConvertFormulasToValues then collects nothing.
            var result = new List<Excel.Worksheet>();
            if (wb == null) return result;
            if (allSheets)
            {
                // Sheets includes very hidden sheets, so in whole-workbook mode the store sheet is
                // scanned along with the others.
                foreach (Excel.Worksheet ws in wb.Sheets)
                    result.Add(ws);
            }
            else
            {
                foreach (Excel.Worksheet ws in wb.Sheets)
                {
                    if (string.Equals(ws.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(ws);
                        break;
                    }
                }
            }
            return result;
        }

        // === 수식 저장용 숨김 시트 관리 ===

        private static Excel.Worksheet GetOrCreateStoreSheet(Excel.Workbook wb)
        {
            // Returns the existing store sheet when one is found by case-insensitive name,
            // otherwise adds a new one. Any failure returns null, which makes
            // ConvertFormulasToValues stop before touching a cell.
            try
            {
                foreach (Excel.Worksheet ws in wb.Sheets)
                {
                    if (string.Equals(ws.Name, STORE_SHEET, StringComparison.OrdinalIgnoreCase))
                        return ws;
                }
                // 생성
                var newWs = (Excel.Worksheet)wb.Sheets.Add();
                newWs.Name = STORE_SHEET;
                // xlSheetVeryHidden keeps the sheet out of Excel's Unhide dialog; only code can
                // make it visible again, as RestoreFormulasIfNeeded and Remove do.
                newWs.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
                return newWs;
            }
            catch { return null; }
        }

        private static void ClearStoreSheet(Excel.Worksheet storeSheet)
        {
            try
            {
                // Cells.Clear removes values and formatting from the whole sheet. Restore reads
                // every row down to the last filled one, so a shorter new list written without
                // clearing would leave older rows below it.
                storeSheet.Cells.Clear();
            }
            catch { }
        }

        // === 수식 복원 (지정 사용자 전용) ===

        /// <summary>
        /// 저장된 수식 테이블에서 원래 수식 복원
        /// </summary>
        private static int RestoreFormulasFromStore(Excel.Worksheet storeSheet, string targetSheetName)
        {
            // Counts formulas written back. A null targetSheetName restores rows for every sheet;
            // otherwise only rows whose sheet column matches it are restored.
            int restored = 0;
            try
            {
                // 마지막 데이터 행
                int lastRow = storeSheet.Cells[storeSheet.Rows.Count, 1].End[Excel.XlDirection.xlUp].Row;
                // The last row is found with End(xlUp) from the bottom of column A. Because data
                // starts at row 2, a value below 2 means the store is empty.
                if (lastRow < 2) return 0; // 헤더만 있음

                var wb = storeSheet.Parent as Excel.Workbook;
                if (wb == null) return 0;

                // Example: three stored formulas occupy rows 2–4, so lastRow is 4 and dataRows is
                // 3.
                int dataRows = lastRow - 1; // 헤더 제외
                if (dataRows <= 0) return 0;

                // 배열로 읽기 (빠름)
                var data = storeSheet.Range[storeSheet.Cells[2, 1], storeSheet.Cells[lastRow, 3]].Value2 as object[,];
                // Value2 of a multi-cell range comes back as a one-based object[rows, 3] array in
                // a single call. The apostrophe written with each formula is kept by Excel as a
                // prefix, so Value2 yields the formula text without it.
                if (data == null) return 0;

                int rows = data.GetLength(0);

                // 시트별로 그룹화하여 처리 (시트 성능 최적화)
                var sheetOps = new Dictionary<string, List<Tuple<string, string>>>();
                // Rows with an empty sheet name or address are skipped. Grouping by sheet means
                // each sheet is looked up once rather than once per formula.
                for (int r = 1; r <= rows; r++)
                {
                    string sheetN = data[r, STORE_COL_SHEET]?.ToString() ?? "";
                    string addr   = data[r, STORE_COL_ADDR]?.ToString() ?? "";
                    string formula = data[r, STORE_COL_FORMULA]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(sheetN) || string.IsNullOrEmpty(addr)) continue;
                    if (!string.IsNullOrEmpty(targetSheetName) && !string.Equals(sheetN, targetSheetName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!sheetOps.ContainsKey(sheetN))
                        sheetOps[sheetN] = new List<Tuple<string, string>>();
                    sheetOps[sheetN].Add(Tuple.Create(addr, formula));
                }

                foreach (var kvp in sheetOps)
                {
                    Excel.Worksheet ws = null;
                    try
                    {
                        // The sheet lookup ignores case. A sheet that is renamed or deleted after
                        // the store was written leaves ws null, and its whole group is skipped.
                        foreach (Excel.Worksheet sh in wb.Worksheets)
                        {
                            if (string.Equals(sh.Name, kvp.Key, StringComparison.OrdinalIgnoreCase))
                            {
                                ws = sh;
                                break;
                            }
                        }
                    }
                    catch { }
                    if (ws == null) continue;

                    foreach (var op in kvp.Value)
                    {
                        try
                        {
                            // The stored A1 address is resolved on the target sheet. An empty
                            // formula string is not written, and a failing cell is skipped without
                            // stopping the rest.
                            var cell = ws.Range[op.Item1];
                            if (cell != null && !string.IsNullOrEmpty(op.Item2))
                            {
                                // Assigning Formula puts the original formula back in place of the
                                // value left by ConvertFormulasToValues.
                                cell.Formula = op.Item2;
                                restored++;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return restored;
        }

        // === 공개 메서드 ===

        public static void Apply(Excel.Workbook wb, bool allSheets, string sheetName, string[] computers)
        {
            // Scope "W" means every sheet and "S" means one sheet. The sheet name is blanked in
            // "W" mode so the stored string carries no unused name.
            var cfg = new FormulaConfig
            {
                Scope     = allSheets ? "W" : "S",
                SheetName = allSheets ? "" : sheetName,
                Computers = computers
            };
            // The configuration is stored before conversion, so it is part of the workbook saved
            // below.
            StoreConfig(wb, cfg);

            // 즉시도 1회 실행
            var excelApp = (Excel.Application)ExcelDnaUtil.Application;
            // Screen updating, calculation mode and event state are captured here. The finally
            // block writes them back even when conversion or saving throws.
            bool prevScreenUpdating = excelApp.ScreenUpdating;
            Excel.XlCalculation prevCalc = excelApp.Calculation;
            bool prevEvents = excelApp.EnableEvents;

            excelApp.ScreenUpdating = false;
            // With EnableEvents off, the Save below raises no Excel workbook events while this
            // method is in the middle of converting and restoring.
            excelApp.EnableEvents = false;

            try
            {
                // The order matters: convert so the saved file holds only values, save, then put
                // the formulas back in the open copy on a designated machine. That restore empties
                // the in-memory store, so the file on disk keeps the stored formulas.
                ConvertFormulasToValues(wb, cfg);
                // A failed save is ignored, and the restore below still runs.
                try { wb.Save(); } catch { }

                // 지정 PC는 원래 수식 복원
                if (IsDesignatedComputer(cfg))
                    RestoreFormulasIfNeeded(wb);
            }
            finally
            {
                excelApp.EnableEvents = prevEvents;
                excelApp.Calculation = prevCalc;
                excelApp.ScreenUpdating = prevScreenUpdating;
            }
        }

        /// <summary>
        /// Restores formulas from the store, deletes the store sheet and removes the configuration
        /// property, so later handler calls find no config and return at once. Nothing is saved
        /// here.
        /// </summary>
        public static void Remove(Excel.Workbook wb)
        {
            // 원래 수식 복원
            RestoreFormulasIfNeeded(wb);

            // 저장 시트 삭제
            try
            {
                foreach (Excel.Worksheet ws in wb.Sheets)
                {
                    if (string.Equals(ws.Name, STORE_SHEET, StringComparison.OrdinalIgnoreCase))
                    {
                        // The store sheet is made visible before Delete, and the loop stops at the
                        // first match.
                        ws.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                        ws.Delete();
                        break;
                    }
                }
            }
            catch { }

            // The config is cleared last, so even if the store sheet cannot be deleted, the
            // property no longer triggers conversions.
            ClearConfig(wb);
        }

        // === 이벤트 핸들러 ===

        /// <summary>
        /// 파일 열기 시: 비지정 PC → 수식→값 변환. 지정 PC → 원래 수식 복원.
        /// </summary>
        public static void OnWorkbookOpen(Excel.Workbook wb)
        {
            // On a designated machine, formulas come back from the store. Any other machine runs a
            // conversion. When the opened file already holds only values, that conversion collects
            // nothing and returns before rewriting the store, so the stored formulas survive.
            var cfg = LoadConfig(wb);
            if (cfg == null) return;

            if (IsDesignatedComputer(cfg))
            {
                // 지정 사용자: 원래 수식 복원
                RestoreFormulasIfNeeded(wb);
                return;
            }

            ConvertFormulasToValues(wb, cfg);
        }

        /// <summary>
        /// 저장 직전: 수식을 값으로 변환.
        /// </summary>
        public static void OnWorkbookBeforeSave(Excel.Workbook wb)
        {
            // Converts on every machine, designated or not, so what reaches the disk holds values
            // plus a freshly rewritten store.
            var cfg = LoadConfig(wb);
            if (cfg == null) return;
            ConvertFormulasToValues(wb, cfg);
        }

        /// <summary>
        /// 저장 직후: 비지정 PC → 수식→값 변환. 지정 PC → 원래 수식 복원.
        /// </summary>
        public static void OnWorkbookAfterSave(Excel.Workbook wb)
        {
            // After the save, designated machines get formulas back in the open copy. Others
            // convert again, which finds nothing when the save left only values.
            var cfg = LoadConfig(wb);
            if (cfg == null) return;

            if (IsDesignatedComputer(cfg))
            {
                RestoreFormulasIfNeeded(wb);
                return;
            }

            ConvertFormulasToValues(wb, cfg);
        }

        /// <summary>
        /// 파일 닫기 직전: 수식 보존 후 값으로 변환하여 저장.
        /// 다음에 열 때도 값으로 유지되도록.
        /// </summary>
        public static void OnWorkbookBeforeClose(Excel.Workbook wb)
        {
            var cfg = LoadConfig(wb);
            if (cfg == null) return;

            // Calculation mode is not touched here, so only screen updating and event state are
            // saved and put back.
            var excelApp = (Excel.Application)ExcelDnaUtil.Application;
            bool prevScreenUpdating = excelApp.ScreenUpdating;
            bool prevEvents = excelApp.EnableEvents;

            excelApp.ScreenUpdating = false;
            excelApp.EnableEvents = false;

            try
            {
                // Convert, save, then restore on a designated machine. The save is skipped when
                // Excel reports no unsaved changes, for example when no formula was found to
                // convert.
                ConvertFormulasToValues(wb, cfg);
                try
                {
                    if (!wb.Saved)
                        wb.Save();
                }
                catch { }

                if (IsDesignatedComputer(cfg))
                    RestoreFormulasIfNeeded(wb);
            }
            finally
            {
                excelApp.EnableEvents = prevEvents;
                excelApp.ScreenUpdating = prevScreenUpdating;
            }
        }

        // === 핵심: 수식 → 값 변환 ===

        private static void ConvertFormulasToValues(Excel.Workbook wb, FormulaConfig cfg)
        {
            // Collects formulas from the target sheets, replaces each with its current value and
            // rewrites the store with the collected text. Each sheet goes through up to three
            // collection passes, and each pass runs only when the earlier ones found nothing on
            // that sheet.
            try
            {
                // 1) 수식 수집 (원래 수식 보존 저장)
                var storeSheet = GetOrCreateStoreSheet(wb);
                // Without a store sheet there is nowhere to keep formulas, so no cell is
                // converted.
                if (storeSheet == null) return;

                // Any scope other than "W" is treated as single-sheet mode using cfg.SheetName.
                bool allSheets = cfg.Scope == "W";
                var targetSheets = GetTargetSheets(wb, allSheets, cfg.SheetName);
                var formulaList = new List<Tuple<string, string, string>>(); // sheet, addr, formula

                // SpecialCells(xlCellTypeFormulas)가 실패할 수 있으므로, 대체 방법으로 스캔
                foreach (var ws in targetSheets)
                {
                    try
                    {
                        // 숨김 시트 여부/보호에 상관없이 시도
                        var used = ws.UsedRange;
                        // UsedRange bounds every scan of this sheet.
                        if (used == null) continue;

                        string sheetName = ws.Name;
                        int collected = 0;

                        // 2) 먼저 SpecialCells로 시도 (빠름)
                        try
                        {
                            // SpecialCells with xlCellTypeFormulas and xlNumbers selects formula
                            // cells whose current result is a number. When no cell matches, Excel
                            // raises an error, which the catch below absorbs before the next pass
                            // runs.
                            var fRange = used.SpecialCells(Excel.XlCellType.xlCellTypeFormulas, Excel.XlSpecialCellsValue.xlNumbers);
                            if (fRange != null)
                            {
                                // A non-contiguous selection splits into Areas. Each area is a
                                // rectangular block with its own top-left position, read on its
                                // own.
                                var areas = fRange.Areas;
                                if (areas != null && areas.Count > 0)
                                {
                                    foreach (Excel.Range area in areas)
                                    {
                                        if (area == null) continue;
                                        int rows = area.Rows.Count;
                                        int cols = area.Columns.Count;

                                        var formulaObj = area.Formula;
                                        // For a block of several cells, Formula is a one-based
                                        // object[,]; for a single cell it is a plain string,
                                        // handled in the branch below.
                                        var formulaArr = formulaObj as object[,];

                                        if (formulaArr != null)
                                        {
                                            int azRow = area.Row;
                                            int azCol = area.Column;
                                            for (int r = 1; r <= rows; r++)
                                            {
                                                for (int c = 1; c <= cols; c++)
                                                {
                                                    try
                                                    {
                                                        var fObj = formulaArr[r, c];
                                                        if (fObj == null) continue;
                                                        string f = fObj.ToString();
                                                        // Only text beginning with '=' counts as a formula;
                                                        // constants read through Formula come back as plain
                                                        // text and are skipped.
                                                        if (f.Length > 0 && f[0] == '=')
                                                        {
                                                            // Array indexes are offsets from the area's top-left
                                                            // corner. For an area starting at row 3, column 2, r
                                                            // = 2 and c = 1 map to row 4, column 2, which is
                                                            // "B4".
                                                            int absR = azRow + r - 1;
                                                            int absC = azCol + c - 1;
                                                            string localAddr = ColToA1(absR, absC);
                                                            formulaList.Add(Tuple.Create(sheetName, localAddr, f));
                                                            collected++;
                                                        }
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                        else if (formulaObj is string sFormula)
                                        {
                                            if (sFormula.Length > 0 && sFormula[0] == '=')
                                            {
                                                string addr = ColToA1(area.Row, area.Column);
                                                formulaList.Add(Tuple.Create(sheetName, addr, sFormula));
                                                collected++;
                                            }
                                        }
                                        else
                                        {
                                            // Fallback when Formula is neither an array nor a
                                            // string: cells are visited one by one and checked
                                            // with HasFormula.
                                            for (int r = 1; r <= rows; r++)
                                            {
                                                for (int c = 1; c <= cols; c++)
                                                {
                                                    try
                                                    {
                                                        var cell = (Excel.Range)area.Cells[r, c];
                                                        if (Convert.ToBoolean(cell.HasFormula))
                                                        {
                                                            string f = cell.Formula as string ?? "";
                                                            if (f.Length > 0 && f[0] == '=')
                                                            {
                                                                int absR = area.Row + r - 1;
                                                                int absC = area.Column + c - 1;
                                                                string localAddr = ColToA1(absR, absC);
                                                                formulaList.Add(Tuple.Create(sheetName, localAddr, f));
                                                                collected++;
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch { } // SpecialCells 실패 → 아래 전체 스캔으로 대체

                        // 3) SpecialCells로 찾지 못한 경우 → UsedRange 전체 스캔 (배열 한 번에 읽기)
                        if (collected == 0)
                        {
                            try
                            {
                                // Second pass, reached when the first found nothing or failed. It
                                // reads the Formula of the whole UsedRange in one call and
                                // collects every cell starting with '=', whatever its result type.
                                int startRow = used.Row;
                                int startCol = used.Column;
                                int rows = used.Rows.Count;
                                int cols = used.Columns.Count;

                                // Formula 배열로 한 번에 읽기
                                var valueArr = used.Formula as object[,];
                                if (valueArr != null)
                                {
                                    for (int r = 1; r <= rows; r++)
                                    {
                                        for (int c = 1; c <= cols; c++)
                                        {
                                            try
                                            {
                                                var fObj = valueArr[r, c];
                                                if (fObj == null) continue;
                                                string f = fObj.ToString();
                                                if (f.Length > 0 && f[0] == '=')
                                                {
                                                    int absR = startRow + r - 1;
                                                    int absC = startCol + c - 1;
                                                    string addr = ColToA1(absR, absC);
                                                    formulaList.Add(Tuple.Create(sheetName, addr, f));
                                                    collected++;
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                else if (used.Formula is string sFormula)
                                {
                                    if (sFormula.Length > 0 && sFormula[0] == '=')
                                    {
                                        string addr = ColToA1(startRow, startCol);
                                        formulaList.Add(Tuple.Create(sheetName, addr, sFormula));
                                        collected++;
                                    }
                                }
                            }
                            catch { }
                        }

                        // 4) 여전히 못 찾은 경우 → 최후 수단 개별 셀 스캔 (작은 범위만)
                        if (collected == 0)
                        {
                            try
                            {
                                int startRow = used.Row;
                                int startCol = used.Column;
                                int rows = used.Rows.Count;
                                int cols = used.Columns.Count;
                                // Last pass: a HasFormula check per cell, one COM call each,
                                // limited to 200,000 cells. For example, 1000 rows × 250 columns =
                                // 250,000 cells, so such a sheet is skipped.
                                long totalCells = (long)rows * (long)cols;
                                int maxCells = 200000; // 최대 20만 셀까지만 스캔

                                if (totalCells <= maxCells)
                                {
                                    for (int r = 1; r <= rows; r++)
                                    {
                                        for (int c = 1; c <= cols; c++)
                                        {
                                            try
                                            {
                                                var cell = (Excel.Range)used.Cells[r, c];
                                                if (Convert.ToBoolean(cell.HasFormula))
                                                {
                                                    string f = cell.Formula as string ?? "";
                                                    if (f.Length > 0 && f[0] == '=')
                                                    {
                                                        int absR = startRow + r - 1;
                                                        int absC = startCol + c - 1;
                                                        string addr = ColToA1(absR, absC);
                                                        formulaList.Add(Tuple.Create(sheetName, addr, f));
                                                        collected++;
                                                    }
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // Nothing collected means no cell changes and the store sheet stays as it is. This
                // keeps formulas stored by an earlier conversion when the workbook already holds
                // only values.
                if (formulaList.Count == 0) return;

                // 5) 변경사항 일괄 반영
                var sheetMap = new Dictionary<string, Excel.Worksheet>(StringComparer.OrdinalIgnoreCase);
                // Maps every worksheet by case-insensitive name, so collected addresses resolve
                // without re-scanning the sheet list for each formula.
                try
                {
                    foreach (Excel.Worksheet ws in wb.Worksheets)
                        sheetMap[ws.Name] = ws;
                }
                catch { }

                int applied = 0;
                foreach (var fm in formulaList)
                {
                    try
                    {
                        Excel.Worksheet ws;
                        if (!sheetMap.TryGetValue(fm.Item1, out ws) || ws == null) continue;
                        var cell = ws.Range[fm.Item2];
                        if (cell != null)
                        {
                            // Writing Value2 back onto itself replaces the formula with its
                            // current calculated value.
                            cell.Value2 = cell.Value2;
                            applied++;
                        }
                    }
                    catch { }
                }

                // 6) 혹시 수식이 남아있으면 시트 전체에서 잡아서 변환
                int finalCleanup = 0;
                try
                {
                    foreach (var ws in targetSheets)
                    {
                        try
                        {
                            // This clean-up runs only when HasFormula reports true for the whole
                            // used range; a range mixing formulas and constants does not count as
                            // true.
                            bool hasRemaining = Convert.ToBoolean(ws.UsedRange?.HasFormula ?? false);
                            if (hasRemaining)
                            {
                                var used = ws.UsedRange;
                                if (used != null)
                                {
                                    try
                                    {
                                        // Same numeric-result filter as the first pass; each cell
                                        // of the result is overwritten with its own value.
                                        var remainingF = used.SpecialCells(Excel.XlCellType.xlCellTypeFormulas, Excel.XlSpecialCellsValue.xlNumbers);
                                        if (remainingF != null)
                                        {
                                            foreach (Excel.Range area in remainingF.Cells)
                                            {
                                                try
                                                {
                                                    area.Value2 = area.Value2;
                                                    finalCleanup++;
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // SpecialCells 실패 시 전체 스캔 (작은 범위만)
                                        int rr = used.Rows.Count;
                                        // If SpecialCells throws, a cell-by-cell fallback runs,
                                        // limited to 50,000 cells; for example, 200 rows × 250
                                        // columns fits exactly.
                                        int cr = used.Columns.Count;
                                        if ((long)rr * (long)cr <= 50000)
                                        {
                                            for (int r = 1; r <= rr; r++)
                                            {
                                                for (int c = 1; c <= cr; c++)
                                                {
                                                    try
                                                    {
                                                        var cell = (Excel.Range)used.Cells[r, c];
                                                        if (Convert.ToBoolean(cell.HasFormula))
                                                        {
                                                            cell.Value2 = cell.Value2;
                                                            finalCleanup++;
                                                        }
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // 7) 저장소 시트에 수식 저장 (A1 주소/시트명 + 수식문자열)
                int total = formulaList.Count;
                // Builds the store contents as a zero-based [total, 3] array. The Value2
                // assignment below maps it onto rows 2 to total + 1, columns A to C.
                var opsArr = new object[total, 3];
                for (int k = 0; k < total; k++)
                {
                    opsArr[k, 0] = formulaList[k].Item1;
                    opsArr[k, 1] = formulaList[k].Item2;
                    // The leading apostrophe makes Excel keep the formula as text in the store
                    // instead of evaluating it there.
                    opsArr[k, 2] = "'" + formulaList[k].Item3;
                }
                // The store is cleared just before writing, so it holds exactly this run's list;
                // for example, five formulas fill A2:C6.
                ClearStoreSheet(storeSheet);
                storeSheet.Range[storeSheet.Cells[2, 1], storeSheet.Cells[total + 1, 3]].Value2 = opsArr;
                // Set to very hidden again after writing, whatever its visibility was before.
                storeSheet.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
            }
            catch { }
        }

        /// <summary>
        /// Converts a one-based row and column into an A1 address using bijective base 26. For
        /// column 28, rem = 27 % 26 = 1 gives "B", then c = 27 / 26 = 1 gives "A", so (5, 28)
        /// returns "AB5".
        /// </summary>
        private static string ColToA1(int row, int col)
        {
            string colStr = "";
            for (int c = col; c > 0; c = (c - 1) / 26)
            {
                int rem = (c - 1) % 26;
                colStr = ((char)('A' + rem)).ToString() + colStr;
            }
            return colStr + row.ToString();
        }

        // === 수식 복원 ===

        private static void RestoreFormulasIfNeeded(Excel.Workbook wb)
        {
            // Finds the store sheet, writes every stored formula back and then empties the store;
            // without a store sheet nothing happens. Because the store is emptied, the next
            // conversion must collect the formulas again from the restored cells.
            try
            {
                foreach (Excel.Worksheet ws in wb.Sheets)
                {
                    if (string.Equals(ws.Name, STORE_SHEET, StringComparison.OrdinalIgnoreCase))
                    {
                        // The store sheet is made visible while restoring and set back to very
                        // hidden afterwards.
                        ws.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                        RestoreFormulasFromStore(ws, null);
                        // 저장 시트는 숨김 유지
                        ClearStoreSheet(ws);
                        ws.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
                        break;
                    }
                }
            }
            catch { }
        }
    }
}
