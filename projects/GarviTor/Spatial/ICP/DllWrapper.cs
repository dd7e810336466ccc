using System.Runtime.InteropServices;
using System.Security;

namespace GarviTor.Spatial.ICP 
{ 
  
    /// <summary>
    /// Provides an interface to the native code ICP DLL
    /// </summary>
    [SuppressUnmanagedCodeSecurity()]
    public static class DllWrapper 
    {

        /// <summary>
        /// This is a relative path, which the runtime looks for beside this assembly first, so the
        /// process's current directory does not decide where the library is found.
        /// </summary>
        private const string DllPath = @".\ICP\GarviTor.PCL.ICP.dll";

        /// <summary>
        /// Performs a 2D pairwise ICP
        /// </summary>
        /// <param name="targetX">X values for the target points</param>
        /// <param name="targetY">Y values for the target points</param>
        /// <param name="sourceX">X values for the source points</param>
        /// <param name="sourceY">Y values for the source points</param>
        /// <param name="pointCount">The number of points in each of the source and target arrays. Each array should be of equal length</param>
        /// <param name="maxIterations">The maximum number of iterations to attempt for convergence</param>
        /// <param name="fitnessEpsilon">The epsilon/difference between residuals at which the routine should terminate</param>
        /// <param name="tranformationEpsilon">The translational epsilon/difference between the source and target points at which the routine should terminate</param>
        /// <param name="tranformationRotationEpsilon">The rotational epsilon/difference between the source and target points at which the routine should terminate</param>
        /// <param name="maxCorrespondenceDistance">The distance to the nearest point in the target dataset beyond which points from the source dataset should be considered outliers</param>
        /// <param name="transformEstimationType">Specifies the transformation estimation method used for transforming correspondences</param>
        /// <param name="transformMatrix">Populated with the 4x4 transformation matrix between the source and target points (row-major order)</param>
        /// <param name="fitnessScore">Populated with the final RMS error between the source and target points</param>
        /// <param name="iterations">Populated with the number of iterations performed by the solver</param>
        /// <param name="correspondences">Populated with the number of unique points used in the final transformation estimation</param>
        /// <returns>IF True, the solve was successful</returns>
        [DllImport(DllPath, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, EntryPoint = "ICP2D")]
        public static extern bool ICP2D(
            double[] targetX,
            double[] targetY,
            double[] sourceX,
            double[] sourceY,
            int pointCount,
            int maxIterations,
            double fitnessEpsilon,
            double tranformationEpsilon,
            double tranformationRotationEpsilon,
            double maxCorrespondenceDistance,
            EstimationType transformEstimationType,
            double[] transformMatrix,
            ref double fitnessScore,
            ref int iterations,
            ref int correspondences);

        /// <summary>
        /// Performs a 2D pairwise ICP
        /// </summary>
        /// <param name="targetX">X values for the target points</param>
        /// <param name="targetY">Y values for the target points</param>
        /// <param name="sourceX">X values for the source points</param>
        /// <param name="sourceY">Y values for the source points</param>
        /// <param name="options">A populated ICP options object specifying the maxiumum number of iterations, iterations epsilon and max correspondence distance</param>
        /// <param name="results">Populated with the results of the process</param>
        /// <returns>True if the solve was successful</returns>
        /// <remarks>The source and target arrays should be of equal length</remarks>
        public static bool ICP2D(
            double[] targetX,
            double[] targetY,
            double[] sourceX,
            double[] sourceY,
            ICPOptions options,
            out ICPResults results)
        {
            // The native side writes 16 values into this caller-owned buffer, so it must be
            // allocated at full size before the call.
            double[] transform = new double[16];
            // The point count comes from targetX alone. The other three arrays must be at least
            // this long, or the native code reads past their ends. A null targetX throws here,
            // before any native call.
            int pointCount = targetX.Length;
            double fitness = 0;
            int iterations = 0;
            int correspondences = 0;

            // On failure, results stays null, so callers must test the return value before using
            // it.
            results = null;
            
            // Options fields are passed in a fixed positional order matching the native signature.
            // TranslationEpsilon feeds the tranformationEpsilon parameter. The enum travels as its
            // underlying integer, so reordering EstimationType members changes what the native
            // side receives.
            if (!ICP2D(
                targetX,
                targetY,
                sourceX,
                sourceY,
                pointCount,
                options.MaxIterations,
                options.FitnessEpsilon,
                options.TranslationEpsilon,
                options.RotationEpsilon,
                options.MaxCorrespondenceDistance,
                options.TransformationEstimation,
                transform,
                ref fitness,
                ref iterations,
                ref correspondences))
                return false; // ICP failed

            // The iteration, fitness and correspondence values come from the ref parameters the
            // native call updated in place.
            results = new ICPResults(iterations, fitness, 0, correspondences, transform);

            return true;
        }
     }
}
