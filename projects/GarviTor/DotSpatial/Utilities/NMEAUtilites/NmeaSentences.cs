using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GarviTor.Spatial;

namespace GarviTor.DotSpatial.Utilities.NMEAUtilites
{
    /// <summary>
    /// Reads and writes the NMEA 0183 GGA (fix) and GST (error statistics) sentences. Times are
    /// seconds of the UTC day; a sentence that cannot be read, fails its checksum or has no fix
    /// gives null.
    /// </summary>
    public static class NmeaSentences
    {
        private const int s_GgaFieldCount = 15;
        private const int s_GstFieldCount = 9;
        private const double s_SecondsInADay = 86400;

        public static bool HasGgaId(string line) => HasId(line, "GGA");

        public static bool HasGstId(string line) => HasId(line, "GST");

        public static bool HasGgaData(string filePath) => FileHasLine(filePath, HasGgaId);

        public static bool HasGstData(string filePath) => FileHasLine(filePath, HasGstId);

        /// <summary>
        /// The fix with its HDOP. The altitude is the one above mean sea level, plus the geoid
        /// separation when asked for (giving the ellipsoidal height), plus the additional offset.
        /// </summary>
        public static Tuple<TimedGeoLLADataPoint, double> PositionAndHdopFromGgaSentence(string sentence, bool addGeoidSeparation, double additionalGeoidOffset)
        {
            var fields = Fields(sentence, "GGA", s_GgaFieldCount);
            if (fields == null || fields[6] == "0")
                return null;
            if (!TryTime(fields[1], out var time) || !TryAngle(fields[2], fields[3], 2, "N", "S", out var latitude) ||
                !TryAngle(fields[4], fields[5], 3, "E", "W", out var longitude) || !TryNumber(fields[8], out var hdop) ||
                !TryNumber(fields[9], out var altitude))
                return null;
            if (addGeoidSeparation)
            {
                if (!TryNumber(fields[11], out var separation))
                    return null;
                altitude += separation;
            }
            return Tuple.Create(new TimedGeoLLADataPoint(latitude, longitude, altitude + additionalGeoidOffset, time), hdop);
        }

        /// <summary>
        /// The standard deviations of latitude, longitude and altitude error, in metres.
        /// </summary>
        public static TimedGeoLLADataPoint StandardDeviationsFromGstSentence(string sentence)
        {
            var fields = Fields(sentence, "GST", s_GstFieldCount);
            if (fields == null || !TryTime(fields[1], out var time) || !TryNumber(fields[6], out var latitude) ||
                !TryNumber(fields[7], out var longitude) || !TryNumber(fields[8].Split('*')[0], out var altitude))
                return null;
            return new TimedGeoLLADataPoint(latitude, longitude, altitude, time);
        }

        /// <summary>
        /// A $GPGGA sentence for each position and time (seconds of the day).
        /// </summary>
        public static bool CreateGPGGAFromLLAT(List<GeoLLADataPoint> llaPoints, List<double> times, out List<string> sentences, out string errorMessage)
        {
            sentences = null;
            errorMessage = "";
            if (llaPoints == null || times == null || llaPoints.Count != times.Count)
            {
                errorMessage = "Cannot create GGA sentences: positions and times do not match.";
                return false;
            }
            sentences = llaPoints.Zip(times, (lla, time) =>
            {
                // Rounded to whole milliseconds before the split, so no time is written as 60 s.
                var rounded = Math.Round(time * 1000) / 1000;
                var day = ((rounded % s_SecondsInADay) + s_SecondsInADay) % s_SecondsInADay;
                var hours = (int)(day / 3600);
                var minutes = (int)(day % 3600 / 60);
                var body = string.Format(CultureInfo.InvariantCulture, "GPGGA,{0:00}{1:00}{2:00.000},{3},{4},{5},{6},1,00,0.0,{7:0.000},M,0.0,M,,",
                    hours, minutes, day % 60, FormatAngle(Math.Abs(lla.Latitude), 2), lla.Latitude < 0 ? "S" : "N",
                    FormatAngle(Math.Abs(lla.Longitude), 3), lla.Longitude < 0 ? "W" : "E", lla.Altitude);
                return $"${body}*{Checksum(body):X2}";
            }).ToList();
            return true;
        }

        private static bool HasId(string line, string id)
        {
            var trimmed = line?.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed[0] != '$')
                return false;
            var address = trimmed.Split(',')[0];
            return address.Length == 6 && address.EndsWith(id, StringComparison.Ordinal);
        }

        private static bool FileHasLine(string filePath, Func<string, bool> isWanted)
        {
            try
            {
                return File.ReadLines(filePath).Any(isWanted);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The comma-separated fields of a sentence with the id, or null if it is not one, has too
        /// few fields or fails its checksum.
        /// </summary>
        private static string[] Fields(string sentence, string id, int fieldCount)
        {
            if (!HasId(sentence, id))
                return null;
            var body = sentence.Trim().Substring(1);
            var star = body.IndexOf('*');
            if (star >= 0)
            {
                if (!int.TryParse(body.Substring(star + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var checksum) ||
                    checksum != Checksum(body.Substring(0, star)))
                    return null;
                body = body.Substring(0, star);
            }
            var fields = body.Split(',');
            return fields.Length < fieldCount ? null : fields;
        }

        private static int Checksum(string body) => Encoding.ASCII.GetBytes(body).Aggregate(0, (sum, b) => sum ^ b);

        private static bool TryNumber(string field, out double value) =>
            double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// hhmmss.ss as seconds of the day.
        /// </summary>
        private static bool TryTime(string field, out double seconds)
        {
            seconds = 0;
            if (field.Length < 6 || !int.TryParse(field.Substring(0, 2), out var hours) || !int.TryParse(field.Substring(2, 2), out var minutes) ||
                !TryNumber(field.Substring(4), out var secs))
                return false;
            seconds = hours * 3600 + minutes * 60 + secs;
            return true;
        }

        /// <summary>
        /// (d)ddmm.mmmm with its hemisphere letter as signed decimal degrees.
        /// </summary>
        private static bool TryAngle(string field, string hemisphere, int degreeDigits, string positive, string negative, out double degrees)
        {
            degrees = 0;
            if (field.Length <= degreeDigits || !int.TryParse(field.Substring(0, degreeDigits), out var whole) ||
                !TryNumber(field.Substring(degreeDigits), out var minutes) || (hemisphere != positive && hemisphere != negative))
                return false;
            degrees = (whole + minutes / 60.0) * (hemisphere == negative ? -1 : 1);
            return true;
        }

        private static string FormatAngle(double degrees, int degreeDigits)
        {
            var whole = (int)degrees;
            var minutes = (degrees - whole) * 60;
            if (Math.Round(minutes, 6) >= 60)
            {
                whole++;
                minutes = 0;
            }
            return whole.ToString(new string('0', degreeDigits), CultureInfo.InvariantCulture) + minutes.ToString("00.000000", CultureInfo.InvariantCulture);
        }
    }
}
