using System;
using GarviTor.Spatial.PointClouds;

using MathNet.Spatial.Units;

namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Collect together methods that take a point in Cartesian coordinates and returns its spherical
    /// coordinates
    /// </summary>
    public static class SphericalCoordinates
    {
        /// <summary>
        /// Converts a set of 2D cartesian coordinates to spherical form
        /// </summary>
        /// <param name="x">Cartesian x coordinate</param>
        /// <param name="y">Cartesian y coordinate</param>
        /// <param name="width">The width of the spherical projection</param>
        /// <param name="height">The height of the spherical projection</param>
        /// <param name="widthInRadians">An angular spread, expressed in radians, of how wide the sphere should be unwrapped.</param>
        /// <param name="heightInRadians">An angular spread, expressed in radians, of how tall the sphere should be unwrapped.</param>
        /// <param name="theta">Spherical azimumth angle (0..degreesWidth)</param>
        /// <param name="phi">Spherical elevation angle (0..degreesHeight)</param>
        public static void CartesianToSphericalCoordinates(double x, double y, int width, int height, double widthInRadians, double heightInRadians, out double theta, out double phi)
        {
            //Scale theta between (-half horizontalFieldOfView to half of horizontalFieldOfView)
            theta = ((width / 2 - x) / width) * widthInRadians;

            // y / height is floating-point because y is a double; phi runs from 0 at y 0 to
            // heightInRadians at y equal to height.
            phi = y / height * heightInRadians;
        }

        /// <summary>
        /// Converts XYZ coordinates to spherical coordiantes including altitude.
        /// </summary>
        /// <param name="x">The cartesian X coordinate</param>
        /// <param name="y">The cartesian Y coordinate</param>
        /// <param name="z">The cartesian Z coordinate</param>
        /// <param name="distance">The overall distance to the object</param>
        /// <param name="azimuth">The polar azimuth angle measured from the reference azimuth axis (from [0,2π] - from North, clockwise)</param>
        /// <param name="altitude">The angle of inclination measured from the reference inclination axis ([-π/2,π/2])</param>
        /// <param name="azimuthType"></param>
        public static void CartesianToSphericalCoordinate(double x, double y, double z, out double distance, out Angle azimuth, out Angle altitude, AzimuthType azimuthType = AzimuthType.NorthClockwise)
        {
            // Computes the distance once and passes it on, so altitude uses the same distance
            // returned to the caller.
            distance = Math.Sqrt(x * x + y * y + z * z);

            CartesianToSphericalCoordinate(x, y, z, distance, out azimuth, out altitude, azimuthType);
        }

        /// <summary>
        /// Converts XYZ coordinates to spherical coordiantes including altitude.
        /// </summary>
        /// <param name="x">The cartesian X coordinate</param>
        /// <param name="y">The cartesian Y coordinate</param>
        /// <param name="z">The cartesian Z coordinate</param>
        /// <param name="distance">The overall distance to the object</param>
        /// <param name="azimuth">The polar azimuth angle measured from the reference azimuth axis (from [0,2π] - from North, clockwise)</param>
        /// <param name="altitude">The angle of inclination measured from the reference inclination axis ([-π/2,π/2])</param>
        /// <param name="azimuthType"></param>
        public static void CartesianToSphericalCoordinate(double x, double y, double z, double distance, out Angle azimuth, out Angle altitude, AzimuthType azimuthType = AzimuthType.NorthClockwise)
        {
            //The polar azimuth angle measured from the reference azimuth axis (from [0,2π] - from North, clockwise)
            switch (azimuthType)
            {
                case AzimuthType.NorthClockwise:
                    azimuth = PointUtilities.CalculatePhi(x, y);
                    break;
                case AzimuthType.EastClockwise:
                    azimuth = PointUtilities.CalculatePhiEastClockwise(x, y);
                    break;
                case AzimuthType.EastCounterClockwise:
                    azimuth = PointUtilities.CalculatePhiEastCounterClockwise(x, y);
                    break;
                // Any unrecognised azimuth type falls back to north-clockwise.
                default:
                    azimuth = PointUtilities.CalculatePhi(x, y);
                    break;
            }

            altitude = PointUtilities.CalculateAltitude(z, distance);

        }

        /// <summary>
        /// Convert spherical polar coordinates into cartesian coordinates.
        /// </summary>
        /// <param name="rho">Density or Norm of the point</param>
        /// <param name="theta">polar angle</param>
        /// <param name="phi">azimuthal angle</param>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="z">Z coordinate</param>
        public static void SphericalToCartesianCoordinates(double rho, double theta, double phi, out double x, out double y, out double z)
        {
            // phi here is measured from +Z, so phi 0 gives (0,0,rho), and theta runs
            // counter-clockwise from +X.
            x = rho * Math.Sin(phi) * Math.Cos(theta);
            y = rho * Math.Sin(phi) * Math.Sin(theta);
            z = rho * Math.Cos(phi);
        }

        /// <summary>
        /// Convert spherical polar coordinates into cartesian coordinates. This adjusts for altitude as well as azimuth.
        /// </summary>
        /// <param name="azimuth">The polar angle</param>
        /// <param name="altitude">The azimuthal/altitude angle</param>
        /// <param name="distance">Density or Distance of the point</param>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="z">Z coordinate</param>
        public static void SphericalToCartesianCoordinate(Angle azimuth, Angle altitude, double distance, out double x, out double y, out double z)
        {
            // The horizontal share of the distance; altitude 0 keeps all of it and ±π/2 leaves
            // none.
            var adjustedDistance = Math.Cos(altitude.Radians);
            x = distance * Math.Cos(azimuth.Radians) * adjustedDistance;
            // Negated y means a positive azimuth turns clockwise seen from +Z; for example azimuth
            // π/2 at altitude 0 gives (0,-d,0).
            y = -distance * Math.Sin(azimuth.Radians)* adjustedDistance; //Negation to get a left-handed coordinate system.
            z = distance * Math.Sin(altitude.Radians);
        }
    }
}
