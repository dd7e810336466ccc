/*
 * Converts between WGS 84 latitude and longitude and a projected system chosen by
 * ProjectionTypeInformation.GetProjection, with a ProjNET transform built afresh on each call.
 * Both directions go through GetTransform, which also gives the metres per projected unit. Forward
 * results are scaled into metres. The inverse takes x and y in the system's own units and scales
 * only the altitude. GetConversionFromMetres returns the reciprocal of that factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarviTor.Spatial;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace GarviTor.DotSpatial.Utilities.Projections
{
    /// <summary>
    /// Projects WGS 1984 latitude, longitude and altitude to the coordinate systems of
    /// ProjectionTypeInformation and back; ProjNET does the maths.
    /// </summary>
    public static class Projecting
    {
        /// <summary>
        /// Projected points in metres, with the altitude kept as the z value.
        /// </summary>
        public static bool ProjectFromLatLonAlt(DotSpatial3DPointSet llaPoints, string coordSystem, string coordZone, int epsgCode,
            out IEnumerable<GeoXYZDataPoint> xyzPoints, out string errorMessage)
        {
            xyzPoints = null;
            // The transform is built before the empty check, so a bad system or zone is reported
            // even when there are no points.
            if (!GetTransform(coordSystem, coordZone, epsgCode, out var transform, out var metresPerUnit, out errorMessage))
                return false;
            if (llaPoints == null || llaPoints.PointCount < 1)
            {
                errorMessage = "No latitude, longitude and altitude points to project.";
                return false;
            }
            var points = new List<GeoXYZDataPoint>(llaPoints.PointCount);
            for (int i = 0; i < llaPoints.PointCount; i++)
            {
                // The transform takes longitude then latitude, the order the inverse returns, so
                // XY is read as interleaved pairs: point i's longitude at 2i and its latitude at
                // 2i+1.
                var (x, y) = transform.Transform(llaPoints.XY[2 * i], llaPoints.XY[2 * i + 1]);
                // The projected x and y are scaled to metres; for a metre-based system the factor
                // is 1. Altitude is copied unchanged.
                points.Add(new GeoXYZDataPoint(x * metresPerUnit, y * metresPerUnit, llaPoints.Z[i]));
            }
            xyzPoints = points;
            return true;
        }

        /// <summary>
        /// Latitude, longitude and altitude (in metres) of points given in the system's units.
        /// </summary>
        public static bool ProjectToLatLonAlt(IEnumerable<GeoXYZDataPoint> xyzPoints, string coordSystem, string coordZone, int epsgCode,
            out IEnumerable<GeoLLADataPoint> llaPoints, out string errorMessage)
        {
            llaPoints = null;
            if (!GetTransform(coordSystem, coordZone, epsgCode, out var transform, out var metresPerUnit, out errorMessage))
                return false;
            // The inverse of the same WGS 84 to projection transform maps projected x and y back
            // to longitude and latitude.
            var inverse = transform.Inverse();
            // ToList runs the conversion at once; a null xyzPoints throws ArgumentNullException
            // here rather than giving false.
            llaPoints = xyzPoints.Select(p =>
            {
                var (longitude, latitude) = inverse.Transform(p.X, p.Y);
                // X and Y go to the inverse in system units, but Z is scaled so the altitude comes
                // out in metres.
                return new GeoLLADataPoint(latitude, longitude, p.Z * metresPerUnit);
            }).ToList();
            return true;
        }

        /// <summary>
        /// The number of the system's units in a metre.
        /// </summary>
        public static bool GetConversionFromMetres(string coordSystem, string coordZone, int epsgCode, out double metresToSystemScalar, out string errorMessage)
        {
            metresToSystemScalar = 1.0;
            if (!ProjectionTypeInformation.GetProjection(coordSystem, coordZone, epsgCode, out var projection, out errorMessage))
                return false;
            // For example, a unit of 0.3048 metres gives 1 / 0.3048, about 3.2808 units per metre;
            // on failure the 1.0 set above remains.
            metresToSystemScalar = 1.0 / projection.LinearUnit.MetersPerUnit;
            return true;
        }

        private static bool GetTransform(string coordSystem, string coordZone, int epsgCode, out MathTransform transform, out double metresPerUnit, out string errorMessage)
        {
            transform = null;
            metresPerUnit = 1.0;
            if (!ProjectionTypeInformation.GetProjection(coordSystem, coordZone, epsgCode, out var projection, out errorMessage))
                return false;
            metresPerUnit = projection.LinearUnit.MetersPerUnit;
            // The ProjNET factory maps WGS 84 geographic coordinates to the chosen projection; its
            // MathTransform does the point arithmetic.
            transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(GeographicCoordinateSystem.WGS84, projection).MathTransform;
            return true;
        }
    }
}
