/*
 * Converts between quaternions and roll, pitch and heading angles in degrees, and between the
 * System.Numerics and MathNet.Spatial quaternion types. Angles are extracted with atan2 and asin
 * formulas on (W, X, Y, Z), and overloads accept the squared components so callers wanting all
 * three angles square them only once; RPHFromQuaternions chains these. QuaternionFromRPH goes the
 * other way through CreateFromYawPitchRoll and then permutes the components. The MathNet vector
 * helpers wrap both directions, with roll, pitch and heading as elements 0, 1 and 2.
 */
using System;
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;
using static MathNet.Numerics.Trig;
using static System.Math;

namespace GarviTor.Maths.Quaternions
{
    public static class QuaternionConversions
    {
        /// <summary>
        /// The short overloads square each component and pass the result to the eight-argument
        /// form, which assumes the squares match the components.
        /// </summary>
        public static double HeadingFromQuaternions(double qW, double qX, double qY, double qZ)
        {
            return HeadingFromQuaternions(qW, qX, qY, qZ, qW * qW, qX * qX, qY * qY, qZ * qZ);
        }

        public static double HeadingFromQuaternions(
            double qW, double qX, double qY, double qZ,
            double qWsquared, double qXsquared, double qYsquared, double qZsquared
        )
        {
            // Heading is the angle about Z, in degrees within [−180, 180]. Both atan2 arguments
            // scale with |q|², so a non-unit quaternion gives the same heading. For example, 90°
            // about Z, q = (0.7071, 0, 0, 0.7071), gives y = 1, x = 0 and a heading of 90.
            var y = 2 * (qX * qY + qW * qZ);
            var x = qWsquared + qXsquared - qYsquared - qZsquared;

            return RadianToDegree(Atan2(y, x));
        }

        public static double RollFromQuaternions(double qW, double qX, double qY, double qZ)
        {
            return RollFromQuaternions(qW, qX, qY, qZ, qW * qW, qX * qX, qY * qY, qZ * qZ);
        }

        public static double RollFromQuaternions(
            double qW, double qX, double qY, double qZ,
            double qWsquared, double qXsquared, double qYsquared, double qZsquared
        )
        {
            // Roll is the angle about X and, like heading, does not depend on the quaternion's
            // scale.
            var y = 2 * (qY * qZ + qX * qW);
            var x = qWsquared - qXsquared - qYsquared + qZsquared;

            return RadianToDegree(Atan2(y, x));
        }

        public static double PitchFromQuaternions(double qW, double qX, double qY, double qZ)
        {
            return PitchFromQuaternions(qW, qX, qY, qZ, qW * qW, qX * qX, qY * qY, qZ * qZ);
        }

        public static double PitchFromQuaternions(double qW, double qX, double qY, double qZ,
                                                  double qWsquared, double qXsquared, double qYsquared,
                                                  double qZsquared)
        {
            // This is asin(2(wy − xz)). Unlike roll and heading it depends on scale, and Math.Asin
            // returns NaN if arg falls outside [−1, 1] because of rounding or a non-unit input.
            var arg = -2 * (qX * qZ - qW * qY);
            return RadianToDegree(Math.Asin(arg));
        }

        public static void RPHFromQuaternions(Quaternion q,
                                              out double roll,
                                              out double pitch,
                                              out double heading)
        {
            RPHFromQuaternions(q.W,
                               q.X,
                               q.Y,
                               q.Z,
                               out roll,
                               out pitch,
                               out heading);
        }

        public static void RPHFromQuaternions(double qW, double qX, double qY, double qZ,
                                              out double roll, out double pitch, out double heading)
        {
            RPHFromQuaternions(qW, qX, qY, qZ, qW * qW, qX * qX, qY * qY, qZ * qZ, out roll, out pitch, out heading);
        }

        public static void RPHFromQuaternions(double qW, double qX, double qY, double qZ,
                                              double qWsquared, double qXsquared, double qYsquared, double qZsquared,
                                              out double roll, out double pitch, out double heading)
        {
            roll = RollFromQuaternions(qW, qX, qY, qZ, qWsquared, qXsquared, qYsquared, qZsquared);
            pitch = PitchFromQuaternions(qW, qX, qY, qZ, qWsquared, qXsquared, qYsquared, qZsquared);
            heading = HeadingFromQuaternions(qW, qX, qY, qZ, qWsquared, qXsquared, qYsquared, qZsquared);
        }

        /// <summary>
        /// CreateFromYawPitchRoll turns yaw about its Y axis, pitch about X and roll about Z.
        /// Copying q.Z into qX, q.X into qY and q.Y into qZ relabels those axes, so roll ends up
        /// about X, pitch about Y and heading about Z. The angles pass through float, which limits
        /// the precision.
        /// </summary>
        public static void QuaternionFromRPH(double roll, double pitch, double heading, out double qW, out double qX,
                                             out double qY, out double qZ)
        {
            var yaw = (float) DegreeToRadian(heading);
            var pitchF = (float) DegreeToRadian(pitch);
            var rollF = (float) DegreeToRadian(roll);

            var q = Quaternion.CreateFromYawPitchRoll(yaw, pitchF, rollF);
            qW = q.W;
            qX = q.Z;
            qY = q.X;
            qZ = q.Y;
        }

