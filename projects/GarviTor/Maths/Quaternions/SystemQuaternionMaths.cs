/*
 * Averages sets of System.Numerics quaternions, finds the rotation between two orientations of an
 * axis, and converts a quaternion to a rotation vector. The average builds the mean outer-product
 * matrix of the inputs and takes an eigenvector from MathNet's symmetric eigen-decomposition. The
 * other two methods work directly with Vector3 and Quaternion operations.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;

using GarviTor.Utilities.Collections;
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.Maths.Quaternions
{
    public static class SystemQuaternionMaths
    {
        /// <summary>
        /// Returns false with a message when IsNullOrEmpty holds or when the decomposition throws.
        /// The sequence is enumerated several times, so it must yield the same items on each pass.
        /// </summary>
        public static bool AverageQuaternion(IEnumerable<Quaternion> quaternions,
                                             out Quaternion averageQuaternion,
                                             out string errorMessage)
        {
            averageQuaternion = default;
            if (quaternions.IsNullOrEmpty())
            {
                errorMessage = "No quaternions in the set to be averaged.";
                return false;
            }

            errorMessage = string.Empty;

            // A single quaternion is returned unchanged, without normalising it or adjusting its
            // sign.
            if (quaternions.Count() == 1)
            {
                averageQuaternion = quaternions.First();
                return true;
            }

            var q = Matrix<double>.Build.Dense(4,
                                               4);

            foreach (var quaternion in quaternions)
            {
                var qdense = Matrix<double>.Build.Dense(1,
                                                        4);
                qdense[0,
                       0] = quaternion.W;
                qdense[0,
                       1] = quaternion.X;
                qdense[0,
                       2] = quaternion.Y;
                qdense[0,
                       3] = quaternion.Z;
                // q·qᵀ is identical for q and −q, so two signs of the same rotation add alike
                // instead of cancelling.
                q += qdense.Transpose() * qdense;
            }

            // Dividing by the count scales the eigenvalues but leaves the eigenvectors unchanged.
            q /= quaternions.Count();

            try
            {
                var evd = q.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric);

                // The matrix rows are ordered W, X, Y, Z, so rows 1–3 of the last eigenvector
                // column feed X, Y, Z and row 0 feeds W in the (x, y, z, w) constructor.
                averageQuaternion = new Quaternion((float) evd.EigenVectors[1,
                                                                            3],
                                                   (float) evd.EigenVectors[2,
                                                                            3],
                                                   (float) evd.EigenVectors[3,
                                                                            3],
                                                   (float) evd.EigenVectors[0,
                                                                            3]);

                // An eigenvector's sign is arbitrary; making W non-negative picks one of the two
                // equivalent quaternions consistently.
                if (averageQuaternion.W < 0)
                {
                    averageQuaternion = averageQuaternion * (-1);
                }
            }
            catch (Exception e)
            {
                errorMessage = $"Error trying to average poses: ({e.Message}).";
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Returns the shortest-arc rotation that carries the axis as rotated by q1 onto the axis
        /// as rotated by q2. The dot thresholds assume a unit axis and unit quaternions, so that ra
        /// and rb stay unit length.
        /// </summary>
        public static Quaternion IsolateAxisRotation(Quaternion q1,
                                                     Quaternion q2,
                                                     Vector3 axis)
        {
            var ra = Vector3.Transform(axis,
                                       q1);
            var rb = Vector3.Transform(axis,
                                       q2);
            var dot = Vector3.Dot(ra,
                                  rb);

            // Nearly parallel vectors need no rotation, and their cross product would be too small
            // to give a stable direction.
            if (dot > 0.999999f)
            {
                return Quaternion.Identity;
            } 

            // For nearly opposite vectors the cross product vanishes, so a fixed half-turn about
            // Z, (0, 0, 1, 0) in (x, y, z, w), is returned whatever the axes are.
            if (dot < -0.999999f)
            {
                return new Quaternion(0,
                                      0,
                                      1,
                                      0);
            }

            // With 1 + dot as the real part and normalised, the quaternion turns by the angle
            // between ra and rb (half-angle form).
            return Quaternion.Normalize(new Quaternion(Vector3.Cross(ra,
                                                                     rb),
                                                       1 + dot));
        }

        public static Vector3 QuaternionToRotationVector(Quaternion quat)
        {
            var imagq = new Vector3(quat.X,
                                    quat.Y,
                                    quat.Z);
            // For a unit quaternion, |(X, Y, Z)| is sin(θ/2), and the result is the unit axis
            // times θ = 2·atan2(sin(θ/2), W). For example, 90° about Z, (0, 0, 0.7071, 0.7071),
            // gives π/4, then θ = π/2, and the output is (0, 0, π/2).
            var sinsqad2 = imagq.Length();

            // A zero imaginary part has no axis and would be divided by, so a zero vector is
            // returned.
            if (sinsqad2 == 0)
            {
                return Vector3.Zero;
            }

            return Vector3.Multiply((float) (2 * Math.Atan2(sinsqad2,
                                                            quat.W) / sinsqad2),
                                    imagq);
        }
    }
}
