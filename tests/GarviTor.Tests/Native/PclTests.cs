/*
 * Runs the native point-cloud wrappers end to end. The jobs covered are iterative closest point
 * alignment in 3D and 2D, normal estimation, outlier and sampling filters, a convex hull, octree
 * searches, Euclidean clustering, moving least squares smoothing, and per-block normals written
 * beside a LAZ file. Inputs are built in code so that the expected indices and transforms are
 * known exactly. They are either a 10 x 10 grid with extra points appended from index 100, or an
 * irregular 300-point scene. The filter wrappers are disposed through using blocks, and a filter's
 * kept array is valid only up to the count it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarviTor.General.Logging;
using GarviTor.Spatial;
using GarviTor.Spatial.ICP;
using GarviTor.Spatial.LASZ;
using GarviTor.Spatial.PCL;
using DllWrapper = GarviTor.Spatial.PCL.DllWrapper;
using GarviTor.Spatial.PCL.PCL;
using GarviTor.Tests.Spatial;
using GarviTor.Tests.Trajectories;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace GarviTor.Tests.Native
{
    /// <summary>The jobs that run through the native libraries GarviTor.PCL and GarviTor.PCL.ICP.</summary>
    public class PclTests
    {
        /// <summary>A 10 x 10 grid in the plane z = 0, 1 apart, plus any extra points.</summary>
        private static (double[] X, double[] Y, double[] Z) Grid(params (double x, double y, double z)[] extra)
        {
            // Point i lies at x = i % 10 and y = i / 10, so index 42 is (2, 4, 0); any extra
            // points follow at indices 100, 101 and so on.
            var points = Enumerable.Range(0, 100).Select(i => ((double)(i % 10), (double)(i / 10), 0.0)).Concat(extra).ToList();
            // Splits the tuples into three parallel coordinate arrays, which is the shape the
            // wrappers take.
            return (points.Select(p => p.Item1).ToArray(), points.Select(p => p.Item2).ToArray(), points.Select(p => p.Item3).ToArray());
        }

        /// <summary>An irregular 3D point set, so that ICP has one best fit.</summary>
        private static (double[] X, double[] Y, double[] Z) Scene() =>
            (Enumerable.Range(0, 300).Select(i => Math.Sin(i * 0.7) * 5 + (i % 7)).ToArray(),
             Enumerable.Range(0, 300).Select(i => Math.Cos(i * 0.3) * 4 + (i % 5) * 0.5).ToArray(),
             Enumerable.Range(0, 300).Select(i => Math.Sin(i * 0.11) * 2 + (i % 3) * 0.7).ToArray());

        [Theory]
        [InlineData(EstimationType.SVD)]
        [InlineData(EstimationType.Generalised)]
        public void Icp3DRecoversARotationAndShift(EstimationType estimation)
        {
            var target = Scene();
            // The source is the target turned by -5 degrees about z and shifted.
            var a = -5 * Math.PI / 180;
            // Rotates each point by a about z, then shifts it by (-0.4, 0.3, 0.2); the fitted
            // transform must undo this, so its rotation is by -a, which is +5 degrees.
            var sx = target.X.Select((x, i) => x * Math.Cos(a) - target.Y[i] * Math.Sin(a) - 0.4).ToArray();
            var sy = target.X.Select((x, i) => x * Math.Sin(a) + target.Y[i] * Math.Cos(a) + 0.3).ToArray();
            var sz = target.Z.Select(z => z + 0.2).ToArray();
            var options = ICPOptions.CreateDefaultICPOptions(estimation);
            options.MaxIterations = 100;

            // The aligned source coordinates come back in ax, ay and az; if the fit is good,
            // source point 17 lands back on target point 17 to two decimals.
            Assert.True(DllWrapper.ICP3D(target.X, target.Y, target.Z, sx, sy, sz, options, out var results, out var ax, out var ay, out var az));
            // All 300 source points find a match, since the source is only the target moved.
            Assert.Equal(300, results.Correspondences);
            Assert.True(results.FitnessScore < 1e-4, $"fitness {results.FitnessScore}");
            Assert.Equal(target.X[17], ax[17], 2);
            Assert.Equal(target.Z[17], az[17], 2);
            // Entry (0,0) must be cos 5 degrees, about 0.9962, and entry (1,0) must be sin 5
            // degrees, about 0.0872.
            Assert.Equal(Math.Cos(-a), results.Transformation[0, 0], 3);
            Assert.Equal(Math.Sin(-a), results.Transformation[1, 0], 3);   // row-major, as ICPResults reads it
        }

        [Fact]
        public void Icp2DAlignsGpsAndZebTrajectoriesInThePlane()
        {
            var target = Scene();
            // The source is the target moved +0.5 in x only, so the expected translation is -0.5
            // in x and 0 in y.
            var sx = target.X.Select(x => x + 0.5).ToArray();
            var sy = target.Y;

            // GarviTor.Spatial.ICP's ICP2D in GarviTor.PCL.ICP, and GarviTor.Spatial.PCL's (used by the GPS integration) in GarviTor.PCL.
            var options = ICPOptions.CreateDefaultICPOptions(EstimationType.TwoD);
            // With a fitness tolerance of 0 and a cap of 200 iterations, the run is expected to
            // reach -0.5 to three decimals.
            options.FitnessEpsilon = 0;
            options.MaxIterations = 200;
            Assert.True(GarviTor.Spatial.ICP.DllWrapper.ICP2D(target.X, target.Y, sx, sy, options, out var results));
            Assert.Equal(-0.5, results.Transformation[0, 3], 3);
            Assert.Equal(0, results.Transformation[1, 3], 3);
            // This second wrapper, run with the generalised defaults, is checked to two decimals
            // in x; its z translation in row 2, column 3 must be 0, because every input z is taken
            // as flat.
            Assert.True(DllWrapper.ICP2D(target.X, target.Y, sx, sy, ICPOptions.CreateDefaultGeneralisedICP(), out results));
            Assert.Equal(-0.5, results.Transformation[0, 3], 2);
            Assert.Equal(0, results.Transformation[2, 3], 6);
        }

        [Fact]
        public void IcpKeepsItsConstraints()
        {
            var target = Scene();
            var options = ICPOptions.CreateDefaultICPOptions(EstimationType.SVD);
            // The z translation is pinned to 0 and the x translation is limited to 0.1, while the
            // source is offset by 0.3 in x and 0.2 in z.
            options.TranslationZConstraint = 0;
            options.TranslationXConstraint = 0.1f;
            Assert.True(DllWrapper.ICP3D(target.X, target.Y, target.Z, target.X.Select(x => x + 0.3).ToArray(), target.Y, target.Z.Select(z => z + 0.2).ToArray(), options, out var results));
            // The fit would need an x shift of -0.3, but the constraint caps it at -0.1; z stays
            // at 0 despite the 0.2 offset.
            Assert.Equal(-0.1, results.Transformation[0, 3], 4);
            Assert.Equal(0, results.Transformation[2, 3], 4);
        }

        [Fact]
        public void NormalsOfAPlaneAreUpright()
        {
            var (x, y, z) = Grid();
            var cloud = x.Select((v, i) => new PointCloudPoint(v, y[i], z[i], 0, 0, 0, 0)).ToList();

            // A radius of 1.5 reaches a point's side neighbours at 1 and its diagonal neighbours
            // at about 1.41, which is enough to fit the plane. The sign of a normal is not fixed,
            // so only its absolute z is checked.
            Assert.True(DllWrapper.CalculateNormals(cloud, 1.5, out List<GeoXYZDataPoint> normals, out var error), error);
            Assert.All(normals, n => Assert.Equal(1, Math.Abs(n.Z), 5));
            // This overload takes a neighbour count of 8 instead of a radius and returns only the
            // z component of each normal.
            Assert.True(DllWrapper.CalculateNormalZs(cloud, 8u, out var normalZs, out error), error);
            Assert.Equal(1, Math.Abs(normalZs[42]), 5);
            // A zero radius makes the call return false with this message.
            Assert.False(DllWrapper.CalculateNormals(cloud, 0.0, out normals, out error));
            Assert.Equal("The search radius for normals must be greater than 0.", error);
        }

        [Fact]
        public void OutlierFiltersDropThePointsOffTheCloud()
        {
            // Index 100 sits 3 above the middle of the grid, and index 101 lies in the plane but
            // far away at (30, 30, 0); each filter is judged by which of these two it keeps.
            var (x, y, z) = Grid((4.5, 4.5, 3), (30, 30, 0));
            int[] Keep(PCLFilter filter)
            {
                // The two nulls are optional arguments; in the sampling test the first of them
                // takes a message callback. Only the first count entries of kept are valid.
                Assert.True(filter.ApplyFilter(x, y, z, null, null, out var kept, out var count, out var error), error);
                return kept.Take(count).ToArray();
            }

            using (var sor = new SORFilterWrapper(8, 1.0))
                Assert.DoesNotContain(101, Keep(sor));
            using (var radius = new RadiusOutlierFilterWrapper(1.5, 2))
                Assert.Equal(Enumerable.Range(0, 100), Keep(radius).OrderBy(i => i));
            using (var plane = new KNNPointToPlaneFilterWrapper(8, 0.5, null))
                Assert.Equal(Enumerable.Range(0, 100).Append(101), Keep(plane).OrderBy(i => i));
            using (var plane = new RadiusNNPointToPlaneFilterWrapper(4.0, 1.0, null, 2.0))
                Assert.DoesNotContain(100, Keep(plane));
            // The static helper returns the points within 0.1 of the plane: the grid plus 101.
            Assert.True(RadiusNNPointToPlaneFilterWrapper.FilterPlaneOutliers(x, y, z, 0.1, out var onPlane));
            Assert.Equal(Enumerable.Range(0, 100).Append(101), onPlane.OrderBy(i => i));

            // Only the given indices are filtered.
            using (var radius = new RadiusOutlierFilterWrapper(1.5, 1))
            {
                // Only indices 0, 1, 2 and 101 are considered; 101 has no neighbour among them, so
                // it is dropped.
                Assert.True(radius.ApplyFilter(x, y, z, new[] { 0, 1, 2, 101 }, 4, null, null, out var kept, out var count, out var error), error);
                Assert.Equal(new[] { 0, 1, 2 }, kept.Take(count).OrderBy(i => i));
                // Giving a count of 4 with an array of only 2 indices is refused with this
                // message.
                Assert.False(radius.ApplyFilter(x, y, z, new[] { 0, 1 }, 4, null, null, out _, out _, out error));
                Assert.Equal("There are not enough usable indices for this filter.", error);
            }
        }

        [Fact]
        public void SamplingFiltersThinTheCloud()
        {
            // Four tight groups of five points, 10 m apart: one point is kept from each.
            var groups = Enumerable.Range(0, 20).Select(i => ((i / 5) % 2 * 10 + (i % 5) * 0.01, (i / 10) * 10 + (i % 5) * 0.01)).ToArray();
            var messages = new List<string>();
            using (var uniform = new UniformSamplingFilterWrapper(3.0))
            {
                // The groups are 10 m apart and at most 0.04 m wide, so each 3 m cell holds one
                // group; z is all zero.
                Assert.True(uniform.ApplyFilter(groups.Select(g => g.Item1).ToArray(), groups.Select(g => g.Item2).ToArray(), new double[20],
                                                s => messages.Add(s), null, out var kept, out var count, out var error), error);
                Assert.Equal(4, count);
                Assert.Equal(new[] { 0, 1, 2, 3 }, kept.Select(i => i / 5));   // sorted, one per group
            }
            // The callback passed as the fourth argument must have received at least one message.
            Assert.NotEmpty(messages);
            var (x, y, z) = Grid();
            using (var sampling = new NormalSpaceSamplingFilterWrapper(30))
            {
                // Asked for 30 points from the 100-point grid, normal-space sampling returns
                // exactly 30 distinct indices.
                Assert.True(sampling.ApplyFilter(x, y, z, null, null, out var kept, out var count, out var error), error);
                Assert.Equal(30, count);
                Assert.Equal(30, kept.Distinct().Count());
            }
        }

        [Fact]
        public void ConvexHullKeepsTheCornersOfACube()
        {
            var corners = new[] { 0.0, 2.0 };
            // The 8 cube corners come first, one for each choice of 0 or 2 on each axis, then the
            // centre (1, 1, 1) at index 8; all are flattened into one interleaved x, y, z array.
            var points = corners.SelectMany(a => corners.SelectMany(b => corners.Select(c => new[] { a, b, c }))).Append(new[] { 1.0, 1.0, 1.0 }).SelectMany(p => p).ToArray();
            using var hull = new ConvexHullFilterWrapper();

            // The count 9 is in points, not array entries; the hull keeps the corners and drops
            // the inner centre.
            Assert.True(hull.ApplyFilter(points, 9, null, null, out var kept, out var count, out var error), error);
            Assert.Equal(Enumerable.Range(0, 8), kept.Take(count).OrderBy(i => i));
            // Claiming 10 points when the array holds 27 values, which is 9 points, is refused
            // with this message.
            Assert.False(hull.ApplyFilter(points, 10, null, null, out _, out _, out error));
            Assert.Equal("Invalid point cloud data for filter.", error);
        }

        [Fact]
        public void OctreeSearchesFindPointsVoxelsAndClusters()
        {
            // Two extra points 0.2 apart, at indices 100 and 101, lie far from the grid.
            var (x, y, z) = Grid((20, 20, 0), (20.2, 20, 0));
            using var octree = new OctreeWithSearchFunctionsWrapper();
            Assert.True(octree.BuildOctree(x, y, z, x.Length, 2.0));
            Assert.True(octree.LeafCount > 0);

            int found = 0;
            var indices = new int[3];
            var squared = new double[3];
            // The query point (20.1, 20, 0) is 0.1 from each extra point, so the two nearest are
            // 100 and 101, with a squared distance of 0.01.
            Assert.True(octree.OctreeFindNearestNeighbours(20.1, 20, 0, 3, ref indices, ref squared, ref found));
            Assert.Equal(new[] { 100, 101 }, indices.Take(2).OrderBy(i => i));
            Assert.Equal(0.01, squared[0], 5);

            // The voxel holding (20, 20, 0) contains both extras, so the count is 2; their indices
            // are stored for the next call to read.
            Assert.True(octree.CheckVoxelOccupancyAndStore(20, 20, 0, 2, out var inVoxel));
            Assert.Equal(2, inVoxel);
            octree.GetIndicesInMostRecentVoxelSearch(inVoxel, out var stored);
            Assert.Equal(new[] { 100, 101 }, stored.OrderBy(i => i));

            Assert.True(octree.GetOccupiedVoxelCentres(out var centres, null, out var error), error);
            // One centre is returned for each leaf.
            Assert.Equal((int)octree.LeafCount, centres.Count);
            Assert.True(octree.CountOccupiedVoxels(2, out var fullVoxels));
            // The empty shared arrays fill ref parameters whose contents are not checked; only the
            // count in found is compared.
            Assert.True(octree.GetOccupiedVoxelIndices(ref Unused<uint>.Array, ref Unused<uint>.Array, ref Unused<uint>.Array, ref found));
            Assert.Equal(centres.Count, found);

            // Every point lies in exactly one voxel of the iteration.
            var seen = new List<int>();
            uint vx = 0, vy = 0, vz = 0;
            var voxelPoints = new int[x.Length];
            int inThisVoxel = 0;
            // Resets the iterator so that GetNextVoxel starts the walk from the first voxel.
            octree.ResetIterator();
            // voxelPoints is sized for every point, so any voxel's indices fit in it; only the
            // first inThisVoxel entries are read.
            while (octree.GetNextVoxel(ref vx, ref vy, ref vz, ref voxelPoints, ref inThisVoxel))
                seen.AddRange(voxelPoints.Take(inThisVoxel));
            Assert.Equal(Enumerable.Range(0, x.Length), seen.OrderBy(i => i));

            var clusters = new int[x.Length];
            // With these parameters the grid forms one cluster and the two extras form another.
            Assert.True(octree.OctreeFindClusters(1, 1.1, ref clusters, null, out error), error);
            Assert.Equal(clusters[0], clusters[99]);
            Assert.Equal(clusters[100], clusters[101]);
            Assert.NotEqual(clusters[0], clusters[100]);
        }

        private static class Unused<T>
        {
            /// <summary>
            /// One empty array shared by ref arguments whose output is ignored.
            /// </summary>
            public static T[] Array = new T[0];
        }

        [Fact]
        public void EuclideanClusteringSeparatesTwoGroups()
        {
            // Extras at x = 50, 50.5 and 51 form a second group of 3, far from the 100-point grid.
            var (x, y, z) = Grid((50, 50, 0), (50.5, 50, 0), (51, 50, 0));
            // The logger writes to the null writer, so its output is discarded.
            var clustering = new EuclideanClusterExtractionWrapper(new Logger(TextWriter.Null)) { ClusterTolerance = 1.1 };
            int count = 0;

            // The number of clusters comes back through the ref count.
            Assert.True(clustering.ApplyFilter(x, y, z, null, x.Length, ref count, out var error), error);
            Assert.Equal(2, count);
            Assert.True(clustering.GetClusters(out var clusters));
            // The clusters come back in this order: the 100 grid points, then the 3 extras.
            Assert.Equal(new[] { 100, 3 }, clusters.Select(c => c.Length));
            Assert.Equal(new[] { 100, 101, 102 }, clusters[1].OrderBy(i => i));

            clustering.UseFastClustering();
            // A quality of 2 is outside the accepted range and is refused with this message.
            Assert.False(clustering.SetFastClusteringQuality(2, out error));
            Assert.Equal("Quality value is out of acceptable range", error);
            // Fast clustering over indices 0, 1 and 100 still finds two clusters: the adjacent
            // grid pair and the lone extra point.
            Assert.True(clustering.ApplyFilter(x, y, z, null, new[] { 0, 1, 100 }, 3, ref count, out error), error);
            Assert.Equal(2, count);
        }

        [Fact]
        public void MovingLeastSquaresSmoothsANoisyPlane()
        {
            var (x, y, z) = Grid();
            // Replaces the flat z with noise of amplitude 0.05; the mean absolute value of this
            // noise is the baseline that smoothing must at least halve.
            z = z.Select((v, i) => 0.05 * Math.Sin(i * 1.7)).ToArray();
            var noise = z.Average(Math.Abs);
            // The coordinates are replaced in place through ref, and indices lists the output
            // points, here one for each input point.
            DllWrapper.MLSSmoothingFilterWrapper.ApplyMLSSmoothingFilter(ref x, ref y, ref z, x.Length, 3.0, out var indices);

            Assert.Equal(100, indices.Length);
            Assert.True(z.Average(Math.Abs) < noise / 2, $"noise {noise}, after {z.Average(Math.Abs)}");
        }

        [Fact]
        public void LazNormalsAreWrittenPerBlockAndReadBackWithTheCloud()
        {
            using var folder = new TempFolder();
            // A floor on UTM-like coordinates, scanned from a trajectory 2 m above it.
            var cloud = Enumerable.Range(0, 400).Select(i => new PointCloudPoint(500000 + (i % 20) * 0.5, 5700000 + (i / 20) * 0.5, 100,
                                                                                   0, 0, 0, 10 + i * 0.01, new ushort[4], 0)).ToList();
            var laz = folder.File("floor.laz");
            // Scale factors of 0.001 store the coordinates to the millimetre.
            Assert.True(LASZFileReadWrite.WriteLASZFile(laz, cloud, new laszip.net.laszip_header { version_minor = 2, point_data_format = 3, x_scale_factor = 0.001, y_scale_factor = 0.001, z_scale_factor = 0.001 }, out var error), error);
            // Ten trajectory samples at times 9 to 18 pass 2 m above the middle of the floor,
            // covering the point times 10 to 13.99.
            var trajectory = folder.Write("traj.gs-traj", "gs header\n" + string.Join("\n", Enumerable.Range(0, 10).Select(i =>
                TrajectoryTests.Line(9.0 + i, 500005, 5700005, 102, 1, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0))));
            var normalsFolder = Directory.CreateDirectory(folder.File("normals")).FullName;

            Assert.True(DllWrapper.ComputeLAZNormalsAndWriteToFiles(laz, normalsFolder, trajectory, 1.0, 8, 100, out error), error);
            // Reading with the normals folder attaches a normal to each of the 400 points.
            Assert.True(LASZFileReadWrite.ReadLASZFileAndNormalsFiles(laz, 1, normalsFolder, out var points, out _, out error), error);
            Assert.Equal(400, points.Count);
            Assert.All(points, p => Assert.Equal(1, p.NormalZ, 5));   // turned up, towards the trajectory
        }
    }
}