        public static void QuaternionFromRPH(double roll, double pitch, double heading, out Quaternion q)
        {
            var yaw = (float) DegreeToRadian(heading);
            var pitchF = (float) DegreeToRadian(pitch);
            var rollF = (float) DegreeToRadian(roll);

            var q1 = Quaternion.CreateFromYawPitchRoll(yaw, pitchF, rollF);

            // Quaternion's constructor takes (x, y, z, w), so this stores the same permuted
            // components as the overload above.
            q = new Quaternion(q1.Z,
                               q1.X,
                               q1.Y,
                               q1.W);
        }

        /// <summary>
        /// Gives the 3×3 matrix that rotates column vectors. Every entry is quadratic in the
        /// components, so a non-unit quaternion yields the rotation scaled by its squared norm.
        /// </summary>
        public static double[,] RotationMatrixFromQuaternion(double qW, double qX, double qY, double qZ)
        {
            var qWsq = qW * qW;
            var qXsq = qX * qX;
            var qYsq = qY * qY;
            var qZsq = qZ * qZ;
            var qXqY = qX * qY;
            var qXqZ = qX * qZ;
            var qYqZ = qY * qZ;
            var qWqX = qW * qX;
            var qWqY = qW * qY;
            var qWqZ = qW * qZ;

            var rotationMatrix = new double[,]
            {
                { qWsq + qXsq - qYsq - qZsq, 2 * (qXqY - qWqZ), 2 * (qXqZ + qWqY) },
                { 2 * (qXqY + qWqZ), qWsq - qXsq + qYsq - qZsq, 2 * (qYqZ - qWqX) },
                { 2 * (qXqZ - qWqY), 2 * (qYqZ + qWqX), qWsq - qXsq - qYsq + qZsq },
            };
            return rotationMatrix;
        }

        public static Quaternion QuaternionFrom4x4TransformationMatrix(
            Matrix<double> transformationMatrix
        )
        {
            // Each element is narrowed to float and copied row by row, with [0,0] into M11 and
            // [0,1] into M12. CreateFromRotationMatrix reads only the upper-left 3×3 block, so the
            // translation terms do not affect the result.
            var mat = new Matrix4x4((float) transformationMatrix[0, 0], (float) transformationMatrix[0, 1],
                                    (float) transformationMatrix[0, 2], (float) transformationMatrix[0, 3],
                                    (float) transformationMatrix[1, 0], (float) transformationMatrix[1, 1],
                                    (float) transformationMatrix[1, 2], (float) transformationMatrix[1, 3],
                                    (float) transformationMatrix[2, 0], (float) transformationMatrix[2, 1],
                                    (float) transformationMatrix[2, 2], (float) transformationMatrix[2, 3],
                                    (float) transformationMatrix[3, 0], (float) transformationMatrix[3, 1],
                                    (float) transformationMatrix[3, 2], (float) transformationMatrix[3, 3]);

            return Quaternion.CreateFromRotationMatrix(mat);
        }

        public static MathNet.Spatial.Euclidean.Quaternion MathNetQuaternionSystemNumericsQuaternion(
            Quaternion systemQuaternion
        )
        {
            // MathNet.Spatial's constructor takes the real part first, so W becomes the real part
            // and X, Y, Z the imaginary parts, each widened from float to double.
            return new MathNet.Spatial.Euclidean.Quaternion(systemQuaternion.W,
                                                            systemQuaternion.X,
                                                            systemQuaternion.Y,
                                                            systemQuaternion.Z);
        }

        /// <summary>
        /// Expects rph as [roll, pitch, heading] in degrees.
        /// </summary>
        public static MathNet.Spatial.Euclidean.Quaternion RPHToQuaternion(MathNet.Numerics.LinearAlgebra.Vector<double> rph)
        {
            QuaternionFromRPH(rph[0],
                              rph[1],
                              rph[2],
                              out var qW,
                              out var qX,
                              out var qY,
                              out var qZ);
            var q = new MathNet.Spatial.Euclidean.Quaternion(qW, qX, qY, qZ);
            // Dividing by the norm rescales the float-derived components back to unit length.
            return q / Sqrt(qW * qW + qX * qX + qY * qY + qZ * qZ);
        }

        public static MathNet.Numerics.LinearAlgebra.Vector<double> QuaternionToRPH(MathNet.Spatial.Euclidean.Quaternion q)
        {
            RPHFromQuaternions(q.Real,
                              q.ImagX,
                              q.ImagY,
                              q.ImagZ,
                              out var roll,
                              out var pitch,
                              out var heading);
            // Returns the angles in the order RPHToQuaternion reads them: roll, pitch, heading, in
            // degrees.
            return MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(new[] { roll, pitch, heading });
        }
    }
}
