using System;

using System.Drawing;

using System.Collections.Generic;

using Excel = Microsoft.Office.Interop.Excel;



namespace ExcelMergePlugin

{

    /// <summary>

    /// Helper class for optimizing Excel operations using batch processing.

    /// </summary>

    public static class ExcelPerformanceHelper

    {

        /// <summary>

        /// Optimizes Excel application settings for bulk operations.

        /// Returns a context that should be disposed to restore settings.

        /// </summary>

        public static PerformanceContext Optimize(Excel.Application app, bool optimizeScreen = true, bool optimizeCalculation = true, bool optimizeEvents = true)

        {

            // DisplayAlerts is never changed through this entry point. Only the constructor's own
            // flag can turn it off.
            return new PerformanceContext(app, optimizeScreen, optimizeCalculation, optimizeEvents, false);

        }



        /// <summary>

        /// Read a range of cells into a 2D object array (very fast compared to per-cell COM calls).

        /// </summary>

        public static object[,] ReadRangeValues(Excel.Range range)

        {

            if (range == null) return null;

            int rows = range.Rows.Count;

            int cols = range.Columns.Count;

            // An empty range gives null, the same as a null range.
            if (rows == 0 || cols == 0) return null;



            object[,] values = range.Value as object[,];

            // A single cell's Value is a scalar, not an array. Wrapping it here lets single-cell
            // callers still get an object[,]; an empty cell becomes a null element.
            if (values == null && rows == 1 && cols == 1)

            {

                values = new object[1, 1];

                values[0, 0] = range.Value;

            }

            return values;

        }



        /// <summary>

        /// Write a 2D object array into a range (very fast compared to per-cell COM calls).

        /// </summary>

        public static void WriteRangeValues(Excel.Range range, object[,] values)

        {

            if (range == null || values == null) return;

            range.Value = values;

        }



        /// <summary>

        /// Set colors for a range (batch operation).

        /// </summary>

        public static void SetRangeColors(Excel.Range range, int color)

        {

            if (range == null) return;

            range.Interior.Color = color;

        }



        /// <summary>

        /// Set font properties for a range (batch operation).

        /// </summary>

        public static void SetRangeFont(Excel.Range range, bool? bold = null, Color? color = null, float? size = null)

        {

            if (range == null) return;



            if (bold.HasValue)

                range.Font.Bold = bold.Value;



            if (color.HasValue)

                range.Font.Color = System.Drawing.ColorTranslator.ToOle(color.Value);



            if (size.HasValue)

                range.Font.Size = size.Value;

        }



        /// <summary>

        /// Read column values efficiently using Range.get_Value() instead of per-cell COM calls.

        /// </summary>

        /// <param name="ws">Worksheet</param>

        /// <param name="startRow">Start row (1-based)</param>

        /// <param name="endRow">End row (1-based)</param>

        /// <param name="col">Column number (1-based)</param>

        /// <returns>List of cell values</returns>

        public static List<object> ReadColumnValues(Excel.Worksheet ws, int startRow, int endRow, int col)

        {

            var result = new List<object>();

            // An inverted row span gives an empty list; startRow equal to endRow reads one cell.
            if (endRow < startRow) return result;



            try

            {

                var range = ws.Range[ws.Cells[startRow, col], ws.Cells[endRow, col]];

                var values = range.Value;



                if (values == null)

                    return result;



                // A non-array result means the range is a single cell.
                if (values is object[,])

                {

                    var arr = (object[,])values;

                    int rowCount = arr.GetLength(0);

                    int colCount = arr.GetLength(1);



                    if (rowCount == 1 && colCount == 1)

                    {

                        result.Add(arr[0, 0]);

                    }

                    else

                    {

                        // Only the first column is read, one list entry per row.
                        for (int i = 0; i < rowCount; i++)

                        {

                            result.Add(arr[i, 0]);

                        }

                    }

                }

                else

                {

                    // Handle single cell case

                    result.Add(values);

                }

            }

            catch

            {

                // Fallback to per-cell reading if Range.Value fails

                for (int r = startRow; r <= endRow; r++)

                {

                    try

                    {

                        var cellRange = ws.Cells[r, col] as Excel.Range;

                        result.Add(cellRange != null ? (object)cellRange.Value : null);

                    }

                    catch

                    {

                        // Null stands in for an unreadable cell so later rows keep their
                        // positions.
                        result.Add(null);

                    }

                }

            }



            return result;

        }



        /// <summary>

        /// Write column values efficiently using Range.set_Value() instead of per-cell COM calls.

        /// </summary>

        /// <param name="ws">Worksheet</param>

        /// <param name="startRow">Start row (1-based)</param>

        /// <param name="values">Values to write (index 0 corresponds to startRow)</param>

        /// <param name="col">Column number (1-based)</param>

        public static void WriteColumnValues(Excel.Worksheet ws, int startRow, List<object> values, int col)

        {

            // Null or empty input writes nothing and does not touch the sheet.
            if (values == null || values.Count == 0) return;



            // For example, startRow 5 with 3 values gives endRow 7.
            int endRow = startRow + values.Count - 1;

            // An n-by-1 array matches the shape of a single-column range, so one COM call writes
            // every row.
            var arr = new object[values.Count, 1];

            for (int i = 0; i < values.Count; i++)

            {

                arr[i, 0] = values[i];

            }



            try

            {

                var range = ws.Range[ws.Cells[startRow, col], ws.Cells[endRow, col]];

                range.Value = arr;

            }

            catch

            {

                // Fallback to per-cell writing if Range.Value fails

                for (int i = 0; i < values.Count; i++)

                {

                    // A cell that fails to write is left unchanged, and the loop continues with
                    // the next row.
                    try

                    {

                        var cellRange = ws.Cells[startRow + i, col] as Excel.Range;

                        if (cellRange != null)

                            cellRange.Value = values[i];

                    }

                    catch { }

                }

            }

        }



