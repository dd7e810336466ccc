using System;

namespace GarviTor.Spatial
{
	public static class GeoXYZDataPointExtensions
	{
		/// <summary>
		/// Distances from the specified point.
		/// </summary>
		/// <returns>The distance from the other point.</returns>
		/// <param name="pointA">The first point</param>
		/// <param name="pointB">The second point</param>
		public static double DistanceFrom(this GeoXYZDataPoint pointA, GeoXYZDataPoint pointB)
		{
			// Only pointB is checked. A null pointA fails with NullReferenceException when its
			// coordinates are read.
			if (pointB == null)
				throw new ArgumentNullException(nameof(pointB));

			var x = pointA.X - pointB.X;
			var y = pointA.Y - pointB.Y;
			var z = pointA.Z - pointB.Z;
			// Straight-line distance: (0, 0, 0) to (1, 2, 2) is 3.
			return Math.Sqrt(x * x + y * y + z * z);
		}

		/// <summary>
		/// Distances from the specified point in the xy plane.
		/// </summary>
		/// <returns>The distance from the other point.</returns>
		/// <param name="pointA">The first point</param>
		/// <param name="pointB">The second point</param>
		public static double XYDistanceFrom(this GeoXYZDataPoint pointA, GeoXYZDataPoint pointB)
		{
			if (pointB == null)
				throw new ArgumentNullException(nameof(pointB));

			var x = pointA.X - pointB.X;
			var y = pointA.Y - pointB.Y;
			// Z is ignored: (0, 0, 5) to (3, 4, 0) is 5.
			return Math.Sqrt(x * x + y * y);
		}
	}
}
