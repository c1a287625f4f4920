using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 身份证号处理: reads resident ID numbers (18 digits, or the old 15-digit form) from the first
    /// column of a range and writes the chosen results into the columns right of the range, in the
    /// dialog's order: age, gender, province, masked number. Cells that hold no valid number are
    /// skipped and left untouched.
    /// </summary>
    public static class IdCardService
    {
        /// <summary>GB/T 2260 province codes, the first two digits of the number.</summary>
        private static readonly Dictionary<string, string> Provinces =
            ("11北京市 12天津市 13河北省 14山西省 15内蒙古自治区 21辽宁省 22吉林省 23黑龙江省 31上海市 32江苏省 " +
             "33浙江省 34安徽省 35福建省 36江西省 37山东省 41河南省 42湖北省 43湖南省 44广东省 45广西壮族自治区 " +
             "46海南省 50重庆市 51四川省 52贵州省 53云南省 54西藏自治区 61陕西省 62甘肃省 63青海省 " +
             "64宁夏回族自治区 65新疆维吾尔自治区 71台湾省 81香港特别行政区 82澳门特别行政区")
            .Split(' ').ToDictionary(s => s.Substring(0, 2), s => s.Substring(2));

        public static int ProcessRange(Excel.Application app, string address, bool age, bool gender, bool province, bool masked)
        {
            Excel.Range rng = app.Range[address];
            Excel.Worksheet ws = rng.Worksheet;
            // A whole-column selection is cut down to the rows in use.
            rng = app.Intersect(rng, ws.UsedRange);
            if (rng == null) return 0;
            int col = rng.Column, outCol = col + rng.Columns.Count, count = 0;
            for (int r = rng.Row; r < rng.Row + rng.Rows.Count; r++)
            {
                string id = Convert.ToString(ws.Cells[r, col].Value2, CultureInfo.InvariantCulture)?.Trim().ToUpperInvariant();
                if (!TryParse(id, out DateTime birth, out bool male)) continue;
                int dateLen = id.Length == 18 ? 8 : 6;
                var results = new List<object>();
                if (age) results.Add(Age(birth, DateTime.Today));
                if (gender) results.Add(male ? "男" : "女");
                if (province) results.Add(Provinces.TryGetValue(id.Substring(0, 2), out string p) ? p : "未知");
                if (masked) results.Add(id.Substring(0, 6) + new string('*', dateLen) + id.Substring(6 + dateLen));
                for (int i = 0; i < results.Count; i++) ws.Cells[r, outCol + i].Value2 = results[i];
                count++;
            }
            return count;
        }

        /// <summary>
        /// Birth date at digits 7-14 (7-12 with "19" before it in the 15-digit form); the sequence
        /// digit before the check digit (the last digit of a 15-digit number) is odd for men.
        /// </summary>
        private static bool TryParse(string s, out DateTime birth, out bool male)
        {
            birth = default; male = false;
            bool ok = s != null && (s.Length == 18 && s.Take(17).All(char.IsDigit) && (char.IsDigit(s[17]) || s[17] == 'X')
                                    || s.Length == 15 && s.All(char.IsDigit));
            if (!ok || !DateTime.TryParseExact(s.Length == 18 ? s.Substring(6, 8) : "19" + s.Substring(6, 6), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out birth) || birth > DateTime.Today) return false;
            male = (s[s.Length == 18 ? 16 : 14] - '0') % 2 == 1;
            return true;
        }

        private static int Age(DateTime birth, DateTime today)
        {
            int years = today.Year - birth.Year;
            return today < birth.AddYears(years) ? years - 1 : years;
        }
    }
}