        /// <summary>

        /// Set color for multiple rows efficiently.

        /// </summary>

        /// <param name="ws">Worksheet</param>

        /// <param name="startRow">Start row (1-based)</param>

        /// <param name="endRow">End row (1-based)</param>

        /// <param name="startCol">Start column (1-based)</param>

        /// <param name="endCol">End column (1-based)</param>

        /// <param name="color">Color as integer (Excel format)</param>

        public static void SetMultipleRowsColor(Excel.Worksheet ws, int startRow, int endRow, int startCol, int endCol, int color)

        {

            // Only the row order is checked; the column bounds go to Excel as given.
            if (endRow < startRow) return;



            try

            {

                var range = ws.Range[ws.Cells[startRow, startCol], ws.Cells[endRow, endCol]];

                range.Interior.Color = color;

            }

            catch

            {

                // Fallback to per-row coloring

                for (int r = startRow; r <= endRow; r++)

                {

                    try

                    {

                        var rowRange = ws.Range[ws.Cells[r, startCol], ws.Cells[r, endCol]];

                        rowRange.Interior.Color = color;

                    }

                    catch { }

                }

            }

        }



        /// <summary>

        /// Convert System.Drawing.Color to Excel color integer.

        /// </summary>

        public static int ToExcelColor(Color color)

        {

            // Excel stores colours as BGR, with red in the low byte, and the alpha channel is
            // dropped. For example, pure red (255, 0, 0) gives 255 and pure blue (0, 0, 255) gives
            // 16711680.
            return color.B * 65536 + color.G * 256 + color.R;

        }



        /// <summary>

        /// Returns the used range of a worksheet.

        /// </summary>

        /// <param name="ws">Worksheet</param>

        /// <returns>UsedRange of the worksheet, or null if no worksheet is given</returns>

        public static Excel.Range GetOptimizedUsedRange(Excel.Worksheet ws)

        {

            if (ws == null) return null;

            return ws.UsedRange;

        }



        /// <summary>

        /// Determines if optimized batch operations should be used based on range size.

        /// For small ranges, per-cell operations might be faster due to lower overhead.

        /// </summary>

        /// <param name="rowCount">Number of rows</param>

        /// <returns>True if batch operations are recommended</returns>

        public static bool NeedsOptimization(int rowCount)

        {

            // The comparison is strict, so exactly 1000 rows returns false.
            return rowCount > 1000;

        }



        /// <summary>

        /// Check if range needs optimization based on size.

        /// </summary>

        public static bool NeedsOptimization(Excel.Range range)

        {

            if (range == null) return false;

            // Only rows are counted, so a wide but short range returns false. A null range also
            // returns false.
            return range.Rows.Count > 1000;

        }



        /// <summary>

        /// Context manager for Excel performance optimization.

        /// Automatically restores Application settings when disposed.

        /// Usage: using (ExcelPerformanceHelper.Optimize(app)) { ... }

        /// </summary>

        public class PerformanceContext : IDisposable

        {

            private readonly Excel.Application _app;

            private readonly bool _restoreScreenUpdating;

            private readonly bool _restoreCalculation;

            private readonly bool _restoreEnableEvents;

            private readonly bool _restoreDisplayAlerts;

            private bool _disposed = false;



            public PerformanceContext(Excel.Application app, bool optimizeScreen = true, bool optimizeCalculation = true, bool optimizeEvents = true, bool optimizeDisplayAlerts = false)

            {

                _app = app;

                try

                {

                    // Disable features that slow down operations

                    if (optimizeScreen)

                    {

                        _app.ScreenUpdating = false;

                        // Each restore flag is set only after its setting was changed. If a setter
                        // throws, the empty catch leaves the earlier settings changed and flagged,
                        // and the later ones untouched.
                        _restoreScreenUpdating = true;

                    }



                    if (optimizeCalculation)

                    {

                        _app.Calculation = Excel.XlCalculation.xlCalculationManual;

                        _restoreCalculation = true;

                    }



                    if (optimizeEvents)

                    {

                        _app.EnableEvents = false;

                        _restoreEnableEvents = true;

                    }



                    if (optimizeDisplayAlerts)

                    {

                        _app.DisplayAlerts = false;

                        _restoreDisplayAlerts = true;

                    }

                }

                catch { }

            }



            public void Dispose()

            {

                // Dispose can be called more than once, but only the first call touches the
                // application.
                if (_disposed) return;

                _disposed = true;



                // Restore original settings

                try

                {

                    // Settings go back to fixed values (true, automatic calculation), not to
                    // whatever they were before this context was created.
                    if (_restoreScreenUpdating)

                        _app.ScreenUpdating = true;



                    if (_restoreCalculation)

                        _app.Calculation = Excel.XlCalculation.xlCalculationAutomatic;



                    if (_restoreEnableEvents)

                        _app.EnableEvents = true;



                    if (_restoreDisplayAlerts)

                        _app.DisplayAlerts = true;

                }

                catch { }

            }

        }

    }

}
