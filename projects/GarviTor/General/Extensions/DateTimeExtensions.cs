using System;

namespace GarviTor.General.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The time since start, e.g. "Elapsed time: 00:01:02.345".
        /// </summary>
        public static string FormatProcessingTime(this DateTime start, string label = "Processing time")
        {
            return $@"{label}: {DateTime.Now - start:hh\:mm\:ss\.fff}";
        }
    }
}
