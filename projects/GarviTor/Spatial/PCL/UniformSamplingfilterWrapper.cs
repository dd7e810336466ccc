using System;
using System.Runtime.InteropServices;

namespace GarviTor.Spatial.PCL
{
    /// <summary>
    /// Owns one native uniform-sampling instance, created in the constructor and used by every call
    /// until DisposeFilter releases it. Stop therefore acts on whichever apply is running on this
    /// wrapper.
    /// </summary>
    public class UniformSamplingFilterWrapper : PCLFilterUsingIndices
    {
        #region Private members

        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateUniformSamplingFilter();

        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void DisposeUniformSamplingFilter(IntPtr instance);

        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool ApplyUniformSamplingFilter(IntPtr instance, double[] cloudX, double[] cloudY, double[] cloudZ, int pointCount, double voxelSize
            , [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter progressReporter, [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter infoReporter, int[] indices, ref int numberOfIndices);

        /// <summary>
        /// This has the same managed name as the whole-cloud overload but is bound to the separate
        /// "UsingIndices" export. ExactSpelling means the export name must match exactly.
        /// </summary>
        [DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplyUniformSamplingFilterUsingIndices", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool ApplyUniformSamplingFilter(IntPtr instance, double[] cloudX, double[] cloudY, double[] cloudZ, int[] indicesToUse, int indicesCount, double voxelSize
                , [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter progressReporter, [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter infoReporter, int[] indices, ref int numberOfIndices);

        [DllImport("./PCL/GarviTor.PCL.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void StopUniformSamplingFilter(IntPtr instance);

        #endregion

        #region Constructors
        /// <summary>
        /// Edge length of a sampling grid cell, in the cloud's coordinate units. It is read on
        /// every apply, so a change takes effect on the next run. With 0.1, a 1 x 1 x 1 block holds
        /// 1000 cells, so at most 1000 points survive from it.
        /// </summary>
        public double VoxelSize {get; set;}

        public UniformSamplingFilterWrapper() : base()
        {
            m_Filter = CreateUniformSamplingFilter();

            VoxelSize = 0.1;
        }

        public UniformSamplingFilterWrapper(double voxelSize) : base()
        {
            m_Filter = CreateUniformSamplingFilter();
            VoxelSize = voxelSize;
        }

        ~UniformSamplingFilterWrapper()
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
            // The native side writes into the caller's indicesOfRetained buffer and sets the
            // count. Only the first numberOfRetainedIndices entries are meaningful.
            if (!ApplyUniformSamplingFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs, pointCount, VoxelSize
                , progressUpdater, infoUpdater, indicesOfRetained, ref numberOfRetainedIndices))
            {
                return false;
            }

            // The order the indices for retained points does not necessarily follow an ascending order.
            // The retained points have to be sorted since we need expect the retained indices to be grouped and ordered 
            // according to  the segments in the input
            indicesOfRetained = ClipAndOrder(indicesOfRetained, numberOfRetainedIndices);

            return true;
        }

        /// <summary>
        /// This filter takes an segment from a point cloud as input. 
        /// </summary>
        protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs
            , MessageReporter progressUpdater, MessageReporter infoUpdater
            , int[] indicesToUse, int indicesCount
            , ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
        {
            if (!ApplyUniformSamplingFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs, indicesToUse, indicesCount, VoxelSize
                , progressUpdater, infoUpdater, indicesOfRetained, ref numberOfRetainedIndices))
            {
                return false;
            }

            // The order the indices for retained points does not necessarily follow an ascending order.
            // The retained points have to be sorted since we need expect the retained indices to be grouped and ordered 
            // according to  the segments in the input
            indicesOfRetained = ClipAndOrder(indicesOfRetained, numberOfRetainedIndices);

            return true;
        }

        public override void StopFilter()
        {
            // Acts on the native instance shared with any apply currently running on this wrapper.
            StopUniformSamplingFilter(m_Filter);
        }

        protected override void DisposeFilter(IntPtr filter)
        {
            DisposeUniformSamplingFilter(m_Filter);
        }
        #endregion
    }
}
