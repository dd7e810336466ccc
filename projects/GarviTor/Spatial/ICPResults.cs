/*
 * Holds the outcome of one ICP alignment run: the iteration count, two fitness scores, the
 * correspondence count and an optional 4x4 transformation. The shortest constructor leaves
 * Transformation null. The other two chain to it and then either keep a Matrix as given or build
 * one from a flat 16-element array.
 */
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.Spatial
{
    public class ICPResults
    {
        public int Iterations { get; private set; }
        public double FitnessScore { get; private set; }
        public double FitnessScoreToCorrespondences { get; private set; }
        public int Correspondences { get; private set; }
        public Matrix<double> Transformation { get; private set; }


        public ICPResults(int iterations, double fitnessScore, double fitnessScoreToCorrespondences, int correspondences)
        {
            Iterations = iterations;
            FitnessScore = fitnessScore;
            FitnessScoreToCorrespondences = fitnessScoreToCorrespondences;
            Correspondences = correspondences;
        }


        public ICPResults(int iterations, double fitnessScore, double fitnessScoreToCorrespondences, int correspondences, Matrix<double> transformation) 
            :this(iterations, fitnessScore, fitnessScoreToCorrespondences, correspondences)
        {
            Transformation = transformation;
        }


        public ICPResults(int iterations, double fitnessScore, double fitnessScoreToCorrespondences, int correspondences, double[] transformation)
          : this(iterations, fitnessScore, fitnessScoreToCorrespondences, correspondences)
        {
            // An array that is null or not exactly 16 long is ignored, so Transformation stays
            // null and nothing is thrown.
            if (transformation != null && transformation.Length == 16)
            {
                Transformation = Matrix<double>.Build.Dense(4, 4);
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        // Unpacks in row-major order, where flat index r*4+c maps to row r and
                        // column c, so element 7 lands at row 1, column 3 and element 12 at row 3,
                        // column 0.
                        Transformation[r, c] = transformation[r * 4 + c];
                    }
                }
            }
        }
    }
}
