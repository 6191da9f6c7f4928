/*
 * Parses date strings in several layouts into UTC DateTime values and formats them back as text.
 * TryParseToUtc tries KnownDateFormats in order with exact, culture-invariant parsing. It falls
 * back to a general parse and returns DateTime.MinValue when nothing fits. GetDatetime wraps it
 * for object inputs.
 */
using System;
using System.Globalization;

namespace IXVEVO.Notifications.Library
{
    internal static class DateHelper
    {
        /// <summary>
        /// Order matters because the first format that fits wins. Slash-separated dates are read
        /// month-first by "M/d/yyyy" before any day-first layout is tried.
        /// </summary>
        private static readonly string[] KnownDateFormats = new[]
        {
            "o",
            "yyyy-MM-ddTHH:mm:ssZ",            // ISO 8601 UTC (REST APIs)
            "yyyy-MM-dd HH:mm:ss",
            "dd-MM-yyyy HH:mm:ss",
            "MM/dd/yyyy HH:mm:ss",
            "M/d/yyyy",
            "dd-MM-yyyy",
            "yyyy-MM-dd",
            "M/d/yyyy h:mm:ss tt",
            "dd/MM/yyyy h:mm:ss tt"
        };

        //Convert to UTC time using ToUniversalTime()
        internal static DateTime TryParseToUtc(string input)
        {
            DateTime outputDateTime = DateTime.MinValue;

            foreach (var format in KnownDateFormats)
            {
                // 1. Preferred: timezone-safe, culture-invariant
                if (DateTime.TryParseExact(input, format, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out outputDateTime))
                {
                    // AssumeUniversal treats input without a zone as UTC, and AdjustToUniversal
                    // returns Kind Utc. Input that carries an offset is converted to UTC.
                    return outputDateTime;
                }

                // 2. Fallback: interpret as Local and convert to UTC (legacy inputs)
                if (DateTime.TryParseExact(input, format, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out DateTime localParsed))
                {
                    outputDateTime = localParsed.ToUniversalTime();
                    return outputDateTime;
                }
            }

            // Fallback: try anything
            if (DateTime.TryParse(input, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out DateTime fallback))
            {
                outputDateTime = fallback.ToUniversalTime();
                return outputDateTime;
            }

            // MinValue marks failure, and GetDatetime formats it like any other value.
            return DateTime.MinValue;
        }

        //Convert the string Date value to Date time Value
        internal static string GetDatetime(object dtInput)
        {
            if (dtInput == null)
            {
                // A null input gives an empty string, while an unparsable one gives the formatted
                // MinValue.
                return string.Empty;
            }

            // Convert.ToString formats with the current culture, so the text layout differs
            // between machines.
            return Convert.ToString(TryParseToUtc(dtInput.ToString()));
        }
    }
}
