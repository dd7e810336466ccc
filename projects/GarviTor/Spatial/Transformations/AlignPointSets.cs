using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using MathNet.Spatial.Units;

namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Represents a class that aligns transformable points to a set of fixed points
    /// </summary>
    public class AlignPointSets
    {
        /// <summary>
        /// The minimum number of points required to compute an alignment
        /// </summary>
        private readonly int m_PointCount;
        
        /// <summary>
        /// The 3D point set to align to
        /// </summary>
        public IList<GeoXYZDataPoint> FixedPoints { get; private set; }

        /// <summary>
        /// The 3D point set that will possess the transformation
        /// </summary>
        public IList<GeoXYZDataPoint> UnalignedTransformablePoints { get; private set; }

        /// <summary>
        /// The aligned point set after applying the transformation matrix
        /// </summary>
        public IList<GeoXYZDataPoint> AlignedTransformablePoints { get; private set; } 

        /// <summary>
        /// The transformation matrix mapping the transformable points to the fixed points
        /// </summary>
        public Matrix<double> TransformationMatrix { get; private set; }

        /// <summary>
        /// The sum of transformation errors for all points (using an initial identity transformation matrix - no error)
        /// </summary>
        public double UnalignedError { get; private set; }

        /// <summary>
        /// The sum of transformation errors for all points (with the transformation matrix applied)
        /// </summary>
        public double AlignedError { get; private set; }

        /// <summary>
        /// Construct a new instance of point transformer
        /// </summary>
        /// <param name="fixedPoints">The reference points to align to</param>
        /// <param name="transformingPoints">The points that should be aligned</param>
        public AlignPointSets(IList<GeoXYZDataPoint> fixedPoints, IList<GeoXYZDataPoint> transformingPoints)
        {
            FixedPoints = fixedPoints;
            UnalignedTransformablePoints = transformingPoints;
            AlignedTransformablePoints = new List<GeoXYZDataPoint>();
            // Starts as identity so the rotation and translation steps can each left-multiply onto
            // it.
            TransformationMatrix = Matrix<double>.Build.DenseIdentity(4);
            // The check comes after the properties are set, but the exception still prevents the
            // object from being used.
            if (FixedPoints.Count != UnalignedTransformablePoints.Count)
            {
                throw new ArgumentException(
                    $"The two sets of points to be aligned must contain the same number of points. Currently, the fixed point set contains {fixedPoints.Count} points, while the transforming point set contains {transformingPoints.Count} points");
            }

            m_PointCount = fixedPoints.Count;

        }

        #region PRIVATE METHODS
        /// <summary>
        /// Computes the 3x3 matrix representing the rotation between the fixed points and the transformable points.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private bool ComputeAlignmentRotationBetweenPointSets(out string errorMessage)
        {
            try
            {
                // The rotation matrix required to align two point sets is determined via SVD of their covariance
                Vector<double> fixedPointCentroid, transformableSetCentroid;

                // The return values and messages of both centroid calls are ignored; an exception
                // inside them leaves a zero or partial centroid instead of failing.
                ComputePointSetCentroid(FixedPoints, out fixedPointCentroid, out errorMessage);
                ComputePointSetCentroid(UnalignedTransformablePoints, out transformableSetCentroid, out errorMessage);

                var fixedPointSetMatrix = Matrix<double>.Build.Dense(3, m_PointCount, 0);
                var transformMatrix = Matrix<double>.Build.Dense(3, m_PointCount, 0);

                for (var i = 0; i < m_PointCount; i++)
                {
                    fixedPointSetMatrix[0, i] = FixedPoints[i].X - fixedPointCentroid[0];
                    fixedPointSetMatrix[1, i] = FixedPoints[i].Y - fixedPointCentroid[1];
                    fixedPointSetMatrix[2, i] = FixedPoints[i].Z - fixedPointCentroid[2];
                        
                    transformMatrix[0, i] = UnalignedTransformablePoints[i].X - transformableSetCentroid[0];
                    transformMatrix[1, i] = UnalignedTransformablePoints[i].Y - transformableSetCentroid[1];
                    transformMatrix[2, i] = UnalignedTransformablePoints[i].Z - transformableSetCentroid[2];
                }
                //// M = P*Q^T
                var transposeMatrix = transformMatrix*fixedPointSetMatrix.Transpose();
                // SVD
                var svd = transposeMatrix.Svd(true);
                // Set d = sign( det( V*Ut ) )
                var d = (svd.U*svd.VT.Transpose()).Determinant() > 0.0 ? 1.0f : -1.0f;
                // Make a diagonal matrix to make things simpler
                var diagonalMatrix = Matrix<double>.Build.DenseOfRowArrays(new[]
                { 
                    new[] { 1.0, 0.0, 0.0 },
                    new[] { 0.0, 1.0, 0.0 },
                    new[] { 0.0, 0.0, d },
                });

                // R = V·D·Uᵀ maps the centred transformable points onto the centred fixed points.
                var rotationTransform = (svd.VT.Transpose()*diagonalMatrix*svd.U.Transpose());
                var temp = Transformations.ToTransformationMatrixFromRotationMatrix(rotationTransform);
                TransformationMatrix = temp * TransformationMatrix;
            }
            catch (Exception ex)
            {
                errorMessage = $"Error while computing the rotation to align two sets of points: {ex.Message}";
                return false;

            }
            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Computes the 4*4 translation matrix that maps the translation difference between the fixed points and the transformable points.
        /// </summary>
        private bool ComputeAlignmentTranslationBetweenPointSets(out string errorMessage)
        {
            try
            {
                IList<GeoXYZDataPoint> translatedPointSet = new List<GeoXYZDataPoint>();
                // Matrix has no value equality, so this compares references and always holds:
                // translatedPointSet is filled even when the rotation step was skipped.
                if (TransformationMatrix != Matrix<double>.Build.DenseIdentity(4))
                {
                    for (var i = 0; i < m_PointCount; i++)
                    {
                        translatedPointSet.Add(TransformationMatrix * UnalignedTransformablePoints[i]);
                    }
                }
                
                Vector<double> fixedSetCentroid;
                Vector<double> transformableSetCentroid;
    
                ComputePointSetCentroid(FixedPoints, out fixedSetCentroid, out errorMessage);
                ComputePointSetCentroid(translatedPointSet, out transformableSetCentroid, out errorMessage);

                // Translation is taken after rotation, so it moves the rotated centroid onto the
                // fixed centroid; applying it before the rotation would leave an offset.
                var intermediate = fixedSetCentroid - transformableSetCentroid;
                var intermediateTransform = Transformations.ToTransformationMatrixFromTranslationVector(intermediate);
                TransformationMatrix = intermediateTransform * TransformationMatrix;
            }
            catch (Exception ex)
            {
                errorMessage = $"Error while computing the translation to align two sets of points: {ex.Message}";
                return false;
            }
            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Compute the centroid of a point set.
        /// </summary>
        /// <param name="pointSet">The point set to compute</param>
        /// <param name="centroid">The centroid of the point set</param>
        /// <param name="errorMessage">An error message if something goes wrong</param>
        /// <returns>Whether the method just worked</returns>
        private bool ComputePointSetCentroid(IList<GeoXYZDataPoint> pointSet, out Vector<double> centroid, out string errorMessage)
        {
            // Sums m_PointCount entries rather than pointSet.Count, so every set passed in must
            // hold at least that many points.
            centroid = Vector<double>.Build.Dense(3);
            try
            {
                for (var i = 0; i < m_PointCount; i++)
                {
                    centroid += Vector<double>.Build.DenseOfArray(new[] {pointSet[i].X, pointSet[i].Y, pointSet[i].Z});
                }
                // With zero points this divides by zero and gives NaN coordinates rather than
                // throwing.
                centroid = centroid / m_PointCount;
            }
            catch (Exception ex)
            {
                errorMessage = $"Error while computing the centroid of a set of points: {ex.Message}";
                return false;
            }
            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Computes the sum of residuals between the fixed point set, and the already transformed point set.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private bool ComputeAlignmentError(out string errorMessage)
        {
            try
            {
                // Clears the aligned list and both totals first, so each run starts from empty.
                AlignedTransformablePoints = new List<GeoXYZDataPoint>();
                UnalignedError = 0;
                AlignedError = 0;
                for (var i = 0; i < m_PointCount; i++)
                {
                    AlignedTransformablePoints.Add(TransformationMatrix * UnalignedTransformablePoints[i]);
                    UnalignedError += (FixedPoints[i] - UnalignedTransformablePoints[i]).Norm();
                    AlignedError += (FixedPoints[i] - AlignedTransformablePoints[i]).Norm();
                }
                // Both totals are divided by the point count, so each error is a mean distance per
                // point, not the sum the property comments describe.
                UnalignedError /= m_PointCount;
                AlignedError /= m_PointCount;
            }
            catch (Exception ex)
            {
                errorMessage = $"Error while computing alignment error between point sets: {ex.Message}";
                return false;
            }
            errorMessage = "";
            return true;
        }
        #endregion

        #region PUBLIC METHODS
        /// <summary>
        /// First computes a rotation and then computes a translation that aligns the transformable 
        /// points with the fixed points
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <param name="shouldRotate"></param>
        /// <param name="shouldTranslate"></param>
        /// <returns></returns>
        public bool ComputeAlignmentTransformBetweenPointSets(out string errorMessage, bool shouldRotate = true, bool shouldTranslate = true)
        {      
            // Rotation must run before translation; the translation step measures the centroid of
            // points that have already been rotated.
            TransformationMatrix = Matrix<double>.Build.DenseIdentity(4);
            if (shouldRotate && !ComputeAlignmentRotationBetweenPointSets(out errorMessage))
            {
                return false;
            }
            
            if (shouldTranslate && !ComputeAlignmentTranslationBetweenPointSets(out errorMessage))
            {
                return false;
            }

            if (!ComputeAlignmentError(out errorMessage))
            {
                return false;
            }

            errorMessage = "";
            return true;

        }

        #endregion
    }
}
