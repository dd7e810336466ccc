/*
 * Builds 4x4 homogeneous matrices from a rotation, from a translation or as the inverse of a pose;
 * the inverse is assembled from the rotation step plus its own translation column.
 */
using GarviTor.Maths.Quaternions;
using GarviTor.Spatial.DataStructures;
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Builds 4x4 homogeneous transformation matrices, [R t; 0 1].
    /// </summary>
    public static class Transformations
    {
        /// <summary>
        /// A null matrix gives false rather than an exception.
        /// </summary>
        public static bool IsValidSizeMatrix(Matrix<double> transformation) =>
            transformation != null && transformation.RowCount == 4 && transformation.ColumnCount == 4;

        public static Matrix<double> ToTransformationMatrixFromRotationMatrix(Matrix<double> rotation)
        {
            var transformation = Matrix<double>.Build.DenseIdentity(4);
            // Only the top-left 3x3 is copied, so either a 3x3 or a 4x4 rotation works; the
            // translation column stays zero.
            transformation.SetSubMatrix(0, 0, rotation.SubMatrix(0, 3, 0, 3));
            return transformation;
        }

        public static Matrix<double> ToTransformationMatrixFromTranslationVector(Vector<double> translation)
        {
            var transformation = Matrix<double>.Build.DenseIdentity(4);
            // Only the first three entries of the vector are read.
            for (int i = 0; i < 3; i++)
                transformation[i, 3] = translation[i];
            return transformation;
        }

        /// <summary>
        /// The inverse of the pose's rotation (its quaternion) and position: it moves the pose to
        /// the origin, facing along the axes.
        /// </summary>
        public static Matrix<double> CreateInvertedTransformationMatrix(PoseData pose)
        {
            // Missing quaternion parts default to 1, 0, 0, 0, the identity rotation.
            var rotation = Matrix<double>.Build.DenseOfArray(QuaternionConversions.RotationMatrixFromQuaternion(pose.QW ?? 1, pose.QX ?? 0, pose.QY ?? 0, pose.QZ ?? 0));
            // For a unit quaternion the matrix is orthonormal, so its transpose is its inverse.
            var inverseRotation = rotation.Transpose();
            var position = Vector<double>.Build.DenseOfArray(new[] { pose.X, pose.Y, pose.Z });
            var inverse = ToTransformationMatrixFromRotationMatrix(inverseRotation);
            // The inverse of [R t] is [R^T, -R^T t]: a pose at (10, 0, 0) with no rotation gets
            // translation (-10, 0, 0), which takes its position to the origin.
            var translation = -(inverseRotation * position);
            for (int i = 0; i < 3; i++)
                inverse[i, 3] = translation[i];
            return inverse;
        }
    }
}
