using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarviTor.Utilities.DataProcessing
{
    /// <summary>
    /// Angle range coercion, averaging and unit conversion helpers.
    /// </summary>
    public static class Angles
    {
        public static double DegToRadScalar { get; } = Math.PI / 180d;
        public static double RadToDegScalar { get; } = 180d / Math.PI;
        private const double s_TwoPI = Math.PI * 2d;

        /// <summary>
        /// Ensure that the given angle is in the range [-180; 180)
        /// </summary>
        /// <param name="angle">Angle to clamp in degrees.</param>
        /// <returns>Angle in degrees, in the range [-180; 180)</returns>
        public static double CoerceAngleTo180(double angle)
        {
            // This makes only one 360 shift, so input must be within (-540, 540). At exactly -180
            // the value stays -180, so the output range is really [-180, 180].
            if (Math.Abs(angle) > 180d)
                angle -= Math.Sign(angle) * 360d;

            return angle;
        }
        public static double CoerceAngleToPlusMinusPI(double angle)
        {
            // Same single-wrap rule as above, in radians. Input must be within (-3π, 3π).
            if (Math.Abs(angle) > Math.PI)
                angle -= Math.Sign(angle) * s_TwoPI;

            return angle;
        }

        /// <summary>
        /// Finds an average of a set of angles when the angles wrap at +-180 degrees. This method should not be used when angles are from a wider range +-360 etc.
        /// Unpredictable behaviour may result.
        /// </summary>
        /// <param name="angles">Angles which wrap at +-180.</param>
        /// <param name="average">Output average angle</param>
        /// <param name="errorMessage">Error message if calculation fails.</param>
        /// <returns>True if average is computed.</returns>
        public static bool AverageAnglesInPlusMinus180(IEnumerable<double> angles, out double average, out string errorMessage)
        {
            average = 0;
            errorMessage = "";
            if (angles == null || angles.Count() < 1)
            {
                errorMessage = "No angle data to average.";
                return false;
            }

            // Signs that are mixed with a mean magnitude above 90 suggest the values straddle
            // ±180. Example: 170 and -170 become 170 and 190, which average to 180, not 0.
            int numPositive = angles.Count(x => x >= 0);
            if (numPositive > 0 && numPositive < angles.Count())
            {
                if (angles.Average(x => Math.Abs(x)) > 90)
                {
                    //Need to diff across the +-180 deg transition. 
                    //Add 360 to the negative angles.
                    angles = angles.Select(x => x < 0 ? x + 360 : x).ToList();
                }
            }

            // The result may be above 180 after the shift. It is not wrapped back.
            average = angles.Average();
            return true;
        }

        /// <summary>
        /// Convert a string in format dd.mmss[ss] to decimal degrees.
        /// </summary>
        /// <param name="degMinSec">Input angle in deg.minsec format</param>
        /// <param name="decimalDegrees">Output angle in decimal degress</param>
        /// <returns>True if conversion is successful</returns>
        public static bool DegMinSecToDecimalDegrees(string degMinSec, out double decimalDegrees)
        {
            // -1 is only a placeholder. Check the return value, not the output.
            decimalDegrees = -1;

            // Throws on a null string. With no dot, the whole string is parsed as decimal degrees.
            int dotIndex = degMinSec.IndexOf('.');

            if (dotIndex < 0)
                return double.TryParse(degMinSec, out decimalDegrees);

            int wholeDegrees;
            if (!int.TryParse(degMinSec.Substring(0, dotIndex), out wholeDegrees))
                return false;

            decimal decDegrees = wholeDegrees;

            if (degMinSec.Length <= dotIndex + 1)
            {
                decimalDegrees = (double)decDegrees;
                return true;
            }

            // A single minute digit is tens of minutes, as a single seconds digit is tens of
            // seconds below. Example: "12.3" gives 12 + 30/60.
            int remainingMinuteDigits = 1;
            if (degMinSec.Length > dotIndex + 2)
            {
                remainingMinuteDigits = 2;
            }

            int minutes;
            if (!int.TryParse(degMinSec.Substring(dotIndex + 1, remainingMinuteDigits).PadRight(2, '0'), out minutes))
                return false;

            // Minutes and seconds take the sign of the degrees, so "-12.30" gives -12.5.
            decimal sign = degMinSec.StartsWith("-") ? -1 : 1;
            decDegrees += sign * minutes * s_AngleMinutesScalor;

            if (degMinSec.Length <= dotIndex + 3)
            {
                decimalDegrees = (double)decDegrees;
                return true;
            }

            //Add a '.' 2 digits from the start to make it a valid decimal
            string seconds = degMinSec.Remove(0, dotIndex + 3);

            // A single seconds digit is padded to tens of seconds. Example: "12.3045" gives 04
            // minutes and "5" becomes "50" seconds.
            if (seconds.Length < 2)
            {
                seconds = seconds.Insert(1, "0");
            }

            decimal remainingSeconds;
            // Digits after the first two seconds digits become fractional seconds. Example: "1234"
            // gives 12.34.
            if (!decimal.TryParse(seconds.Insert(2, "."), NumberStyles.Number, CultureInfo.InvariantCulture, out remainingSeconds))
                return false;

            decDegrees += sign * remainingSeconds * s_AngleSecondsScalor;
            decimalDegrees = (double)decDegrees;

            return true;
        }

        public static double DegToRad(double degrees)
        {
            return degrees * DegToRadScalar;
        }

        public static double RadToDeg(double radians)
        {
            return radians * RadToDegScalar;
        }

        /// <summary>
        /// These are 1/60 and 1/3600 rounded to fit a decimal.
        /// </summary>
        private const decimal s_AngleMinutesScalor = 0.0166666666666667m;
        private const decimal s_AngleSecondsScalor = 0.000277777777777778m;
    }
}
