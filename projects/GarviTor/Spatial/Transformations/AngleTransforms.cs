using MathNet.Spatial.Euclidean;

namespace GarviTor.Spatial.Transformations
{
    public static class AngleTransforms
    {
        /// <summary>
        /// Returns the angle between two points in degrees
        /// </summary>
        /// <param name="point1">The first point to calculate the angle for</param>
        /// <param name="point2">The second point to calculate the angle for</param>
        /// <returns>The angle between the two points</returns>
        public static double AngleBetweenPoints(this GeoXYZDataPoint point1, GeoXYZDataPoint point2)
        {
            // AngleTo returns an angle between 0 and 180 degrees; a zero-length point gives an
            // undefined angle.
            var v1 = new Vector3D(point1.X, point1.Y, point1.Z);
            var v2 = new Vector3D(point2.X, point2.Y, point2.Z);

            return v1.AngleTo(v2).Degrees;
        }
    }
}
