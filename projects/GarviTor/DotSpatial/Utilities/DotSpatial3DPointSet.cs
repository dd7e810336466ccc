/*
 * Turns an array of geographic points into flat coordinate arrays with value equality. XY
 * interleaves each point's longitude then latitude, Z holds the altitudes in the same order, and
 * PointCount records how many points there are. Equals and GetHashCode both cover the count and
 * the contents of both arrays, so equal sets hash alike.
 */
namespace GarviTor.DotSpatial.Utilities
{
    using System;
    using System.Linq;

    using GarviTor.Spatial;

    public class DotSpatial3DPointSet
    {
        public double[] XY { get; set; }
        public double[] Z { get; set; }
        public int PointCount { get; set; }

        public DotSpatial3DPointSet(GeoLLADataPoint[] llaDataPoints)
        {
			// Null and empty input both give a count of 0 with XY and Z left null, so such sets
			// compare equal.
			if (llaDataPoints == null || llaDataPoints.Length < 1)
			{
				this.PointCount = 0;
				return;
			}

			this.PointCount = llaDataPoints.Length;
			// For points (1, 2) and (3, 4) as longitude, latitude, XY becomes [1, 2, 3, 4].
			this.XY = llaDataPoints.SelectMany(x => new double[] { x.Longitude, x.Latitude }).ToArray();
			this.Z = llaDataPoints.SelectMany(x => new double[] { x.Altitude }).ToArray();
		}

        public bool Equals(DotSpatial3DPointSet other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return this.PointCount == other.PointCount && 
                   SequencesEqual(this.XY, other.XY) &&
                   SequencesEqual(this.Z, other.Z);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as DotSpatial3DPointSet);
        }

        public override int GetHashCode()
        {
            return unchecked(((17 * 23 + this.PointCount.GetHashCode()) * 23 + SequenceHashCode(this.XY)) * 23 + SequenceHashCode(this.Z));
        }

        private static bool SequencesEqual(double[] first, double[] second)
        {
            if (first == null || second == null)
            {
                // True only when both arrays are null.
                return first == second;
            }

            return first.SequenceEqual(second);
        }

        private static int SequenceHashCode(double[] values)
        {
            if (values == null)
            {
                return 0;
            }

            int hash = 17;
            foreach (double value in values)
            {
                // Order matters, so [1, 2] and [2, 1] generally hash differently.
                hash = unchecked(hash * 23 + value.GetHashCode());
            }

            return hash;
        }
    }
}
