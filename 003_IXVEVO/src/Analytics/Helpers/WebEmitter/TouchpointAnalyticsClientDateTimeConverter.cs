/*
 * A Json.NET ISO date converter preset to the invariant culture. Unless another pattern is passed,
 * it writes year, month and day, a literal T, then 24-hour time, with no separators or zone.
 */
using System.Globalization;
using Newtonsoft.Json.Converters;

namespace IXVEVO.Analytics.Helpers.WebEmitter
{
    internal class TouchpointAnalyticsClientDateTimeConverter : IsoDateTimeConverter
    {
        private static string DATE_FORMAT = "yyyyMMdd'T'HHmmss";

        public TouchpointAnalyticsClientDateTimeConverter()
        {
            DateTimeFormat = DATE_FORMAT;
            Culture = CultureInfo.InvariantCulture;
        }

        public TouchpointAnalyticsClientDateTimeConverter(string dateFormat)
        {
            DateTimeFormat = dateFormat;
            Culture = CultureInfo.InvariantCulture;
        }
    }
}
