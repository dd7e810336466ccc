using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarviTor.Spatial
{
    /// <summary>
    /// Straightforward class that represents a 3D bounding box
    /// </summary>
    public class ThreeDRange
    {
        #region Properties

        /// <summary>
        /// The minimum X value in the bounding box
        /// </summary>
        public double XMin { get; set; }
        /// <summary>
        /// The maximum X value in the bounding box
        /// </summary>
        public double XMax { get; set; }
        /// <summary>
        /// The minimum Y value in the bounding box
        /// </summary>
        public double YMin { get; set; }
        /// <summary>
        /// The maximum Y value in the bounding box
        /// </summary>
        public double YMax { get; set; }
        /// <summary>
        /// The minimum Z value in the bounding box
        /// </summary>
        public double ZMin { get; set; }
        /// <summary>
        /// The maximum Z value in the bounding box
        /// </summary>
        public double ZMax { get; set; }

        #endregion

        public ThreeDRange(double xMin, double xMax, double yMin, double yMax, double zMin, double zMax)
        {
            XMin = xMin;
            XMax = xMax;
            YMin = yMin;
            YMax = yMax;
            ZMin = zMin;
            ZMax = zMax;
        }

        /// <summary>
        /// The empty range starts inverted, min at double.MaxValue and max at double.MinValue, so
        /// the first real point replaces every bound; until then IsPointWithinExtents is false for
        /// every point.
        /// </summary>
        public ThreeDRange() : this(double.MaxValue, double.MinValue, double.MaxValue, double.MinValue, double.MaxValue, double.MinValue)
        {
        }

        #region Creators

        /// <summary>
        /// Throws on an empty sequence because First() needs one element; enumerates the sequence
        /// twice, so a lazy source is evaluated twice.
        /// </summary>
        public static ThreeDRange Create<T>(IEnumerable<T> points) where T : IBasePoint
        {
            var firstPoint = points.First();

            var bb = new ThreeDRange(firstPoint.X, firstPoint.X, firstPoint.Y, firstPoint.Y, firstPoint.Z, firstPoint.Z);
            foreach (var p in points)
            {
                bb.UpdateExtents(p.X, p.Y, p.Z);
            }      

            return bb;
        }

        public static ThreeDRange Create(double[] xValues, double[] yValues, double[] zValues)
        {
            //assumes xyz arrays are the same length as each other
            var bb = new ThreeDRange(xValues[0], xValues[0], yValues[0], yValues[0], zValues[0], zValues[0]);
            for (var i = 0; i < xValues.Length; i++)
            {
                bb.UpdateExtents(xValues[i], yValues[i], zValues[i]);
            }
            return bb;
        }

        /// <summary>
        /// Only the listed indices are considered; indicesToUse must hold at least one index and
        /// every index must be valid for all three arrays.
        /// </summary>
        public static ThreeDRange Create(double[] xValues, double[] yValues, double[] zValues, int[] indicesToUse)
        {
            //assumes xyz arrays are the same length as each other
            var index = indicesToUse[0];
            var bb = new ThreeDRange(xValues[index], xValues[index], yValues[index], yValues[index], zValues[index], zValues[index]);
            for (var i = 0; i < indicesToUse.Length; i++)
            {
                index = indicesToUse[i];
                bb.UpdateExtents(xValues[index], yValues[index], zValues[index]);
            }
            return bb;
        }

        public static ThreeDRange CreateCombinedExtents<T>(IEnumerable<T> cloudA, IEnumerable<T> cloudB) where T : IBasePoint
        {
            var toModifyExtents = Create(cloudA);
            var byExtents = Create(cloudB);

            return CreateCombinedExtents(toModifyExtents, byExtents);
        }

        /// <summary>
        /// Union of two ranges; for example X of [0,5] and [3,9] gives [0,9].
        /// </summary>
        public static ThreeDRange CreateCombinedExtents(ThreeDRange cloudAExtents, ThreeDRange cloudBExtents)
        {
            return new ThreeDRange(Math.Min(cloudAExtents.XMin, cloudBExtents.XMin),
                Math.Max(cloudAExtents.XMax, cloudBExtents.XMax),
                Math.Min(cloudAExtents.YMin, cloudBExtents.YMin),
                Math.Max(cloudAExtents.YMax, cloudBExtents.YMax),
                Math.Min(cloudAExtents.ZMin, cloudBExtents.ZMin),
                Math.Max(cloudAExtents.ZMax, cloudBExtents.ZMax));
        }

        #endregion
       

        #region general

        /// <summary>
        /// Each bound is checked on its own, so on the inverted empty range the first point sets
        /// both the min and the max.
        /// </summary>
        public void UpdateExtents(double x, double y, double z)
        {
            if (x < XMin)
            {
                XMin = x;
            }
            if (x > XMax)
            {
                XMax = x;
            }
            if (y < YMin)
            {
                YMin = y;
            }
            if (y > YMax)
            {
                YMax = y;
            }
            if (z < ZMin)
            {
                ZMin = z;
            }
            if (z > ZMax)
            {
                ZMax = z;
            }
        }

        /// <summary>
        /// Default number formatting uses the current culture, so with a comma decimal separator
        /// the six values cannot be split on commas.
        /// </summary>
        public override string ToString()
        {
            return String.Join(",",
                XMin,
                XMax,
                YMin,
                YMax,
                ZMin,
                ZMax);
        }

        public string ToString(string format)
        {
            return String.Join(", ",
                XMin.ToString(format),
                XMax.ToString(format),
                YMin.ToString(format),
                YMax.ToString(format),
                ZMin.ToString(format),
                ZMax.ToString(format));
        }

        public bool IsPointWithinExtents(double x, double y, double z)
        {
            return (x >= XMin && x <= XMax &&
                    y >= YMin && y <= YMax &&
                    z >= ZMin && z <= ZMax);
        }

        /// <summary>
        /// Returns null when the text does not match or any bound fails double.Parse, which uses
        /// the invariant culture; the lazy groups take the first bracketed triple found anywhere in
        /// the string.
        /// </summary>
        public static ThreeDRange FromPipelineString(string pipelineString)
        {
            var  boundsRegex = new Regex(@"\(\[(.+?),(.+?)\],\[(.+?),(.+?)\],\[(.+?),(.+?)\]\)");
            //([-10000000.00,10000000.00],[-10000000.00,10000000.00],[-10000000.00,10000000.00])
            ThreeDRange result = null;
            try
            {
                var boundsMatch = boundsRegex.Match(pipelineString);
                if (boundsMatch.Success)
                {
                    result = new ThreeDRange(double.Parse(boundsMatch.Groups[1].Value, CultureInfo.InvariantCulture),
                        double.Parse(boundsMatch.Groups[2].Value, CultureInfo.InvariantCulture),
                        double.Parse(boundsMatch.Groups[3].Value, CultureInfo.InvariantCulture),
                        double.Parse(boundsMatch.Groups[4].Value, CultureInfo.InvariantCulture),
                        double.Parse(boundsMatch.Groups[5].Value, CultureInfo.InvariantCulture),
                        double.Parse(boundsMatch.Groups[6].Value, CultureInfo.InvariantCulture));
                }
            }
            catch
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Widest possible range, the reverse of the empty range built by the parameterless
        /// constructor, so every finite point lies within it.
        /// </summary>
        public static ThreeDRange SetUnlimited()
        {
            return new ThreeDRange(double.MinValue, double.MaxValue, double.MinValue, double.MaxValue,
                double.MinValue, double.MaxValue);
        }

        #endregion
    }

    public static class ThreeDRangeExtensions
    {
        /// <summary>
        /// Produces the bracketed layout that FromPipelineString reads, with invariant-culture
        /// number formatting, so a round trip does not depend on the culture.
        /// </summary>
        public static string ToPipelineString(this ThreeDRange extents)
        {
            return FormattableString.Invariant($"([{extents.XMin},{extents.XMax}],[{extents.YMin},{extents.YMax}],[{extents.ZMin},{extents.ZMax}])");
        }
    }
}
