/*
 * Estimates the normal of the plane that best fits a set of points by principal component
 * analysis. The points are centred on their mean, a 3x3 scatter matrix is summed from their outer
 * products, and the first eigenvector column of its decomposition is returned as the normal.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
using System.Collections.Generic;
using System.Linq;

namespace GarviTor.Spatial.Planes
{
    public static class PlaneUtilities
    {
        public static Vector3D GetBestFitPlaneNormal(List<Matrix<double>> points)
        {
            // Each point must be a 3x1 column matrix to be added to this 3x1 zero sum.
            Matrix<double> pointMean = Matrix<double>.Build.Dense(3, 1, 0);

            foreach (Matrix<double> p in points)
            {
                pointMean = pointMean + p;
            }

            // An empty list divides by zero here, giving non-finite means.
            pointMean = pointMean / points.Count;

            //(0,0,0)

            //(1,0,0)

            //(1,1,0)

            //Mean
            //(0.66, 0.33, 0)

            //(0,0,0) - (0.66, 0.33, 0) = (-0.66, -0.33, 0)
            //(1,0,0) - (0.66, 0.33, 0) = (0.33, -0.33, 0)
            //(1,1,0) - (0.66, 0.33, 0) = (0.33, 0.66, 0)

            //(-0.66, -0.33)
            //(0.33, -0.33)
            //(0.33, 0.66)
            List<Matrix<double>> listPointsTransposed = points.Select(x => (x - pointMean)).ToList();

            Matrix<double> weightedData3 = Matrix<double>.Build.DenseDiagonal(3, 0);

            foreach (var p in listPointsTransposed)
            {
                // Each centred column times its transpose is a 3x3 outer product, so the summed
                // matrix is symmetric.
                weightedData3 = weightedData3 + p * p.Transpose();
            }

            var evd = weightedData3.Evd();

            var cols = evd.EigenVectors.Column(0);

            return new Vector3D(cols[0], cols[1], cols[2]);
        }
    }
}
