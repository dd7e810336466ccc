using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.Spatial
{
    /// <summary>
    /// Represents the final results from a pairwise ICP operation. Used as the output from ICP routines. 
    /// </summary>
    public class ICPResults
    {
        /// <summary>
        /// The number of iterations performed for convergence
        /// </summary>
        /// <value>The number of iterations performed</value>
        public int Iterations { get; private set; }

        /// <summary>
        /// The final RMSE following the ICP operation. The closer to zero, the greater the level of alignment
        /// </summary>
        /// <value>The final RMSE following the ICP operation. The closer to zero, the greater the level of alignment</value>
        public double FitnessScore { get; private set; }

        /// <summary>
        /// The number of tie point/correspondences identified and used for the highest ranking solution.
        /// </summary>
        /// <value>The number of tie point/correspondences identified and used for the highest ranking solution</value>
        public int Correspondences { get; private set; }

        /// <summary>
        /// The transformation used to align the source points to the target. The source points should be right-multiplied against this matrix to perform the transform.
        /// </summary>
        /// <value>4x4 column-major transformation matrix describing the transformation between the source and target points. The source points should be right-multiplied against this matrix to perform the transform</value>
        public Matrix<double> Transformation { get; private set; }

        /// <summary>
        /// Constructor used to instantiate an ICPResults object 
        /// </summary>
        /// <param name="iterations">The number of iterations performed for convergence</param>
        /// <param name="fitnessScore">The final RMSE following the ICP operation. The closer to zero, the greater the level of alignment</param>
        /// <param name="correspondences">The number of tie point/correspondences identified and used for the highest ranking solution</param>
        /// <param name="transformation">4x4 transformation matrix describing the transformation between the source and target points. The source points should be right-multiplied against this matrix to perform the transform</param>
        public ICPResults(int iterations, double fitnessScore, int correspondences, Matrix<double> transformation)
        {
            // Stores the matrix reference as given, so later changes to that matrix show through
            // this property. A null matrix is kept as null.
            Iterations = iterations;
            FitnessScore = fitnessScore;
            Correspondences = correspondences;
            Transformation = transformation;
        }

        /// <summary>
        /// Constructor used to instantiate an ICPResults object 
        /// </summary>
        /// <param name="iterations">The number of iterations performed for convergence</param>
        /// <param name="fitnessScore">The final RMSE following the ICP operation. The closer to zero, the greater the level of alignment</param>
        /// <param name="correspondences">The number of tie point/correspondences identified and used for the highest ranking solution</param>
        /// <param name="transformation">4x4 transformation matrix describing the transformation between the source and target points in column-major order. The source points should be right-multiplied against this matrix to perform the transform</param>
        public ICPResults(int iterations, double fitnessScore, int correspondences, double[] transformation)
        {
            // This constructor takes the flat 16-element array that the native solver fills in.
            Iterations = iterations;
            FitnessScore = fitnessScore;
            Correspondences = correspondences;

            // A null array, or one whose length is not exactly 16, leaves Transformation null with
            // no error, so callers must check it before use.
            if (transformation != null && transformation.Length == 16)
            {
                Transformation = Matrix<double>.Build.Dense(4, 4);
                // Element index row * 4 + column goes to [row, column]. For example, index 7 lands
                // at row 1, column 3, and index 12 at row 3, column 0.
                for (int row = 0; row < 4; row++)
                {
                    for (int column = 0; column < 4; column++)
                        Transformation[row, column] = transformation[row * 4 + column];
                }
            }
        }


    }
}
