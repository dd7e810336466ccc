using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Translations that bring a point cloud near the origin, where single-precision maths keeps
    /// its accuracy.
    /// </summary>
    public static class Translations
    {
        /// <summary>
        /// Coordinates further than this from the origin (in metres) are worth translating.
        /// </summary>
        private const double s_MaximumUntranslatedDistance = 1000.0;

        /// <summary>
        /// The translation that moves the centroid of the points to the origin.
        /// </summary>
        public static Vector<double> GetTranslationToOrigin(IEnumerable<double> xCoords, IEnumerable<double> yCoords, IEnumerable<double> zCoords)
        {
            return -Vector<double>.Build.DenseOfArray(new[] { xCoords.Average(), yCoords.Average(), zCoords.Average() });
        }

        /// <summary>
        /// True, with the translation to the origin, when the points lie far enough from it to
        /// need translating.
        /// </summary>
        public static bool CheckTranslateToOrigin(double[] xCoords, double[] yCoords, double[] zCoords, out Vector<double> translation)
        {
            translation = GetTranslationToOrigin(xCoords, yCoords, zCoords);
            return translation.AbsoluteMaximum() > s_MaximumUntranslatedDistance;
        }

        public static Matrix<double> ToTransformationMatrix(Vector<double> translation) =>
            Transformations.ToTransformationMatrixFromTranslationVector(translation);
    }
}
