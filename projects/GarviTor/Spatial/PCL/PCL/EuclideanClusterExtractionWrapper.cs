/*
 * Wraps a native Euclidean clustering filter through P/Invoke: the constructor creates the native
 * instance and hands it callbacks that forward messages to the logger, ApplyFilter runs clustering
 * on a point cloud given as three coordinate arrays, and GetCluster or GetClusters then fetch the
 * point indices of each cluster. Calls must come in that order, since the cluster count from the
 * last successful ApplyFilter gates every fetch. The per-cluster sizes are fetched lazily on the
 * first read and cached until the next ApplyFilter. The native instance is released by Dispose or,
 * failing that, by the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GarviTor.Spatial.PCL.PCL
{
    public class EuclideanClusterExtractionWrapper
    {
        protected const string DllPath = "./PCL/GarviTor.PCL.dll";

        /// <summary>
        /// Matches the native callback signature; the string arrives as a narrow C string and is
        /// marshalled to a managed string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MessageReporter([MarshalAs(UnmanagedType.LPStr)] string message);

        /// <summary>
        /// Native filter handle; zero means released, which stops Dispose from freeing it twice.
        /// </summary>
        protected IntPtr m_Filter;
        private readonly Action<string> m_LoggerInfo;
        private readonly Action<string> m_LoggerError;
        /// <summary>
        /// Stored in fields so the delegates passed to native code stay reachable for the wrapper's
        /// lifetime and are not collected while native code can still call them.
        /// </summary>
        private readonly MessageReporter m_InfoMessageReporter;
        private readonly MessageReporter m_ErrorMessageReporter;

        /// <summary>
        /// Count from the last successful ApplyFilter; zero makes every cluster read fail.
        /// </summary>
        private int m_CountOfClusters = 0;
        /// <summary>
        /// Per-cluster point counts, filled on the first cluster read and used to size the index
        /// arrays.
        /// </summary>
        private int[] m_ClusterSizes = null;

        [DllImport(DllPath, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateEuclideanClusterExtractionFilter(
            [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter infoReporter,
            [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter errorReporter);

        [DllImport(DllPath, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void DisposeEuclideanClusterExtractionFilter(IntPtr instance);

        /// <summary>
        /// The native side writes the number of clusters found into numberOfClusters.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool ApplyEuclideanClusterExtractionFilter(IntPtr instance,
            double[] cloudX, double[] cloudY, double[] cloudZ,
            int pointCount,
            double clusterTolerance, int minClusterSize, int maxClusterSize,
            [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter progressReporter,
            ref int numberOfClusters);

        /// <summary>
        /// EntryPoint maps this overload onto the separate native function that clusters only the
        /// listed point indices.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "ApplyEuclideanClusterExtractionFilterUsingIndices", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool ApplyEuclideanClusterExtractionFilter(IntPtr instance,
            double[] cloudX, double[] cloudY, double[] cloudZ,
            int[] indicesToUse, int indicesCount,
            double clusterTolerance, int minClusterSize, int maxClusterSize,
            [MarshalAs(UnmanagedType.FunctionPtr)] MessageReporter progressReporter,
            ref int numberOfClusters);

        [DllImport(DllPath, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void StopEuclideanClusterExtractionFilter(IntPtr instance);


        /// <summary>
        /// The native side fills clusterSizes, so the array must already hold one slot per cluster.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool GetEuclideanClusterSizes(IntPtr instance, int[] clusterSizes);

        [DllImport(DllPath, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool GetEuclideanCluster(IntPtr instance,
            int clusterIndex, int[] indices, ref int numberOfIndices);

        [DllImport(DllPath, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool UseFastEuclideanClustering(IntPtr instance);

        [DllImport(DllPath, ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern bool SetFastClusteringQuality(IntPtr instance, double quality);


        /// <summary>
        /// Releases the native filter and suppresses the finalizer, so after this call the
        /// finalizer will not run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The check and reset make repeated calls, or a finalizer run after an earlier
            // release, harmless.
            if (m_Filter != IntPtr.Zero)
            {
                this.DisposeFilter(m_Filter);
                m_Filter = IntPtr.Zero;
            }

            if (disposing)
            {
                //some derived classes use a code path that can't dispose managed
                //resources since it is running in the finalizer thread
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Rejects a missing coordinate array, arrays of different lengths, or an empty cloud, e.g.
        /// 10 X values with 9 Y values fail.
        /// </summary>
        protected bool ValidateAndSetupParameters(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
                                                  ref MessageReporter progressUpdater,
                                                  out string errorMessage)

        {
            errorMessage = "";
            if (cloudPointXs == null || cloudPointYs == null || cloudPointZs == null ||
                cloudPointXs.Length != cloudPointYs.Length ||
                cloudPointXs.Length != cloudPointZs.Length ||
                cloudPointXs.Length == 0)
            {
                errorMessage = "Invalid point cloud data for filter.";
                return false;
            }
            if (progressUpdater == null)
            {
                // Swaps a null reporter for a no-op so native code always receives a callable
                // function pointer.
                progressUpdater = DummyUpdater;
            }
            return true;
        }

        protected void DummyUpdater(string message)
        {
        }

        //---------- Public ----------------

        public double ClusterTolerance { get; set; }
        /// <summary>
        /// With these defaults no cluster is dropped for size; ClusterTolerance has no initialiser
        /// and starts at zero.
        /// </summary>
        public int MinClusterSize { get; set; } = 1;
        public int MaxClusterSize { get; set; } = int.MaxValue;


        public EuclideanClusterExtractionWrapper(GarviTor.General.Logging.Logger logger)
        {
            m_LoggerInfo = logger.Info;
            m_LoggerError = logger.Error;
            // Wraps the logger methods as native-callable delegates; these exact instances are
            // both passed to native code and held in fields.
            m_InfoMessageReporter = m_LoggerInfo.Invoke;
            m_ErrorMessageReporter = m_LoggerError.Invoke;
            m_Filter = CreateEuclideanClusterExtractionFilter(m_InfoMessageReporter, m_ErrorMessageReporter);
        }

        //~EuclideanClusterExtractionWrapper. Note there MUST be a finalizer in this class.
        //This is because we can only reliably clean up managed Cpp code when the Dispose method is called.
        //However, in the event that something goes wrong, we need the garbage collector to call Dispose
        ~EuclideanClusterExtractionWrapper()
        {
            //Since we're in the finalizer thread, neither this Dispose is not allow to destruct managed resources.
            //If this finalizer wasn't here, we would never be able to destruct managed resources, but since it is here,
            //we have a working and exception-free Dispose when we're sure that it is safe to trash managed resources.
            Dispose(false);
        }

        public void UseFastClustering()
        {
            UseFastEuclideanClustering(m_Filter);
        }

        /// <summary>
        /// The native call returns false for an unacceptable quality, which becomes the error
        /// message here.
        /// </summary>
        public bool SetFastClusteringQuality(double quality, out string errorMessage)
        {
            if (!SetFastClusteringQuality(m_Filter, quality))
            {
                errorMessage = "Quality value is out of acceptable range";
                return false;
            }
            errorMessage = string.Empty;
            return true;
        }

        public bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
                                 MessageReporter progressUpdater,
                                 int pointCount, ref int numberOfClusters, out string errorMessage)
        {
            // Clears results of any earlier run first, so a failed run leaves no stale count or
            // sizes for the getters.
            m_CountOfClusters = 0;
            m_ClusterSizes = null;

            if (!ValidateAndSetupParameters(cloudPointXs, cloudPointYs, cloudPointZs, ref progressUpdater,
                                            out errorMessage))
            {
                return false;
            }

            // pointCount is passed through as given, alongside the arrays.
            if (!ApplyEuclideanClusterExtractionFilter(m_Filter,
                                             cloudPointXs, cloudPointYs, cloudPointZs,
                                             pointCount,
                                             this.ClusterTolerance, this.MinClusterSize, this.MaxClusterSize,
                                             progressUpdater,
                                             ref numberOfClusters))
            {
                // The native side reports its own errors through the error callback given at
                // construction.
                errorMessage = string.Empty; //message reporting happens in wrapped code
                return false;
            }

            // Recorded only on success, so the getters stay disabled after any failure.
            m_CountOfClusters = numberOfClusters;
            return true;
        }
        /// <summary>
        /// Same flow as the other ApplyFilter, but only the points listed in indicesToUse are
        /// clustered.
        /// </summary>
        public bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
                                 MessageReporter progressUpdater,
                                 int[] indicesToUse, int indicesCount,
                                 ref int numberOfClusters, out string errorMessage)
        {
            m_CountOfClusters = 0;
            m_ClusterSizes = null;

            if (!ValidateAndSetupParameters(cloudPointXs, cloudPointYs, cloudPointZs, ref progressUpdater,
                                            out errorMessage))
            {
                return false;
            }

            if (!ApplyEuclideanClusterExtractionFilter(m_Filter,
                                         cloudPointXs, cloudPointYs, cloudPointZs,
                                         indicesToUse, indicesCount,
                                         this.ClusterTolerance, this.MinClusterSize, this.MaxClusterSize,
                                         progressUpdater,
                                         ref numberOfClusters))
            {
                errorMessage = string.Empty; //message reporting happens in wrapped code
                return false;
            }

            m_CountOfClusters = numberOfClusters;
            return true;
        }

        //-------------------
        public bool GetCluster(int clusterIndex, out int[] indices, ref int numberOfIndices)
        {
            if (m_CountOfClusters == 0)
            {
                indices = null;
                return false;
            }
            // The sizes are fetched once per run and reused by every later read.
            if (m_ClusterSizes == null)
            {
                if (!GetClusterSizes())
                {
                    indices = null;
                    return false;
                }
            }

            // numberOfIndices is passed on to the native call unchanged.
            return GetEuclideanCluster(clusterIndex, out indices, ref numberOfIndices);
        }
        public bool GetClusters(out List<int[]> clusters)
        {
            if (m_CountOfClusters == 0)
            {
                clusters = null;
                return false;
            }

            if (m_ClusterSizes == null)
            {
                if (!GetClusterSizes())
                {
                    clusters = null;
                    return false;
                }
            }

            // Indices are fetched one cluster at a time through the same helper as GetCluster.
            clusters = new List<int[]>(m_ClusterSizes.Length);
            for (int i = 0; i < m_CountOfClusters; ++i)
            {
                // Reset per cluster, since the helper passes it by reference to native code.
                int numberOfIndices = 0;
                int[] indices;
                // A cluster that is empty or fails to load is skipped, so the list can be shorter
                // than the cluster count and its positions need not match cluster indices.
                if (GetEuclideanCluster(i, out indices, ref numberOfIndices))
                {
                    clusters.Add(indices);
                }
            }
            return true;
        }
        //-------------------
        public void StopFilter()
        {
            StopEuclideanClusterExtractionFilter(m_Filter);
        }
        //-------------------
        protected void DisposeFilter(IntPtr filter)
        {
            DisposeEuclideanClusterExtractionFilter(m_Filter);
        }

        private bool GetEuclideanCluster(int clusterIndex, out int[] indices, ref int numberOfIndices)
        {
            // Indices at or past the number of cached sizes fail without calling native code.
            if (m_ClusterSizes.Length <= clusterIndex)
            {
                indices = null;
                return false;
            }
            // An empty cluster fails without a native call, e.g. with sizes {120, 0, 45} index 1
            // returns false.
            if (m_ClusterSizes[clusterIndex] == 0)
            {
                indices = null;
                return false;
            }

            // Sized from the cached count so the native side can fill it, e.g. 45 slots for index
            // 2 above.
            indices = new int[m_ClusterSizes[clusterIndex]];

            return GetEuclideanCluster(m_Filter, clusterIndex, indices, ref numberOfIndices);
        }

        private bool GetClusterSizes()
        {
            if (m_CountOfClusters == 0)
            {
                return false;
            }
            // One slot per cluster found by the last ApplyFilter, filled by the native call below.
            m_ClusterSizes = new int[m_CountOfClusters];
            if (!GetEuclideanClusterSizes(m_Filter, m_ClusterSizes))
            {
                return false;
            }

            return true;
        }
    }
}
