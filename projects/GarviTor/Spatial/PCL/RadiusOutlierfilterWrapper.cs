/*
 * Wraps a native radius outlier filter: the constructor creates a native instance and fixes the
 * search radius and minimum neighbour count, and each ApplyFilter override forwards the coordinate
 * arrays and those two values to it. One override filters a whole cloud and the other only the
 * points listed in an index array. The native side writes the retained point indices into a
 * caller-supplied array and their count into numberOfRetainedIndices. StopFilter and DisposeFilter
 * act on the same native handle.
 */
using System;
using System.Runtime.InteropServices;

namespace GarviTor.Spatial.PCL
{
    public class RadiusOutlierFilterWrapper : PCLFilterUsingIndices
    {
        #region Private members

        /// <summary>
        /// Radius of each neighbour search. It is readonly, so a different radius needs a new
        /// wrapper.
        /// </summary>
        private readonly double m_NeighboursSearchRadius;
        /// <summary>
        /// Neighbour count a point needs within the radius to be retained. It is fixed at
        /// construction, like the radius.
        /// </summary>
        private readonly int m_MininmumNeighbours;

        /// <summary>
        /// Returns the native handle that is stored in m_Filter and passed to every other native
        /// call here.
        /// </summary>
        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateRadiusOutlierFilter();

        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void DisposeRadiusOutlierFilter(IntPtr instance);

        /// <summary>
        /// Whole-cloud entry. The X, Y and Z arrays are read in parallel by point index, the
        /// callbacks are passed as native function pointers, and indicesOfRetained must already be
        /// allocated by the caller because the native side writes into it.
        /// </summary>
        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool ApplyRadiusOutlierFilter(IntPtr instance, double[] cloudX, double[] cloudY, double[] cloudZ, int pointCount
            , double neighboursSearchRadius, int mininmumNeighbours, [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter progressReporter
            , [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter infoReporter, int[] indicesOfRetained, ref int numberOfRetainedIndices);

        /// <summary>
        /// The EntryPoint maps this overload to the native variant that only considers the points
        /// listed in indicesToUse, with indicesCount giving how many there are.
        /// </summary>
        [DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplyRadiusOutlierFilterUsingIndices", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool ApplyRadiusOutlierFilter(IntPtr instance, double[] cloudX, double[] cloudY, double[] cloudZ, int[] indicesToUse, int indicesCount
            , double neighboursSearchRadius, int mininmumNeighbours, [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter progressReporter
            , [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter infoReporter, int[] indicesOfRetained, ref int numberOfRetainedIndices);

        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void StopRadiusOutlierFilter(IntPtr instance);
        #endregion

        #region Constructors
        /// <param name="neighboursSearchRadius">Neighbours search radius. Affects number of points retained after applying the filter</param>
        /// <param name="mininmumNeighbours">Minimum number of neighbours required. Affects number of points retained after applying the filter</param>
        public RadiusOutlierFilterWrapper(double neighboursSearchRadius, int mininmumNeighbours)
            : base()
        {
            // The handle must exist before any apply, stop or dispose call uses m_Filter.
            m_Filter = CreateRadiusOutlierFilter();


            m_NeighboursSearchRadius = neighboursSearchRadius;
            m_MininmumNeighbours = mininmumNeighbours;
        }

        ~RadiusOutlierFilterWrapper()
        {
            Dispose(false);
        }
        #endregion

        #region PCLFilterUsingIndices implementation
        /// <summary>
        /// This filter takes an entire point cloud as input. 
        /// </summary>
        protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs
            , MessageReporter progressUpdater, MessageReporter infoUpdater, int pointCount
            , ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
        {
            // The native result is returned as is: errorMessage is left unchanged, and unlike the
            // uniform sampling wrapper no ClipAndOrder step reorders or trims indicesOfRetained.
            return ApplyRadiusOutlierFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs, pointCount
                , m_NeighboursSearchRadius, m_MininmumNeighbours, progressUpdater, infoUpdater, indicesOfRetained, ref numberOfRetainedIndices);
        }

        /// <summary>
        /// This filter takes an segment from a point cloud as input. 
        /// </summary>
        protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs
            , MessageReporter progressUpdater, MessageReporter infoUpdater
            , int[] indicesToUse, int indicesCount
            , ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
        {
            // Same as the whole-cloud path, but only the points named in indicesToUse take part.
            return ApplyRadiusOutlierFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs, indicesToUse, indicesCount
                , m_NeighboursSearchRadius, m_MininmumNeighbours, progressUpdater, infoUpdater, indicesOfRetained, ref numberOfRetainedIndices);
        }

        public override void StopFilter()
        {
            // Tells the native instance to halt a run in progress, which then makes its apply call
            // return false.
            StopRadiusOutlierFilter(m_Filter);
        }

        protected override void DisposeFilter(IntPtr filter)
        {
            // Frees the native instance created in the constructor, through m_Filter.
            DisposeRadiusOutlierFilter(m_Filter);
        }
        #endregion
    }
}
