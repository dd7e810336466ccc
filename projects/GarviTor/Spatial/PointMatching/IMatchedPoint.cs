using GarviTor.Spatial.DataStructures;

namespace GarviTor.Spatial.PointMatching
{
    /// <summary>
    /// Defines a pair of points that have been matched together
    /// </summary>
    public interface IMatchedPoint
    {
        /// <summary>
        /// Gets the reference point
        /// </summary>
        GeoXYZDataPoint ReferencePoint { get; }

        /// <summary>
        /// Gets the matched point
        /// </summary>
        GeoXYZDataPoint ComparisonPoint { get; }
    }
}
