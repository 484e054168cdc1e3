using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace POSLib
{
    public static class PosUtils
    {
        /// <summary>
        /// The folder of the program's files, ending with '\'.
        /// </summary>
        public static string GetInstallDir()
        {
            return Path.GetDirectoryName(new Uri(typeof(PosUtils).Assembly.CodeBase).LocalPath) + "\\";
        }

        public static int DaysBetween(DateTime from, DateTime to)
        {
            return (to.Date - from.Date).Days;
        }

        /// <summary>
        /// Replaces the characters that a Windows file name cannot hold.
        /// </summary>
        public static string CleanFileName(string name, char replace = '_')
        {
            char[] invalid = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|".ToCharArray()).ToArray();
            return new string(name.Select(c => invalid.Contains(c) || c < ' ' ? replace : c).ToArray());
        }

        public static int GetIso8601WeekOfYear(this DateTime time)
        {
            // The ISO week is the week of the Thursday of the same week.
            DayOfWeek day = CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(time);
            if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
            {
                time = time.AddDays(3);
            }
            return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(time, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
    }
}
