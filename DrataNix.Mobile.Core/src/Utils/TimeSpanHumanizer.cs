using System;
using System.Collections.Generic;

namespace DrataNix.Mobile.Core.Utils
{
    public static class TimeSpanHumanizer
    {
        /// <summary>
        /// Describes a time span in words, e.g. "5 minutes", "1 hour 20 minutes", "2 d 3 h"
        /// </summary>
        /// <param name="timeSpan">The time span to describe</param>
        /// <param name="abbreviated">Short unit names (d, h, min)</param>
        /// <param name="twoUnits">Adds the next smaller unit, when it is not zero</param>
        public static string HumanizeTimespan(this TimeSpan timeSpan, bool abbreviated = false, bool twoUnits = false)
        {
            // Days use TotalDays truncated, so long spans stay in days, e.g. 40 days 3 hours gives
            // "40 days".
            var units = new[]
            {
                new KeyValuePair<int, string>((int)timeSpan.TotalDays, abbreviated ? "d" : "day"),
                new KeyValuePair<int, string>(timeSpan.Hours, abbreviated ? "h" : "hour"),
                new KeyValuePair<int, string>(timeSpan.Minutes, abbreviated ? "min" : "minute")
            };

            // Only the first non-zero unit is shown, plus the next one when twoUnits is set. For
            // example, 1 day 0 h 30 min gives "1 day", because the unit right after days is zero.
            // A negative span has no positive unit and falls to the default text.
            var first = Array.FindIndex(units, u => u.Key > 0);
            if (first == -1)
            {
                return abbreviated ? "0 min" : "a few seconds";
            }

            var result = FormatUnit(units[first], abbreviated);
            if (twoUnits && first + 1 < units.Length && units[first + 1].Key > 0)
            {
                result += " " + FormatUnit(units[first + 1], abbreviated);
            }

            return result;
        }

        private static string FormatUnit(KeyValuePair<int, string> unit, bool abbreviated)
        {
            // Abbreviated units never take a plural "s", e.g. "2 d 3 h", but "1 hour 20 minutes"
            // in full.
            return $"{unit.Key} {unit.Value}{(abbreviated || unit.Key == 1 ? "" : "s")}";
        }
    }
}
