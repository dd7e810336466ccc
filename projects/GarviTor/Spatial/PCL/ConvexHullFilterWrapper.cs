using System;
using System.Runtime.InteropServices;
using GarviTor.General.Extensions;

namespace GarviTor.Spatial.PCL
{
    /// <summary>
    /// Derives from PCLFilter rather than PCLFilterUsingIndices, so there is no segment overload.
    /// It adds a public entry point that takes interleaved XYZ coordinates.
    /// </summary>
    public class ConvexHullFilterWrapper: PCLFilter
    {
        #region PCLWrapper externs
        /// <summary>
        /// Creates convex cull filter
        /// </summary>
        /// <returns></returns>
        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateConvexHullFilter();

        /// <summary>
        /// Disposes a given ConvexHullFilter instance
        /// </summary>
        /// <param name="instance"></param>
        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void DisposeConvexHullFilter(IntPtr instance);

        /// <summary>
        /// Applies a given convex hull filter to the points data 
        /// </summary>
        /// <param name="instance">Unit convex hull filter instance</param>
        /// <param name="cloudX">X coordinates of points data</param>
        /// <param name="cloudY">Y coordinates of points data</param>
        /// <param name="cloudZ">Z coordinates of points data</param>
        /// <param name="pointCount">Number of points in the points data</param>
        /// <param name="progressReporter">Callback for reporting progress</param>
        /// <param name="infoReporter">Callback for reporting information</param>
        /// <param name="indicesOfRetained">output indices of retained points</param>
        /// <param name="numberOfRetainedIndices"> Number of indices of retained points</param>
        /// <returns>True: if filters runs; False: Failed or cancelled</returns>
        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)][return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ApplyConvexHullFilter(IntPtr instance, double[] cloudX, double[] cloudY, double[] cloudZ, int pointCount
            , [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter progressReporter, [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter infoReporter, int[] indicesOfRetained, ref int numberOfRetainedIndices);


        /// <summary>
        /// Applies a given convex hull filter to the points data 
        /// </summary>
        /// <param name="instance">Unit convex hull filter instance</param>
        /// <param name="points">XYZ coordinates of points data</param>
        /// <param name="pointCount">Number of points in the points data</param>
        /// <param name="progressReporter">Callback for reporting progress</param>
        /// <param name="infoReporter">Callback for reporting information</param>
        /// <param name="indicesOfRetained">output indices of retained points</param>
        /// <param name="numberOfRetainedIndices"> Number of indices of retained points</param>
        /// <returns>True: if filters runs; False: Failed or cancelled</returns>
        [DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplyConvexHullFilterByRef", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)][return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ApplyConvexHullFilter(IntPtr instance, double[] points, int pointCount
            , [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter progressReporter, [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter infoReporter, int[] indicesOfRetained, ref int numberOfRetainedIndices);

        /// <summary>
        /// Stops a conves hull filter quickly, while applying filter progressReporter will halt prematurely
        /// </summary>
        /// <param name="instance"></param>
        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void StopConvexHullFilter(IntPtr instance);
        #endregion

        #region Constructors

        public ConvexHullFilterWrapper()
        {
            m_Filter = CreateConvexHullFilter();
        }

        ~ConvexHullFilterWrapper()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// The same start and end messages go to both reporters, so a listener on either one alone
        /// sees the whole run.
        /// </summary>
        protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs
            , MessageReporter progressUpdater, MessageReporter infoUpdater, int pointCount
            , ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
        {
            if (progressUpdater != null)
            {
                progressUpdater(string.Format("Starting convex hull filter using {0} points...", pointCount));
            }

            if (infoUpdater != null)
            {
                infoUpdater(string.Format("Starting convex hull filter using {0} points...", pointCount));
            }

            // Captured after the start messages, so the elapsed time reported at the end covers
            // the native call and little else.
            var time = DateTime.Now;

            // The native result is marshaled as a one-byte bool. False means the run failed or was
            // stopped, and the count is then not reported.
            if (!ApplyConvexHullFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs, pointCount, progressUpdater, infoUpdater, indicesOfRetained,  ref numberOfRetainedIndices))
            {
                errorMessage = "Convex hull filter was stopped";
                return false;
            }

            if (progressUpdater != null)
            {
                progressUpdater(string.Format("Convex hull filter complete. Retained {0} points.  {1}", numberOfRetainedIndices, time.FormatProcessingTime()));
            }

            if (infoUpdater != null)
            {
                infoUpdater(string.Format("Convex hull filter complete. Retained {0} points.  {1}", numberOfRetainedIndices, time.FormatProcessingTime()));
            }

            // Cleared on success, so text left in the caller's variable from an earlier run does
            // not survive.
            errorMessage = string.Empty;
            return true;
        }


        #region Additional public methods

        /// <summary>
        /// Public entry for points packed as X0,Y0,Z0,X1,Y1,Z1,... All three outputs are set before
        /// any check. On rejection the caller gets a null array and a zero count.
        /// </summary>
        public bool ApplyFilter(double[] points, int pointCount
            , MessageReporter progressUpdater, MessageReporter infoUpdater, out int[] indicesOfRetained, out int numberOfRetainedIndices, out string errorMessage)
        {
            errorMessage = "";

            indicesOfRetained = null;
            numberOfRetainedIndices = 0;

            // Rejects null, empty, a length not divisible by 3, or fewer than 3 * pointCount
            // values. For pointCount 4, 12 values pass and 14 fail the modulo. 15 values also
            // pass, and the fifth point is ignored.
            if (points == null || points.Length == 0 || points.Length < 3 * pointCount || points.Length % 3 != 0)
            {
                errorMessage = "Invalid point cloud data for filter.";
                return false;
            }

            // Null reporters are replaced with DummyUpdater, so the native side always receives a
            // callable function pointer.
            if (progressUpdater == null)
            {
                progressUpdater = DummyUpdater;
            }

            if (infoUpdater == null)
            {
                infoUpdater = DummyUpdater;
            }

            // A hull keeps a subset of its input, so pointCount slots are enough. Entries past
            // numberOfRetainedIndices keep their default of zero.
            indicesOfRetained = new int[pointCount];
            // The marshaler keeps the reporter delegates alive only for the duration of the call.
            // The native side must not hold on to the callbacks after it returns.
            return ApplyFilter(points, progressUpdater, infoUpdater, pointCount, ref indicesOfRetained, ref numberOfRetainedIndices, ref errorMessage);
        }



        protected bool ApplyFilter(double[] points
            , MessageReporter progressUpdater, MessageReporter infoUpdater, int pointCount
            , ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
        {
            if (progressUpdater != null)
            {
                progressUpdater(string.Format("Starting convex hull filter using {0} points...", pointCount));
            }

            if (infoUpdater != null)
            {
                infoUpdater(string.Format("Starting convex hull filter using {0} points...", pointCount));
            }

            var time = DateTime.Now;

            if (!ApplyConvexHullFilter(m_Filter, points, pointCount, progressUpdater, infoUpdater, indicesOfRetained, ref numberOfRetainedIndices))
            {
                errorMessage = "Convex hull filter was stopped";
                return false;
            }

            if (progressUpdater != null)
            {
                progressUpdater(string.Format("Convex hull filter complete. Retained {0} points. {1}", numberOfRetainedIndices, time.FormatProcessingTime()));
            }

            if (infoUpdater != null)
            {
                infoUpdater(string.Format("Convex hull filter complete. Retained {0} points.  {1}", numberOfRetainedIndices, time.FormatProcessingTime()));
            }

            errorMessage = string.Empty;
            return true;
        }
        #endregion

        /// <summary>
        /// While an apply is blocked in native code, this can only come from another thread or from
        /// a reporter callback. The apply then returns false with the "stopped" message.
        /// </summary>
        public override void StopFilter()
        {
            StopConvexHullFilter(m_Filter);
        }

        /// <summary>
        /// Releases the native instance held in m_Filter, created in the constructor.
        /// </summary>
        protected override void DisposeFilter(IntPtr filter)
        {
            DisposeConvexHullFilter(m_Filter);
        }
    }
}
