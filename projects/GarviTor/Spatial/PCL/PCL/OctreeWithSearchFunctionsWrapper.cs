/*
 * Wraps a native octree held through an opaque handle, built from a point cloud and then searched,
 * using calls into a native library loaded by P/Invoke. The constructor creates the native
 * instance, and BuildOctree passes it three parallel coordinate arrays. The native build writes
 * the tree depth, leaf count and branch count straight into this object's fields. The later query
 * methods pass that handle together with buffers the caller or the wrapper has allocated, and
 * several of them size their buffers from the cached leaf count, so they depend on an earlier
 * successful build. Dispose or the finalizer releases the native instance once and then zeroes the
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GarviTor.General.Extensions;
using GarviTor.Spatial.PointClouds;

namespace GarviTor.Spatial.PCL.PCL
{
    //  Octree
    //
    public class OctreeWithSearchFunctionsWrapper : IDisposable
    {
        /// <summary>
        /// Handle to the native octree instance, which every wrapper method passes as the first
        /// argument; it is set to zero once the instance has been released.
        /// </summary>
        private IntPtr m_Octree = IntPtr.Zero;
        /// <summary>
        /// Relative path, so where the library is found depends on how the runtime resolves it when
        /// the first native call is made.
        /// </summary>
        private const string DllPath = "./PCL/GarviTor.PCL.dll";
        /// <summary>
        /// Written by the native build through ref arguments, and zero until a build has run.
        /// </summary>
        private uint m_TreeDepth;
        /// <summary>
        /// Leaf count reported by the last build; the voxel retrieval methods size their output
        /// arrays from it, so it acts as the upper bound on how many voxels they can receive.
        /// </summary>
        private ulong m_LeafCount;
        private ulong m_BranchCount;
        /// <summary>
        /// Resolution and point count are stored before the native build is called, so after a
        /// failed build they hold the requested values and not those of an older tree.
        /// </summary>
        private double m_Resolution;
        private int m_PointCount;

        /// <summary>
        /// Returns the handle that the constructor stores; every other entry point except this one
        /// takes that handle.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateOctreeSearchClass();

        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void DisposeOctreeSearchClass(IntPtr instance);

        /// <summary>
        /// The I1 marshalling reads the native boolean as a single byte. The three coordinate
        /// arrays are parallel and must each hold at least pointCount entries. The three ref counts
        /// are written back into the caller's variables.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool BuildOctree(IntPtr instance,
            double[] cloudX,
            double[] cloudY,
            double[] cloudZ,
            int pointCount,
            double resolution,
            ref uint treeDepth,
            ref ulong leafCount,
            ref ulong branchCount);

        /// <summary>
        /// Per axis the maximum comes before the minimum, and both public overloads keep that same
        /// order.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void DefineBoundingBox(IntPtr instance, 
                                                     double maxX,
                                                     double minX,
                                                     double maxY,
                                                     double minY,
                                                     double maxZ,
                                                     double minZ);

        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ResetBoundingBox(IntPtr instance);

        /// <summary>
        /// Arrays of blittable element types are pinned for the call, so values the native side
        /// writes into pointIndices and squaredDistances are visible in the caller's arrays
        /// afterwards. The number written is reported through numberOfNeighboursFound.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool OctreeFindNearestNeighbours(IntPtr instance,
            double targetX,
            double targetY,
            double targetZ,
            int numberOfNeighboursSought,
            int[] pointIndices,
            double[] squaredDistances,
            ref int numberOfNeighboursFound);

        /// <summary>
        /// The native side fills clusterNumberOfPoint in place, and the wrapper never allocates it,
        /// so its length is the caller's responsibility.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool OctreeFindClusters(IntPtr instance,
                                                      int neighboursMinPoints,
                                                      double neighboursSearchRadius,
                                                      int[] clusterNumberOfPoint);

        /// <summary>
        /// The three coordinate buffers are allocated by the managed overloads from the leaf count,
        /// and the number of voxels actually filled comes back through numberOfOccupiedVoxels.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool GetOccupiedVoxelCentres(IntPtr instance,
            double[] occupiedVoxelsX,
            double[] occupiedVoxelsY,
            double[] occupiedVoxelsZ,
            ref int numberOfOccupiedVoxels);

        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool GetOccupiedVoxelMedians(IntPtr instance,
            double[] occupiedVoxelsX,
            double[] occupiedVoxelsY,
            double[] occupiedVoxelsZ,
            ref int numberOfOccupiedVoxels);

        /// <summary>
        /// Besides the voxel index triples, this fills a per-voxel point count array and returns a
        /// running total, filtered by threshold.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool GetOccupiedVoxelIndices(IntPtr instance,
            uint threshold,
            uint[] voxelIndicesX,
            uint[] voxelIndicesY,
            uint[] voxelIndicesZ,
            int[] containedPointsCount,
            ref int totalNumberOfContainedPoints,
            ref int numberOfOccupiedVoxels);

        /// <summary>
        /// Takes no position argument, so whichever voxel it reports is chosen by state held inside
        /// the native instance; ResetIterator is the only other call that takes no data.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool GetNextVoxel(IntPtr instance,
            ref uint voxelIndexX,
            ref uint voxelIndexY,
            ref uint voxelIndexZ,
            int[] pointIndices,
            ref int numberOfPointIndices);

        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool GetPointsInVoxel(IntPtr instance,
            double pointInVoxelX,
            double pointInVoxelY,
            double pointInVoxelZ,
            int[] pointIndices,
            ref int numberOfPointIndices);

        /// <summary>
        /// EntryPoint lets this overload bind to a different exported function than the
        /// coordinate-based GetPointsInVoxel, while keeping the same C# name.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "GetPointsInVoxelUsingIndex", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool GetPointsInVoxel(IntPtr instance,
            uint voxelIndexX,
            uint voxelIndexY,
            uint voxelIndexZ,
            int[] pointIndices,
            ref int numberOfPointIndices);

        /// <summary>
        /// Also bound through an explicit EntryPoint, which lets the C# name differ from the
        /// exported name.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "GetNumberOfPointsInVoxelUsingIndex", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool GetNumberOfPointsInVoxel(IntPtr instance,
            uint voxelIndexX,
            uint voxelIndexY,
            uint voxelIndexZ,
            ref int numberOfPointIndices);

        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ResetIterator(IntPtr instance);

        /// <summary>
        /// Named as storing a result; GetIndicesInMostRecentVoxelSearch receives only a buffer, so
        /// whatever it returns comes from state left in the native instance by an earlier call.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CheckVoxelOccupancyAndStore(IntPtr instance,
            double pointX,
            double pointY,
            double pointZ,
            uint threshold,
            out int numberOfPointsInVoxel);

        /// <summary>
        /// Receives a bare buffer with no length argument, so the managed wrapper's choice of
        /// buffer size is the only bound on it.
        /// </summary>
        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool GetIndicesInMostRecentVoxelSearch(IntPtr instance,
            int[] indicesInMostRecentVoxelSearch);

        [DllImport(DllPath, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CountOccupiedVoxels(IntPtr instance,
            uint threshold,
            out int numberOfOccupiedVoxels);

        /// <summary>
        /// These properties expose values cached from the most recent BuildOctree call, and all of
        /// them read zero before any build.
        /// </summary>
        public uint TreeDepth => m_TreeDepth;

        public ulong LeafCount => m_LeafCount;

        public ulong BranchCount => m_BranchCount;

        public double Resolution => m_Resolution;

        public int NumberOfPoints => m_PointCount;

        //  Constructors
        //
        public OctreeWithSearchFunctionsWrapper()
        {
            // The native instance is created as soon as the wrapper is constructed, and it stays
            // alive until Dispose or the finalizer releases it.
            m_Octree = CreateOctreeSearchClass();
        }

        //  Destructor
        //
        ~OctreeWithSearchFunctionsWrapper()
        {
#pragma warning disable IDISP007
            // Passing false skips GC.SuppressFinalize but still releases the native handle,
            // because that handle is unmanaged and would otherwise leak.
            Dispose(false);
#pragma warning restore IDISP007
        }

        /// <summary>
        /// Flattens any IBasePoint list into three coordinate arrays, builds from them, and turns
        /// the boolean result into an error message for the caller.
        /// </summary>
        public bool BuildOctree<T>(List<T> cloudPoints,
                                   double resolution,
                                   Action<string> progressUpdate,
                                   out string errorMessage)
                                   where T : IBasePoint
        {
            // Start as empty arrays; CloudToArrays takes them by ref, so it can replace them with
            // filled arrays.
            double[] cloudX = Array.Empty<double>();
            double[] cloudY = Array.Empty<double>();
            double[] cloudZ = Array.Empty<double>();
            cloudPoints.CloudToArrays(ref cloudX,
                                      ref cloudY,
                                      ref cloudZ);

            // cloudPoints.Count is passed as the point count, so the arrays produced by
            // CloudToArrays must hold at least that many entries.
            if (!BuildOctree(cloudX,
                             cloudY,
                             cloudZ,
                             cloudPoints.Count,
                             resolution,
                             progressUpdate))
            {
                errorMessage = "Failed to build octree";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        public bool BuildOctree(double[] cloudX,
            double[] cloudY,
            double[] cloudZ,
            int pointCount,
            double resolution,
            Action<string> progressUpdate = null)
        {
            // The resolution is shown in metres, so callers are expected to pass a voxel edge
            // length in metres.
            progressUpdate?.Invoke($"Building octree. Voxel size: {resolution}m, point count: {pointCount:n0}.");

            // Used only for the completion message, which is reported on success alone.
            var startTime = DateTime.Now;

            m_Resolution = resolution;
            m_PointCount = pointCount;
            // m_TreeDepth, m_LeafCount and m_BranchCount are passed by ref, so a successful build
            // updates the public properties directly with no copy step.
            if (!BuildOctree(m_Octree,
                             cloudX,
                             cloudY,
                             cloudZ,
                             pointCount,
                             resolution,
                             ref m_TreeDepth,
                             ref m_LeafCount,
                             ref m_BranchCount))
            {
                // A failed build returns without the completion message; the fields then hold
                // whatever the native call left in them.
                return false;
            }

            progressUpdate?.Invoke($"Octree building complete. {startTime.FormatProcessingTime("Elapsed time")}");
            return true;
        }

        public void DefineBoundingBox(ThreeDRange extents)
        {
            // Unpacks the range into the max-then-min order per axis that the native signature
            // uses.
            DefineBoundingBox(extents.XMax, extents.XMin, extents.YMax, extents.YMin, extents.ZMax, extents.ZMin);
        }

        public void DefineBoundingBox(double maxX,
            double minX,
            double maxY,
            double minY,
            double maxZ,
            double minZ)
        {
            DefineBoundingBox(m_Octree, maxX, minX, maxY, minY, maxZ, minZ);
        }

        public void ResetBoundingBox()
        {
            // Forwards only the handle; the box is cleared inside the native instance.
            ResetBoundingBox(m_Octree);
        }

        public bool OctreeFindNearestNeighbours(double targetX,
            double targetY,
            double targetZ,
            int numberOfNeighboursSought,
            ref int[] pointIndices,
            ref double[] squaredDistances,
            ref int numberOfNeighboursFound)
        {
            // Neither array is allocated here, so the caller supplies both buffers; the ref on
            // them has no effect because the same references are passed through.
            return OctreeFindNearestNeighbours(m_Octree,
                                               targetX,
                                               targetY,
                                               targetZ,
                                               numberOfNeighboursSought,
                                               pointIndices,
                                               squaredDistances,
                                               ref numberOfNeighboursFound);
        }

        public bool OctreeFindClusters(int neighboursMinPoints,
            double neighboursSearchRadius,
            ref int[] clusterNumberOfPoint,
            Action<string> progressUpdate,
            out string errorMessage)
        {
            // The search radius is reported in metres, matching the unit used for the build
            // resolution.
            progressUpdate?.Invoke($"Searching clusters. Min points: {neighboursMinPoints}, Search radius: {neighboursSearchRadius}m.");

            var startTime = DateTime.Now;

            // The caller's cluster array is filled in place through pinning; on failure the error
            // message is set and the completion message is skipped.
            if (!OctreeFindClusters(m_Octree,
                                    neighboursMinPoints,
                                    neighboursSearchRadius,
                                    clusterNumberOfPoint))
            {
                errorMessage = "Failed to find clusters";
                return false;
            }

            progressUpdate?.Invoke($"Searching clusters complete. {startTime.FormatProcessingTime("Elapsed time")}");

            errorMessage = string.Empty;
            return true;
        }

        public bool GetOccupiedVoxelCentres(out List<GeoXYZDataPoint> octreeVoxelPoints,
                                            Action<string> progressUpdate,
                                            out string errorMessage)
        {
            // Left null because the array overload below always allocates new buffers before the
            // native call.
            double[] x = null;
            double[] y = null;
            double[] z = null;
            int count = 0;
            if (!GetOccupiedVoxelCentres(ref x, ref y, ref z, ref count, progressUpdate))
            {
                errorMessage = "Failed to find octree voxels";
                // On failure the list is null, not empty, so callers must check the return value
                // before using it.
                octreeVoxelPoints = null;
                return false;
            }
            // Converts the three parallel coordinate arrays into point objects through
            // CloudFromArrays.
            octreeVoxelPoints = x.CloudFromArrays(y, z);
            errorMessage = string.Empty;
            return true;
        }

        public bool GetOccupiedVoxelCentres(ref double[] occupiedVoxelsX,
            ref double[] occupiedVoxelsY,
            ref double[] occupiedVoxelsZ,
            ref int numberOfOccupiedVoxels,
            Action<string> progressUpdate = null)
        {
            // Buffers are sized from the leaf count of the last build. For example, a tree with
            // 1,200 leaves gets three arrays of 1,200 doubles. Before any build the leaf count is
            // zero and the arrays are empty.
            occupiedVoxelsX = new double[m_LeafCount];
            occupiedVoxelsY = new double[m_LeafCount];
            occupiedVoxelsZ = new double[m_LeafCount];

            progressUpdate?.Invoke("Retrieving octree voxels.");

            var startTime = DateTime.Now;
            // The native side fills the buffers and writes how many voxels it stored into
            // numberOfOccupiedVoxels.
            if (!GetOccupiedVoxelCentres(m_Octree,
                occupiedVoxelsX,
                occupiedVoxelsY,
                occupiedVoxelsZ,
                ref numberOfOccupiedVoxels))
            {
                return false;
            }
            progressUpdate?.Invoke("Retrieval complete. " + startTime.FormatProcessingTime("Elapsed time"));
            return true;
        }

        /// <summary>
        /// Same flow as GetOccupiedVoxelCentres, but it calls the median variant of the native
        /// retrieval.
        /// </summary>
        public bool GetOccupiedVoxelMedians(out List<GeoXYZDataPoint> octreeVoxelPoints,
                                            Action<string> progressUpdate,
                                            out string errorMessage)
        {
            double[] x = null;
            double[] y = null;
            double[] z = null;
            int count = 0;
            // The array overload allocates the buffers, so the null locals are replaced before
            // CloudFromArrays reads them.
            if (!GetOccupiedVoxelMedians(ref x, ref y, ref z, ref count, progressUpdate))
            {
                errorMessage = "Failed to find octree voxels";
                octreeVoxelPoints = null;
                return false;
            }
            octreeVoxelPoints = x.CloudFromArrays(y, z);
            errorMessage = string.Empty;
            return true;
        }

        public bool GetOccupiedVoxelMedians(ref double[] occupiedVoxelsX,
            ref double[] occupiedVoxelsY,
            ref double[] occupiedVoxelsZ,
            ref int numberOfOccupiedVoxels,
            Action<string> progressUpdate = null)
        {
            // Sized from the leaf count exactly as in the centre retrieval, so this also needs a
            // completed build first.
            occupiedVoxelsX = new double[m_LeafCount];
            occupiedVoxelsY = new double[m_LeafCount];
            occupiedVoxelsZ = new double[m_LeafCount];

            progressUpdate?.Invoke("Retrieving octree voxels.");

            var startTime = DateTime.Now;

            if (!GetOccupiedVoxelMedians(m_Octree,
                occupiedVoxelsX,
                occupiedVoxelsY,
                occupiedVoxelsZ,
                ref numberOfOccupiedVoxels))
            {
                // On failure the freshly allocated buffers are still assigned to the caller's
                // references, holding whatever the native call wrote.
                return false;
            }
            progressUpdate?.Invoke("Retrieval complete. " + startTime.FormatProcessingTime("Elapsed time"));
            return true;
        }

        /// <summary>
        /// Convenience overload that passes a threshold of zero and drops the per-voxel point
        /// counts and the total.
        /// </summary>
        public bool GetOccupiedVoxelIndices(ref uint[] voxelIndicesX,
            ref uint[] voxelIndicesY,
            ref uint[] voxelIndicesZ,
            ref int numberOfOccupiedVoxels)
        {
            int[] containedPointsCount = null;
            int totalNumberOfContainedPoints = 0;

            // 0u selects the unsigned threshold overload; the discarded locals exist only to
            // satisfy its ref parameters.
            return GetOccupiedVoxelIndices(0u,
                ref voxelIndicesX, ref voxelIndicesY, ref voxelIndicesZ,
                ref containedPointsCount,
                ref totalNumberOfContainedPoints,
                ref numberOfOccupiedVoxels);
        }

        public bool GetOccupiedVoxelIndices(uint threshold,
            ref uint[] voxelIndicesX,
            ref uint[] voxelIndicesY,
            ref uint[] voxelIndicesZ,
            ref int[] containedPointsCount,
            ref int totalNumberOfContainedPoints,
            ref int numberOfOccupiedVoxels)
        {
            // All four output arrays, including the per-voxel point counts, get one slot per leaf,
            // so the native side has room for every leaf voxel.
            voxelIndicesX = new uint[m_LeafCount];
            voxelIndicesY = new uint[m_LeafCount];
            voxelIndicesZ = new uint[m_LeafCount];
            containedPointsCount = new int[m_LeafCount];

            // The threshold is passed through unchanged; the total and the occupied-voxel count
            // come back through the caller's ref variables.
            return GetOccupiedVoxelIndices(m_Octree,
                threshold, 
                voxelIndicesX,
                voxelIndicesY,
                voxelIndicesZ,
                containedPointsCount,
                ref totalNumberOfContainedPoints,
                ref numberOfOccupiedVoxels);
        }

        public bool GetNextVoxel(ref uint voxelIndexX,
                                 ref uint voxelIndexY,
                                 ref uint voxelIndexZ,
                                 ref int[] pointIndices,
                                 ref int numberOfPointIndices)
        {
            // The caller's pointIndices buffer is passed as is, not reallocated, so it must
            // already exist. The three voxel indices and the point count are written back by ref.
            return GetNextVoxel(m_Octree,
                ref voxelIndexX,
                ref voxelIndexY,
                ref voxelIndexZ,
                pointIndices,
                ref numberOfPointIndices);
        }

        public bool GetPointsInVoxel(double pointInVoxelX,
                                     double pointInVoxelY,
                                     double pointInVoxelZ,
                                     ref int[] pointIndices,
                                     ref int numberOfPointIndices)
        {
            // Looks up the voxel that contains the given coordinates, filling the caller's buffer
            // and setting numberOfPointIndices.
            return GetPointsInVoxel(m_Octree,
                pointInVoxelX,
                pointInVoxelY,
                pointInVoxelZ,
                pointIndices,
                ref numberOfPointIndices);
        }

        public bool GetPointsInVoxel(uint voxelIndexX,
                                     uint voxelIndexY,
                                     uint voxelIndexZ,
                                     ref int[] pointIndices,
                                     ref int numberOfPointIndices)
        {
            // Calls the index-based native entry point; the overload is chosen by the uint
            // argument types.
            return GetPointsInVoxel(m_Octree,
                voxelIndexX,
                voxelIndexY,
                voxelIndexZ,
                pointIndices,
                ref numberOfPointIndices);
        }

        public bool GetNumberOfPointsInVoxel(uint voxelIndexX,
            uint voxelIndexY,
            uint voxelIndexZ,
            ref int numberOfPointIndices)
        {
            // Reports only a count, so it can be used to size a buffer before calling the
            // index-based GetPointsInVoxel.
            return GetNumberOfPointsInVoxel(m_Octree,
                voxelIndexX,
                voxelIndexY,
                voxelIndexZ,
                ref numberOfPointIndices);
        }

        /// <summary>
        /// Collects point indices for a selection of voxels, each identified by a sample
        /// coordinate. Entry i of voxelIndices picks a row of the coordinate arrays, and that
        /// voxel's points are appended to pointIndices. For example, voxelIndices {4, 9} where
        /// voxel 4 holds 3 points and voxel 9 holds 5 fills pointIndices[0..2], then [3..7], and
        /// countOfPointIndices ends at 8.
        /// </summary>
        public bool RetrieveIndicesFromVoxels(double[] xValues,
                                              double[] yValues,
                                              double[] zValues,
                                              int[] voxelIndices,
                                              int countOfVoxelIndices,
                                              Action<string> progressUpdate,
                                              ref int[] pointIndices,
                                              out int countOfPointIndices,
                                              out string errorMessage)
        {
            var startTime = DateTime.Now;

            progressUpdate?.Invoke($"Retrieve points from {countOfVoxelIndices} octree voxels");
            // Appending starts at offset zero, so any earlier contents of pointIndices are
            // overwritten from the start.
            countOfPointIndices = 0;
            int count = 0;
            // One scratch buffer is reused for every voxel and is the same length as the output,
            // so any single voxel that fits in the output also fits here.
            int[] indices = new int[pointIndices.Length];
            for (int i = 0; i < countOfVoxelIndices; i ++)
            {
                if (!GetPointsInVoxel(xValues[voxelIndices[i]],
                                      yValues[voxelIndices[i]],
                                      zValues[voxelIndices[i]],
                                      ref indices,
                                      ref count))
                {
                    errorMessage = "Failed to retrieve points from octree";
                    return false;
                }
                // count was just set by the native call for this voxel, so only the indices for
                // that voxel are appended after the ones already collected.
                Array.Copy(indices, 0, pointIndices, countOfPointIndices, count);
                countOfPointIndices = countOfPointIndices + count;
            }
            progressUpdate?.Invoke($"Completed retrieving {countOfPointIndices} points from octree. {startTime.FormatProcessingTime("Elapsed time")}");
            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Same accumulation as the coordinate version, but each voxel is addressed by its integer
        /// index triple. selectedIndices picks rows of the three index arrays, such as those filled
        /// by GetOccupiedVoxelIndices.
        /// </summary>
        public bool RetrieveIndicesFromVoxels(uint[] voxelIndicesX,
                                              uint[] voxelIndicesY,
                                              uint[] voxelIndicesZ,
                                              int[] selectedIndices,
                                              int countOfVoxelIndices,
                                              Action<string> progressUpdate,
                                              ref int[] pointIndices,
                                              out int countOfPointIndices,
                                              out string errorMessage)
        {
            var startTime = DateTime.Now;

            progressUpdate?.Invoke($"Retrieve points from {countOfVoxelIndices} octree voxels");
            countOfPointIndices = 0;
            int count = 0;
            // Scratch buffer shared across iterations, sized like the output for the same reason
            // as in the coordinate version.
            int[] indices = new int[pointIndices.Length];
            for (int i = 0; i < countOfVoxelIndices; i++)
            {
                if (!GetPointsInVoxel(voxelIndicesX[selectedIndices[i]],
                                      voxelIndicesY[selectedIndices[i]],
                                      voxelIndicesZ[selectedIndices[i]],
                                      ref indices,
                                      ref count))
                {
                    errorMessage = "Failed to retrieve points from octree";
                    return false;
                }
                // Each voxel's indices are copied at the current end of the output, so the voxels
                // appear in the order given by selectedIndices.
                Array.Copy(indices, 0, pointIndices, countOfPointIndices, count);
                countOfPointIndices = countOfPointIndices + count;
            }
            progressUpdate?.Invoke($"Completed retrieving {countOfPointIndices} points from octree. {startTime.FormatProcessingTime("Elapsed time")}");
            errorMessage = string.Empty;
            return true;
        }

        public void ResetIterator()
        {
            // Passes only the handle, so it can only affect state kept inside the native instance,
            // such as the voxel walk that GetNextVoxel reports.
            ResetIterator(m_Octree);
        }

        public bool CheckVoxelOccupancyAndStore(double pointX,
                                                double pointY,
                                                double pointZ,
                                                uint threshold,
                                                out int numberOfPointsInVoxel)
        {
            // The point count comes back as an out value and is assigned by the native call.
            return CheckVoxelOccupancyAndStore(m_Octree,
                                               pointX,
                                               pointY,
                                               pointZ,
                                               threshold,
                                               out numberOfPointsInVoxel);
        }

        /// <summary>
        /// The buffer length is whatever count the caller passes, and it is the only limit on what
        /// the native side writes into it.
        /// </summary>
        public void GetIndicesInMostRecentVoxelSearch(int numberOfPointsInCloud1Voxel,
                                                      out int[] indicesInMostRecentVoxelSearch)
        {
            indicesInMostRecentVoxelSearch = new int[numberOfPointsInCloud1Voxel];
            // The boolean result of the native call is discarded, so this method cannot report
            // failure.
            GetIndicesInMostRecentVoxelSearch(m_Octree,
                                              indicesInMostRecentVoxelSearch);
        }

        public bool CountOccupiedVoxels(uint threshold,
                                        out int numberOfPointsInVoxel)
        {
            // The caller's out value receives the count that the native side reports through its
            // numberOfOccupiedVoxels parameter.
            return CountOccupiedVoxels(m_Octree,
                                       threshold,
                                       out numberOfPointsInVoxel);
        }

        private void DisposeOctree(IntPtr filter)
        {
            // Releases the instance held in m_Octree; Dispose(bool) zeroes the field right after
            // this call.
            DisposeOctreeSearchClass(m_Octree);
        }

        //  IDisposable
        //
        public void Dispose()
        {
            // Explicit disposal passes true, which also stops the finalizer from running later.
            Dispose(true);
        }

        //  The bulk of the clean-up code is implemented in Dispose(bool)
        //
        protected virtual void Dispose(bool disposing)
        {
            // The zero check combined with the reset below makes repeated Dispose calls, and a
            // finalizer run after Dispose, into no-ops. Without the reset the same native instance
            // would be released twice.
            if (m_Octree != IntPtr.Zero)
            {
                DisposeOctree(m_Octree);
                m_Octree = IntPtr.Zero;
            }

            if (disposing)
            {
                // Only reached on explicit disposal; the finalizer path passes false and skips it
                // because the object is already being finalized.
                GC.SuppressFinalize(this);
            }
        }

    }
}
