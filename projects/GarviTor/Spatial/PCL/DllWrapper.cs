/*
 * Static P/Invoke bridge to a native point-cloud library, plus managed overloads that reshape what
 * goes in and what comes out. The ICP overloads pass coordinates as parallel arrays and allocate
 * the 16-value matrix and score variables that the native call fills. They build an ICPResults
 * only when that call succeeds. The normal overloads check either a search radius or a neighbour
 * count and pass zero for the other, then turn the native output arrays into GeoXYZDataPoint
 * lists. ComputeLAZNormalsAndWriteToFiles chains a LAZ read, an optional shift of coordinates, an
 * octree, a trajectory spline and per-block normal calculation into binary files, and a nested
 * wrapper runs MLS smoothing through a create, apply and dispose sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

using laszip.net;
using MathNet.Numerics.LinearAlgebra;
using GarviTor.DataFiles.Files;
using GarviTor.Spatial.LASZ;
using GarviTor.Spatial.Transformations;
using GarviTor.Spatial.Interpolants;
using GarviTor.Spatial.PointClouds;
using LasPointReader = GarviTor.Spatial.LASZFiles.LasPointReaderArrayAndTime;
using MathNet.Spatial.Euclidean;
using System.IO;

namespace GarviTor.Spatial.PCL
{
    /// <summary>
    /// Turns off the runtime's per-call security stack walk for the native calls declared in this
    /// class.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static class DllWrapper
    {
        const string DllPath = "./PCL/GarviTor.PCL.dll";

        #region ICP Wrapper
        /// <summary>
        /// Native entry point. The caller allocates every output array, including the 16-element
        /// transformMatrix, and the ref scalars receive the fitness scores, the iteration count and
        /// the correspondence count. One managed overload below passes null for the aligned arrays
        /// when aligned points are not wanted.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "ICP3D", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ICP3D(
            double[] targetX, double[] targetY, double[] targetZ,
            double[] sourceX, double[] sourceY, double[] sourceZ,
            int targetPointCount, int sourcePointCount,
            int maxIterations, double fitnessEpsilon, double transformationEpsilon, double transformationRotationEpsilon, double maxCorrespondenceDistance,
            ICP.EstimationType transformEstimationType, 
            double[] alignedX, double[] alignedY, double[] alignedZ,
            double[] transformMatrix,
            ref double fitnessScore, ref double fitnessScoreToCorrespondences, ref int iterations, ref int correspondences,
            float translationXConstraint, float translationYConstraint, float translationZConstraint,
            float rotationAroundXConstraint, float rotationAroundYConstraint, float rotationAroundZConstraint,
            bool debug);

        public static bool ICP2D(
            double[] targetX, double[] targetY,
            double[] sourceX, double[] sourceY,
            ICP.ICPOptions options,
            out ICPResults results,            
            bool debug=false
            )
        {
            // Runs 2D alignment as 3D with every Z at zero, because new double arrays start
            // zeroed. Only the X arrays' lengths are used, so each Y array must match its X array.
            double[] targetZ = new double[targetX.Length];
            double[] sourceZ = new double[sourceX.Length];
            return ICP3D(targetX, targetY, targetZ, sourceX, sourceY, sourceZ, options, out results, debug);
        }

        public static bool ICP3D(
            double[] targetX, double[] targetY, double[] targetZ,
            double[] sourceX, double[] sourceY, double[] sourceZ,
            ICP.ICPOptions options,
            out ICPResults results,
            bool debug = false)
        {
            double[] transformMatrix = new double[16];
            double fitnessScore = 0;
            double fitnessScoreToCorrespondences = 0;
            int iterations = 0;
            int correspondences = 0;

            // results stays null whenever the native call reports failure; the matrix and scores
            // are read only after the call succeeds.
            results = null;

            if (!ICP3D(
                targetX, targetY, targetZ, sourceX, sourceY, sourceZ, targetX.Length, sourceX.Length,
                options.MaxIterations, options.FitnessEpsilon, options.TranslationEpsilon, 
                options.RotationEpsilon, options.MaxCorrespondenceDistance, options.TransformationEstimation,
                null, null, null,
                transformMatrix,
                ref fitnessScore, ref fitnessScoreToCorrespondences, ref iterations, ref correspondences,
                options.TranslationXConstraint, options.TranslationYConstraint, options.TranslationZConstraint,
                options.RotationAroundXConstraint, options.RotationAroundYConstraint, options.RotationAroundZConstraint,
                debug)
                )
            {
                return false;
            }
            // The flat matrix goes through ICPResults' array constructor, which unpacks it row by
            // row into a 4x4 Matrix.
            results = new ICPResults(iterations, fitnessScore, fitnessScoreToCorrespondences, correspondences, transformMatrix);
            return true;
        }

        public static bool ICP3D(
            double[] targetX, double[] targetY, double[] targetZ,
            double[] sourceX, double[] sourceY, double[] sourceZ,
            ICP.ICPOptions options,
            out ICPResults results,
            out double[] alignedX, out double[] alignedY, out double[] alignedZ,
            bool debug=false
            )
        {
            int sourcePointCount = sourceX.Length;

            // The aligned buffers are sized to the source cloud and are handed back even when the
            // native call fails, so callers must check the return value before reading them.
            alignedX = new double[sourcePointCount];
            alignedY = new double[sourcePointCount];
            alignedZ = new double[sourcePointCount];

            double[] transformMatrix = new double[16];
            double fitnessScore = 0;
            double fitnessScoreToCorrespondences = 0;
            int iterations = 0;
            int correspondences = 0;

            results = null;

            if (!ICP3D(
                targetX, targetY, targetZ, sourceX, sourceY, sourceZ, targetX.Length, sourcePointCount,
                options.MaxIterations, options.FitnessEpsilon, options.TranslationEpsilon, 
                options.RotationEpsilon, options.MaxCorrespondenceDistance, options.TransformationEstimation,
                alignedX, alignedY, alignedZ,
                transformMatrix, 
                ref fitnessScore, ref fitnessScoreToCorrespondences, ref iterations, ref correspondences,
                options.TranslationXConstraint, options.TranslationYConstraint, options.TranslationZConstraint,
                options.RotationAroundXConstraint, options.RotationAroundYConstraint, options.RotationAroundZConstraint,
                debug)
                )
            {
                return false;
            }
            results = new ICPResults(iterations, fitnessScore, fitnessScoreToCorrespondences,
                correspondences, transformMatrix);
            return true;
        }
        #endregion

        #region Normal Calculations
        /// <summary>
        /// The caller allocates normalZ, and the native routine writes one entry per point into it.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "CalculateNormalZs", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CalculateNormalZs(
            double[] cloudX, double[] cloudY, double[] cloudZ, int pointCount,
            double searchRadius, int neighboursToSearch,
            double[] normalZ
            );

        public static bool CalculateNormalZs(
            List<PointCloudPoint> cloudPoints,
            double searchRadius,
            out double[] normalZ, out string errorMessage
            )
        {
            normalZ = null;

            
            // Any value below double.Epsilon, including zero and negatives, is refused. The radius
            // path then passes zero neighbours to the shared overload.
            if (searchRadius < double.Epsilon) {
                errorMessage = "The search radius for normals must be greater than 0.";
                return false;
            }
            return CalculateNormalZs(cloudPoints, searchRadius, 0, out normalZ, out errorMessage);
            
        }

        public static bool CalculateNormalZs(
            List<PointCloudPoint> cloudPoints,
            uint neighboursToSearch,
            out double[] normalZ, out string errorMessage
            )
        {
            normalZ = null;


            // A uint fails this check only at zero. The radius is passed as zero, so the neighbour
            // count is the only non-zero search parameter.
            if (neighboursToSearch < 1)
            {
                errorMessage = "The number of neighbouring points for normals calculations must be greater than 0.";
                return false;
            }
            return CalculateNormalZs(cloudPoints, 0, (int)neighboursToSearch, out normalZ, out errorMessage);
        }

        private static bool CalculateNormalZs(
            List<PointCloudPoint> cloudPoints,
            double searchRadius, int neighboursToSearch,
            out double[] normalZ, out string errorMessage
            )
        {
            errorMessage = "";
            normalZ = null;
            if (cloudPoints == null || cloudPoints.Count < 0) {
                errorMessage = "No point cloud to calculate normals from.";
                return false;
            }
            int cloudPointsCount = cloudPoints.Count;
            // normalZ is allocated before the native call, so it is non-null on return even if
            // that call fails, and errorMessage then stays empty.
            normalZ = new double[cloudPointsCount];
            // Coordinates are copied into three separate arrays because the native signature takes
            // parallel X, Y and Z buffers.
            return CalculateNormalZs(cloudPoints.Select(x => x.X).ToArray(), cloudPoints.Select(x => x.Y).ToArray(),
                cloudPoints.Select(x => x.Z).ToArray(), cloudPointsCount, searchRadius, neighboursToSearch,
                normalZ);
        }

        /// <summary>
        /// Takes the same inputs as CalculateNormalZs but fills three caller-allocated arrays, one
        /// for each normal component.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "CalculateNormals", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CalculateNormals(
            double[] cloudX, double[] cloudY, double[] cloudZ, int pointCount,
            double searchRadius, int neighboursToSearch,
            double[] normalX, double[] normalY, double[] normalZ
            );
        
        public static bool CalculateNormals(
            List<PointCloudPoint> cloudPoints,
            double searchRadius,
            out List<GeoXYZDataPoint> normals,
            out string errorMessage
            )
        {
            normals = null;

            
            if (searchRadius < double.Epsilon) {
                errorMessage = "The search radius for normals must be greater than 0.";
                return false;
            }
            return CalculateNormals(cloudPoints, searchRadius, 0, out normals, out errorMessage);
            
        }

        /// <summary>
        /// Delegates checking and the native call to the overload below, then zips the three
        /// component arrays into one GeoXYZDataPoint per input point, in input order.
        /// </summary>
        public static bool CalculateNormals(
            double[] cloudXs, double[] cloudYs, double[] cloudZs,
            uint neighboursToSearch,
            out List<GeoXYZDataPoint> normals,
            out string errorMessage
            )
        {
            double[] normalsX, normalsY, normalsZ;
            if (!CalculateNormals(cloudXs, cloudYs, cloudZs, neighboursToSearch,
                out normalsX, out normalsY, out normalsZ,
                out errorMessage)) {
                normals = null;
                return false;
            }
            int pointCount = cloudXs.Length;
            normals = new List<GeoXYZDataPoint>(pointCount);
            for (int i=0; i<pointCount; i++) {
                normals.Add(new GeoXYZDataPoint(normalsX[i], normalsY[i], normalsZ[i]));
            }
            return true;
        }

        public static bool CalculateNormals(
            double[] cloudXs, double[] cloudYs, double[] cloudZs,
            uint neighboursToSearch,
            out double[] normalsX, out double[] normalsY, out double[] normalsZ,
            out string errorMessage
            )
        {
            errorMessage = "";
            normalsX = null;
            normalsY = null;
            normalsZ = null;

            // All three arrays must be non-empty and equal in length. For example, 100 X values
            // with 99 Y values are rejected here before anything is allocated.
            if (cloudXs == null || cloudXs.Length<1 ||
                cloudYs == null || cloudYs.Length < 1 ||
                cloudZs == null || cloudZs.Length < 1 ||
                cloudXs.Length != cloudYs.Length || cloudXs.Length != cloudZs.Length) {
                errorMessage = "Invalid cloud data for normals calculation.";
                return false;
            }

            int pointCount = cloudXs.Length;
            normalsX = new double[pointCount];
            normalsY = new double[pointCount];
            normalsZ = new double[pointCount];
            // The radius is fixed at zero, so the neighbour count is the only search parameter
            // passed.
            double searchRadius = 0;

            if (!CalculateNormals(cloudXs, cloudYs, cloudZs, pointCount, searchRadius,
                (int)neighboursToSearch, normalsX, normalsY, normalsZ)) {
                // On native failure errorMessage stays the empty string set above, and the output
                // arrays stay allocated.
                return false;
            }
            return true;
        }

        public static bool CalculateNormals(
            List<PointCloudPoint> cloudPoints,
            uint neighboursToSearch,
            out List<GeoXYZDataPoint> normals,
            out string errorMessage
            )
        {
            normals = null;


            if (neighboursToSearch < 1) {
                errorMessage = "The number of neighbouring points for normals calculations must be greater than 0.";
                return false;
            }
            return CalculateNormals(cloudPoints, 0, (int)neighboursToSearch, out normals, out errorMessage);
        }

        private static bool CalculateNormals(
            List<PointCloudPoint> cloudPoints,
            double searchRadius, int neighboursToSearch,
            out List<GeoXYZDataPoint> normals,
            out string errorMessage
            )
        {
            errorMessage = "";
            normals = null;
            if (cloudPoints == null || cloudPoints.Count < 0) {
                errorMessage = "No point cloud to calculate normals from.";
                return false;
            }
            int cloudPointsCount = cloudPoints.Count;
            double[] normalX = new double[cloudPointsCount];
            double[] normalY = new double[cloudPointsCount];
            double[] normalZ = new double[cloudPointsCount];
            // Normals are wrapped into the list only after the native call succeeds; on failure,
            // normals stays null.
            if (!CalculateNormals(
                cloudPoints.Select(x => x.X).ToArray(), cloudPoints.Select(x => x.Y).ToArray(), cloudPoints.Select(x => x.Z).ToArray(), 
                cloudPointsCount, searchRadius, neighboursToSearch,
                normalX, normalY, normalZ)) {
                return false;
            }
            normals = new List<GeoXYZDataPoint>(cloudPointsCount);
            for (int i=0; i<cloudPointsCount; i++) {
                normals.Add(new GeoXYZDataPoint(normalX[i], normalY[i], normalZ[i]));
            }
            return true;
        }
        #endregion        


        #region Compute LAZ Normals For Octree Blocks And Write Results To Disk
        /// <summary>
        /// Computes trajectory-oriented normals for a LAZ file block by block and writes one binary
        /// file per octree leaf block into normalsFilesDirectory. Any failure in reading,
        /// trajectory handling, spline creation or a block returns false with errorMessage set, and
        /// blocks already written stay on disk.
        /// </summary>
        public static bool ComputeLAZNormalsAndWriteToFiles(
            string lazFile, string normalsFilesDirectory, string trajFile,
            double blockBufferExtent, uint nearestNeighbourCount, uint octreeBucketSize,
            out string errorMessage
            )
        {
            LasPointReader lidarPointsArray = new LasPointReader();
            laszip_header h;
            
            if (!LASZFileReadWrite.ReadLASZFile(lazFile, 1, lidarPointsArray, out h, out errorMessage)) {
                return false;
            }

            Vector<double> translation;
            // check whether am using translated coords since the normals sort of 'want' to be near zero.
            bool usingTranslatedCoords = Translations.CheckTranslateToOrigin(
                lidarPointsArray.XValues, lidarPointsArray.YValues, lidarPointsArray.ZValues, out translation);
            Matrix<double> transformationMatrix = null;
            // When the points are shifted, the trajectory is shifted by the same matrix so points
            // and trajectory share one frame. The shifted copy goes into normalsFilesDirectory
            // (for example traj.txt becomes traj-translated.txt) and replaces trajFile for the
            // spline step.
            if (usingTranslatedCoords) {
                transformationMatrix = Translations.ToTransformationMatrix(translation);

                string translatedTrajectoryFile = Path.Combine(normalsFilesDirectory, 
                    Path.GetFileNameWithoutExtension(trajFile) + "-translated" + Path.GetExtension(trajFile));

                if (!new ZEB.TrajFileHandlers.GsTrajFileHandler().ReadTransformAndWriteTrajectory(trajFile, translatedTrajectoryFile,
                    transformationMatrix, out errorMessage)) {
                    return false;
                }

                trajFile = translatedTrajectoryFile;
            }            


            // The octree bounds are the header extents padded by one unit on every side, so points
            // lying exactly on an extent fall strictly inside.
            double octreeMaxX = h.max_x + 1;
            double octreeMaxY = h.max_y + 1;
            double octreeMaxZ = h.max_z + 1;
            double octreeMinX = h.min_x - 1;
            double octreeMinY = h.min_y - 1;
            double octreeMinZ = h.min_z - 1;


            // The bounds are shifted with the same matrix as the points so that the octree covers
            // the translated cloud.
            if (usingTranslatedCoords) {
                PointUtilities.TransformBy(octreeMaxX, octreeMaxY, octreeMaxZ, transformationMatrix,
                    out octreeMaxX, out octreeMaxY, out octreeMaxZ);
                PointUtilities.TransformBy(octreeMinX, octreeMinY, octreeMinZ, transformationMatrix,
                    out octreeMinX, out octreeMinY, out octreeMinZ);
            }

            Octree temporalOctree = new Octree(octreeBucketSize, octreeMaxX, octreeMaxY, octreeMaxZ,
                octreeMinX, octreeMinY, octreeMinZ);

            for (int i = 0; i < lidarPointsArray.Count; i++) {
                double x = lidarPointsArray.XValues[i];
                double y = lidarPointsArray.YValues[i];
                double z = lidarPointsArray.ZValues[i];
                if (usingTranslatedCoords) {
                    PointUtilities.TransformBy(x, y, z, transformationMatrix,
                        out x, out y, out z);
                }
                Vector3D point = new Vector3D(x, y, z);
                // Each point is stored with its position in the LAZ arrays and its GPS time. The
                // index is what gets written to the output files, and the time is passed on when
                // the normal is oriented.
                temporalOctree.Insert(i, lidarPointsArray.GpsTime[i],
                point);
            }
            // The leaf indices must be built after all inserts and before the loop below reads
            // LeafBlockIndices.
            temporalOctree.SetLeafIndices();


            CubicHermiteSpline<GeoXYZDataPoint> trajectorySpline;
            if (!new TrajectoryDataFile(trajFile).CreateTrajectorySpline(out trajectorySpline, out errorMessage)) {
                return false;
            }

            // The buffer extent is squared before it is passed, so a value of 2 becomes 4 in the
            // call below.
            double expandedBlockBufferExtent = blockBufferExtent * blockBufferExtent;
            for (int b = 0; b < temporalOctree.LeafBlockIndices.Count; b++) {
                List<Spatial.PointClouds.Octree.Block.IndexedPoint> ponitsInExpandedBlock;
                temporalOctree.GetPointsInBufferedLeafBlock(temporalOctree.LeafBlockIndices[b],
                    out ponitsInExpandedBlock, expandedBlockBufferExtent);

                // Normals are computed for every buffered point, but only the block's own point
                // count is passed on for writing.
                if (!CalculateNormalsFromOctreeBlock(ponitsInExpandedBlock,
                    nearestNeighbourCount, temporalOctree.GetBlockPointCount(temporalOctree.LeafBlockIndices[b]),
                    normalsFilesDirectory,
                    trajectorySpline,
                    out errorMessage)) {
                    return false;
                }

                // manage memory better!
                GC.Collect();
                // Forces a full collection and waits for finalizers after each block, so the
                // per-block arrays can be reclaimed before the next block is loaded.
                GC.WaitForPendingFinalizers();
            }

            return true;
        }

        /// <summary>
        /// Computes normals for one buffered block by nearest-neighbour search, orients each
        /// against the trajectory and writes them to a new binary file.
        /// </summary>
        private static bool CalculateNormalsFromOctreeBlock(List<Spatial.PointClouds.Octree.Block.IndexedPoint> indexedPoints,
            uint nearestNeighbourCount, int blockPointCount,
            string normalsFilesDirectory,
            CubicHermiteSpline<GeoXYZDataPoint> trajectorySpline,
            out string errorMessage)
        {
            errorMessage = "";

            if (nearestNeighbourCount < 1) {
                errorMessage = "The number of nearest neighbours for normal calculations must be greater than 0.";
                return false;
            }
            if (indexedPoints == null || indexedPoints.Count < 0) {
                errorMessage = "No point cloud points to calculate normals from.";
                return false;
            }
            int cloudPointsCount = indexedPoints.Count;
            double[] normalX = new double[cloudPointsCount];
            double[] normalY = new double[cloudPointsCount];
            double[] normalZ = new double[cloudPointsCount];
            // Uses a neighbour search with zero radius over all buffered points. Only the first
            // blockPointCount results are written below, so the block's own points must lead the
            // list.
            if (!CalculateNormals(
                indexedPoints.Select(x => x.Point.X).ToArray(), indexedPoints.Select(x => x.Point.Y).ToArray(),
                indexedPoints.Select(x => x.Point.Z).ToArray(),
                cloudPointsCount, 0 /*search radius*/, (int)nearestNeighbourCount,
                normalX, normalY, normalZ)) {
                errorMessage = "Error while calculating point normals";
                return false;
            }

            string normalsFile = null;
            int numFiles;
            try {
                DirectoryInfo d = new DirectoryInfo(normalsFilesDirectory);
                // Numbers the file by counting every file already in the directory, including any
                // translated trajectory written there. With the trajectory copy and two block
                // files present, the next name is normals-block-3.txt.
                numFiles = d.EnumerateFiles().Count();
                normalsFile = Path.Combine(normalsFilesDirectory, string.Format("normals-block-{0}.txt",numFiles));
                // The file is created empty and closed at once, because the writer below reopens
                // it with FileMode.Open, which needs the file to exist.
                File.Create(normalsFile).Close();
            } catch (Exception e) {
                errorMessage = "Error while creating temporary normals file: " + e.Message;
                return false;
            }
            try {                
                using (BinaryWriter blockBinaryWriter = new BinaryWriter(new FileStream(normalsFile, FileMode.Open))) {
                    // Passed by ref to every orientation call, so each point starts from the
                    // trajectory index left by the previous point rather than from zero.
                    int pointTrajectoryIndex = 0;
                    for (int p = 0; p < blockPointCount; p++) {
                        double xNormal, yNormal, zNormal;
                        if (!NormalsUtilities.OrientateNormalToTrajectory(
                            indexedPoints[p].Point.X, indexedPoints[p].Point.Y, indexedPoints[p].Point.Z,
                            indexedPoints[p].Time, normalX[p], normalY[p], normalZ[p],
                            trajectorySpline,
                            ref pointTrajectoryIndex,
                            out xNormal, out yNormal, out zNormal, out errorMessage)) {
                            // Returning here leaves the using block, so the writer is closed and
                            // the file keeps the records written so far.
                            return false;
                        }

                        // Each record is the point's index followed by the three oriented normal
                        // components as doubles. There is no header or count, so a reader must
                        // know this record layout.
                        blockBinaryWriter.Write(indexedPoints[p].Index);
                        blockBinaryWriter.Write(xNormal);
                        blockBinaryWriter.Write(yNormal);
                        blockBinaryWriter.Write(zNormal);
                        
                    }
                }

                
            }
            catch (Exception e) {
                errorMessage = "Error while writing normals to " + normalsFile + ": " + e.Message;
                return false;
            }
            return true;            
        }
        #endregion

        /// <summary>
        /// Groups the native MLS smoothing calls. Each use creates a native instance, applies it
        /// and disposes it.
        /// </summary>
        public static class MLSSmoothingFilterWrapper
        {            
            [DllImport(DllPath, EntryPoint = "CreateMLSSmoothingFilter", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            static extern IntPtr CreateMLSSmoothingFilter();

            [DllImport(DllPath, EntryPoint = "DisposeMLSSmoothingFilter", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            static extern void DisposeMLSSmoothingFilter(IntPtr instance);

            /// <summary>
            /// The return value is marshalled as a one-byte boolean. The ref count starts at
            /// pointCount and is read back as the number of retained entries.
            /// </summary>
            [DllImport(DllPath, EntryPoint = "ApplyMLSSmoothingFilter", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.I1)]
            static extern bool ApplyMLSSmoothingFilter(IntPtr instance,
                double[] cloudX, double[] cloudY, double[] cloudZ, int pointCount,
                double nearestNeighbourSearchRadius,
                int[] indices, ref int numberOfRetainedIndices
                );            

            /// <summary>
            /// Replaces the caller's coordinate arrays and returns the retained indices, all cut to
            /// the count the native filter reports.
            /// </summary>
            public static void ApplyMLSSmoothingFilter(ref double[] cloudX, ref double[] cloudY, ref double[] cloudZ, int pointCount,
                double nearestNeighbourSearchRadius,
                out int[] indices)
            {
                IntPtr instance = CreateMLSSmoothingFilter();

                indices = new int[pointCount];
                int numberOfRetainedIndices = pointCount;

                if (!ApplyMLSSmoothingFilter(instance, cloudX, cloudY, cloudZ, pointCount,
                    nearestNeighbourSearchRadius, indices, ref numberOfRetainedIndices))
                {
                    // The native instance is released before throwing, so the handle is not left
                    // open when the exception propagates.
                    if (instance != IntPtr.Zero)
                    {
                        DllWrapper.MLSSmoothingFilterWrapper.DisposeMLSSmoothingFilter(instance);
                    }
                    throw new InvalidOperationException("The MLS smoothing filter could not be applied.");
                }

                // All four arrays are trimmed to their first numberOfRetainedIndices entries. With
                // pointCount 1000 and 940 retained, each comes back 940 long.
                indices = indices.Take(numberOfRetainedIndices).ToArray();
                cloudX = cloudX.Take(numberOfRetainedIndices).ToArray();
                cloudY = cloudY.Take(numberOfRetainedIndices).ToArray();
                cloudZ = cloudZ.Take(numberOfRetainedIndices).ToArray();

                if (instance != IntPtr.Zero)
                {
                    DllWrapper.MLSSmoothingFilterWrapper.DisposeMLSSmoothingFilter(instance);
                }
            }
        }


    }

    
}
