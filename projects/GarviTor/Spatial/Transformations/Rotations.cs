using System.Collections.Generic;
using System.Linq;
using MathNet.Spatial.Euclidean;
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Contains a set of static methods to compute various 3D rotation matrices
    /// </summary>
    public static class Rotations
    {
        /// <summary>
        /// Rotate a point in the XY plane about the Z axis.
        /// </summary>
        /// <param name="cosTheta">Cosine of angle theta (rotation angle in Radians)</param>
        /// <param name="sinTheta">Sine of angle theta (rotation angle in Radians)</param>
        /// <param name="x">X component of point</param>
        /// <param name="y">Y component of point</param>
        /// <param name="z">Z component of point</param>
        /// <returns>Rotated point</returns>
        public static GeoXYZDataPoint RotateXY(double cosTheta, double sinTheta, double x, double y, double z) 
        {
            // Counter-clockwise rotation about Z with z unchanged; cos and sin must come from the
            // same angle or the result is scaled or skewed.
            return new GeoXYZDataPoint(cosTheta * x - sinTheta * y, sinTheta * x + cosTheta * y, z);
        }

        /// <summary>
        /// Rotate a point in the XY plane about the Z axis.
        /// </summary>
        /// <param name="cosTheta">Cosine of angle theta (rotation angle in Radians)</param>
        /// <param name="sinTheta">Sine of angle theta (rotation angle in Radians)</param>
        /// <param name="xyz">Point to rotate</param>
        /// <returns>Rotated point</returns>
        public static GeoXYZDataPoint RotateXY(double cosTheta, double sinTheta, GeoXYZDataPoint xyz) 
        {
            return RotateXY(cosTheta, sinTheta, xyz.X, xyz.Y, xyz.Z);
        }

        /// <summary>
        /// Rotates a collection of points around the Z axis (Note: performed in Anti-clockwise/Right-handed sense).
        /// </summary>
        /// <param name="points">Collection of points to rotate</param>
        /// <param name="angleRadians">Angle of rotation in Radians</param>
        /// <returns></returns>
        public static IEnumerable<Vector<double>> RotatePointsAroundZ(IEnumerable<Vector<double>> points, double angleRadians)
        {
            // Returns null rather than an empty sequence for null or empty input; Count() walks
            // the whole sequence once before the result is built.
            if (points == null || points.Count() < 1)
            {
                return null;
            }

            // A zero angle returns the same sequence instance without copying it.
            if (angleRadians == 0)
            {
                return points;
            }
            
            var rotMatrixZ = Matrix3D.RotationAroundZAxis(MathNet.Spatial.Units.Angle.FromRadians(angleRadians));
            // The rotation is applied lazily on each enumeration; every vector must have 3
            // elements to multiply with the 3x3 matrix.
            return points.Select(x => rotMatrixZ * x);
        }
  
    }
}
