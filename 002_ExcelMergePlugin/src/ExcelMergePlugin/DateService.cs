/*
 * Turns Gregorian dates into Chinese calendar information: the lunar date with its leap-month
 * flag, the sexagenary year name, the zodiac animal, the Chinese weekday, the solar term and
 * matching solar and lunar festivals. Lunar values come from one shared ChineseLunisolarCalendar.
 * GetLunarDate converts the calendar's raw month index into a 1–12 month number plus a leap flag,
 * and the formatters and holiday checks all use that result. GetDateInfo calls each piece once and
 * bundles the results into a DateInfo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 轻量农历/节假日/节气服务（纯 .NET Framework C#）
    /// </summary>
    public static class DateService
    {
        /// <summary>
        /// Shared by every method. The class holds no other mutable state.
        /// </summary>
        private static readonly ChineseLunisolarCalendar _lunarCal = new ChineseLunisolarCalendar();

        private static readonly string[] _tianGan = { "甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸" };
        private static readonly string[] _diZhi = { "子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥" };
        private static readonly string[] _shengXiao = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
        /// <summary>
        /// Indexed by month - 1, using the 1–12 month number that GetLunarDate returns.
        /// </summary>
        private static readonly string[] _lunarMonths = { "正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "腊", "腊" };
        /// <summary>
        /// Indexed by day - 1, so it covers lunar days 1 through 30.
        /// </summary>
        private static readonly string[] _lunarDays = {
            "初一","初二","初三","初四","初五","初六","初七","初八","初九","初十",
            "十一","十二","十三","十四","十五","十六","十七","十八","十九","二十",
            "廿一","廿二","廿三","廿四","廿五","廿六","廿七","廿八","廿九","三十"
        };
        private static readonly string[] _cnDigits = { "〇", "一", "二", "三", "四", "五", "六", "七", "八", "九" };

        private static readonly string[] _solarTermNames = {
            "小寒","大寒","立春","雨水","惊蛰","春分",
            "清明","谷雨","立夏","小满","芒种","夏至",
            "小暑","大暑","立秋","处暑","白露","秋分",
            "寒露","霜降","立冬","小雪","大雪","冬至"
        };

        /// <summary>
        /// Only c is used, by GetSolarTermsForYear, which derives the day from it and takes the
        /// month from mon. The order matches _solarTermNames entry for entry.
        /// </summary>
        private static readonly (int month, int day, double c)[] _solarTermData =
        {
            (1,5,6.11),(1,20,20.84),(2,4,4.63),(2,19,19.1),(3,6,5.8),(3,21,20.55),
            (4,5,5.16),(4,20,20.44),(5,5,5.55),(5,21,21.05),(6,6,5.97),(6,21,21.55),
            (7,7,7.09),(7,23,22.85),(8,7,7.5),(8,23,22.94),(9,7,7.72),(9,23,22.86),
            (10,8,8.32),(10,23,23.44),(11,7,7.44),(11,22,22.46),(12,7,7.05),(12,22,21.95)
        };

        private static readonly string[] _weekdays = { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };

        private static readonly (int m, int d, string name)[] _solarHolidays =
        {
            (1,1,"元旦"),(2,14,"情人节"),(3,8,"妇女节"),(3,12,"植树节"),(4,1,"愚人节"),
            (5,1,"劳动节"),(5,4,"青年节"),(6,1,"儿童节"),(7,1,"建党节"),(8,1,"建军节"),
            (9,10,"教师节"),(10,1,"国庆节"),(10,31,"万圣节"),(12,25,"圣诞节")
        };

        private static readonly (int m, int d, string name)[] _lunarHolidays =
        {
            (1,1,"春节"),(1,15,"元宵节"),(2,2,"龙抬头"),(5,5,"端午节"),(7,7,"七夕"),
            (7,15,"中元节"),(8,15,"中秋节"),(9,9,"重阳节"),(12,8,"腊八节"),(12,23,"小年")
        };

        // ---------- 农历 ----------
        public static (int, int, int, bool) GetLunarDate(DateTime date)
        {
            // The calendar returns months 1–13 in a leap year, with the leap month taking its own
            // slot in that sequence.
            int year = _lunarCal.GetYear(date);
            int month = _lunarCal.GetMonth(date);
            int day = _lunarCal.GetDayOfMonth(date);
            // Must be tested on the raw index before month is adjusted below, or the leap flag
            // would point at the wrong slot.
            bool isLeapMonth = _lunarCal.IsLeapMonth(year, month);
            int leapMonth = _lunarCal.GetLeapMonth(year);
            // GetLeapMonth gives the slot of the leap month. That slot and every later one shift
            // down by one, so the leap month shares its number with the month before it. Example:
            // if GetLeapMonth returns 3, raw month 3 becomes month 2 with isLeapMonth true, and
            // raw month 4 becomes 3.
            if (leapMonth > 0 && month >= leapMonth)
                month--;
            return (year, month, day, isLeapMonth);
        }

        public static string GetTianGanDiZhi(int lunarYear)
        {
            // The cycle repeats every 60 years. Example: 2024 gives 2020 % 60 = 40, then 40 % 10 =
            // 0 (甲) and 40 % 12 = 4 (辰), so the result is 甲辰.
            int gz = (lunarYear - 4) % 60;
            return _tianGan[gz % 10] + _diZhi[gz % 12];
        }

        public static string GetShengXiao(int lunarYear)
        {
            // Uses the same offset as GetTianGanDiZhi, so 2024 gives 2020 % 12 = 4, which is 龙.
            return _shengXiao[(lunarYear - 4) % 12];
        }

        private static string YearToChinese(int year)
        {
            string s = year.ToString();
            var sb = new StringBuilder();
            // Each digit is written on its own, with no place words, so 2024 becomes 二〇二四.
            foreach (char c in s)
                sb.Append(_cnDigits[c - '0']);
            return sb.ToString();
        }

        public static string FormatLunarDateFull(int year, int month, int day, bool isLeap)
        {
            string leap = isLeap ? "闰" : "";
            return $"{YearToChinese(year)}年{leap}{_lunarMonths[month - 1]}月{_lunarDays[day - 1]}";
        }

        public static string FormatLunarDateSimple(int year, int month, int day, bool isLeap)
        {
            string leap = isLeap ? "闰" : "";
            return $"{year}年{leap}{_lunarMonths[month - 1]}月{_lunarDays[day - 1]}";
        }

        public static string FormatLunarDateNumeric(int year, int month, int day, bool isLeap)
        {
            // A leap month is marked with an R before the zero-padded month, for example
            // 2023-R02-05.
            string leap = isLeap ? "R" : "";
            return $"{year}-{leap}{month:D2}-{day:D2}";
        }

        public static string FormatLunarDateSlash(int year, int month, int day, bool isLeap)
        {
            string leap = isLeap ? "R" : "";
            return $"{year}/{leap}{month}/{day}";
        }

        public static string FormatLunarDateRich(DateTime date)
        {
            var (y, m, d, leap) = GetLunarDate(date);
            string gz = GetTianGanDiZhi(y);
            string sx = GetShengXiao(y);
            return $"{gz}年（{sx}年）{FormatLunarDateFull(y, m, d, leap)}";
        }

        // ---------- 节气 ----------
        public static List<(DateTime date, string name)> GetSolarTermsForYear(int year)
        {
            var result = new List<(DateTime, string)>();
            for (int i = 0; i < 24; i++)
            {
                var (mon, day, c) = _solarTermData[i];
                // Day of the month for term i. Example: 2024 with 立春 (c = 4.63) gives 24 × 0.2422
                // + 4.63 − floor(6) = 4.44, which floors to day 4, so the term falls on February
                // 4.
                double n = (year - 2000) * 0.2422 + c - Math.Floor((year - 2000) / 4.0);
                int offset = (int)Math.Floor(n);
                int d = offset;

                int termYear = year;
                // Only the first entry can move into the next year, and only when its computed day
                // passes 31.
                if (mon == 1 && i >= 0 && i <= 1)
                    termYear = year + (i == 0 && d > 31 ? 1 : 0);

                try
                {
                    // Math.Min caps days past the month's end at the last day. A day below 1 makes
                    // the constructor throw, and the catch then uses day 1 instead.
                    var dt = new DateTime(termYear, mon, Math.Min(d, DateTime.DaysInMonth(termYear, mon)));
                    result.Add((dt, _solarTermNames[i]));
                }
                catch
                {
                    result.Add((new DateTime(termYear, mon, 1), _solarTermNames[i]));
                }
            }
            return result;
        }

        public static string GetSolarTerm(DateTime date)
        {
            foreach (var (d, name) in GetSolarTermsForYear(date.Year))
                if (d.Date == date.Date) return name;

            // The previous year's list is also checked because its entries can land in the
            // following year through termYear.
            foreach (var (d, name) in GetSolarTermsForYear(date.Year - 1))
                if (d.Date == date.Date) return name;

            return "";
        }

        // ---------- 星期 ----------
        public static string GetWeekdayChinese(DateTime date)
        {
            return _weekdays[(int)date.DayOfWeek];
        }

        // ---------- 节假日 ----------
        private static List<string> GetLunarHolidays(DateTime solarDate)
        {
            var holidays = new List<string>();
            var (ly, lm, ld, isLeap) = GetLunarDate(solarDate);

            // Lunar festivals are skipped during a leap month, so a repeated month number does not
            // produce the festival a second time.
            if (!isLeap)
            {
                foreach (var (m, d, name) in _lunarHolidays)
                {
                    if (lm == m && ld == d)
                        holidays.Add(name);
                }
            }

            try
            {
                // New Year's Eve is found as the day before the next lunar 1/1, whatever the
                // length of the twelfth month. If FindLunarDate throws, the catch just leaves 除夕
                // out.
                var nextNewYear = FindLunarDate(ly + 1, 1, 1, false);
                var yearEnd = nextNewYear.AddDays(-1);
                if (solarDate.Date == yearEnd.Date)
                    holidays.Add("除夕");
            }
            catch { }

            return holidays;
        }

        /// <summary>
        /// Checks dates one day at a time, from January 1 of lunarYear − 1 to January 1 of
        /// lunarYear + 2, so a call may examine more than a thousand days. lunarMonth is compared
        /// with the calendar's raw month index, not the adjusted number from GetLunarDate.
        /// </summary>
        private static DateTime FindLunarDate(int lunarYear, int lunarMonth, int lunarDay, bool isLeapMonth)
        {
            int minYear = _lunarCal.MinSupportedDateTime.Year;
            int maxYear = _lunarCal.MaxSupportedDateTime.Year;
            // The start is clamped only by year, so it can fall before the calendar's first
            // supported day. The per-day try/catch skips those dates.
            DateTime start = new DateTime(Math.Max(lunarYear - 1, minYear), 1, 1);
            DateTime end = new DateTime(Math.Min(lunarYear + 2, maxYear), 1, 1);

            for (DateTime d = start; d <= end; d = d.AddDays(1))
            {
                try
                {
                    int y = _lunarCal.GetYear(d);
                    int m = _lunarCal.GetMonth(d);
                    int dd = _lunarCal.GetDayOfMonth(d);
                    bool leap = _lunarCal.IsLeapMonth(y, m);
                    if (y == lunarYear && m == lunarMonth && dd == lunarDay && leap == isLeapMonth)
                        return d;
                }
                catch { }
            }
            // Thrown when no matching date exists in the range. GetLunarHolidays catches it.
            throw new Exception($"无法找到农历 {lunarYear}年{lunarMonth}月{lunarDay}日");
        }

        public static List<string> GetHolidays(DateTime date)
        {
            var holidays = new List<string>();

            foreach (var (m, d, name) in _solarHolidays)
            {
                if (date.Month == m && date.Day == d)
                    holidays.Add(name);
            }

            // Solar festivals come first, then lunar ones, and both can appear on the same day.
            holidays.AddRange(GetLunarHolidays(date));
            return holidays;
        }

        public static bool IsHoliday(DateTime date)
        {
            return GetHolidays(date).Count > 0;
        }

        /// <summary>
        /// 获取完整的日期信息，方便脚本使用
        /// </summary>
        public static DateInfo GetDateInfo(DateTime date)
        {
            // Each helper below recomputes the lunar date on its own, and GetSolarTerm builds up
            // to two 24-entry term lists.
            var (ly, lm, ld, leap) = GetLunarDate(date);
            var holidays = GetHolidays(date);
            string solarTerm = GetSolarTerm(date);

            return new DateInfo
            {
                SolarDate = date,
                SolarDateStr = date.ToString("yyyy-MM-dd"),
                LunarYear = ly,
                LunarMonth = lm,
                LunarDay = ld,
                IsLeapMonth = leap,
                LunarDateFull = FormatLunarDateFull(ly, lm, ld, leap),
                LunarDateSimple = FormatLunarDateSimple(ly, lm, ld, leap),
                TianGanDiZhi = GetTianGanDiZhi(ly),
                ShengXiao = GetShengXiao(ly),
                Weekday = GetWeekdayChinese(date),
                SolarTerm = solarTerm,
                Holidays = holidays
            };
        }

        /// <summary>
        /// Holds the results of GetDateInfo. LunarMonth uses the adjusted 1–12 numbering, and
        /// SolarTerm is an empty string on days that are not a solar term.
        /// </summary>
        public class DateInfo
        {
            public DateTime SolarDate;
            public string SolarDateStr;
            public int LunarYear;
            public int LunarMonth;
            public int LunarDay;
            public bool IsLeapMonth;
            public string LunarDateFull;
            public string LunarDateSimple;
            public string TianGanDiZhi;
            public string ShengXiao;
            public string Weekday;
            public string SolarTerm;
            public List<string> Holidays;
        }
    }
}
