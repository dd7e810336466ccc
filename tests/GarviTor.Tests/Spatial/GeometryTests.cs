/*
 * Tests of the spatial helpers, each on data with a known answer. Point matching and
 * AlignPointSets both work on six control points that are turned 30 degrees about z, shifted and
 * reordered, so a correct pairing maps each comparison index back through the order array. The
 * other tests cover spherical coordinates and projection, plane fitting, the Euclidean distance
 * transform, lever arms, the octree, and cloud bounds and averaging. They also cover normals and
 * interpolants, PLY files written and read in memory, and PoseData through JSON, strings and
 * matrices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GarviTor.Spatial;
using GarviTor.Spatial.DataStructures;
using GarviTor.Spatial.DistanceTransformations;
using GarviTor.Spatial.Interpolants;
using GarviTor.Spatial.LeverArms;
using GarviTor.Spatial.Planes;
using GarviTor.Spatial.PLYFiles;
using GarviTor.Spatial.PointClouds;
using GarviTor.Spatial.PointMatching;
using GarviTor.Spatial.Transformations;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using Newtonsoft.Json;
using Xunit;

namespace GarviTor.Tests.Spatial
{
    public class GeometryTests
    {
        /// <summary>
        /// The varied heights keep the six points off any single plane.
        /// </summary>
        private static readonly GeoXYZDataPoint[] s_ControlPoints =
        {
            new GeoXYZDataPoint(0, 0, 0), new GeoXYZDataPoint(10, 0, 1), new GeoXYZDataPoint(3, 7, 2),
            new GeoXYZDataPoint(-4, 5, 0.5), new GeoXYZDataPoint(6, -8, 3), new GeoXYZDataPoint(1, 2, 9),
        };

        /// <summary>The control points turned by 30 degrees about z and shifted, in another order.</summary>
        private static List<GeoXYZDataPoint> MovedAndShuffled(out int[] order)
        {
            // Entry j of the returned list is control point order[j].
            order = new[] { 3, 0, 5, 1, 4, 2 };
            var turn = Math.PI / 6;
            // A counter-clockwise 30-degree turn, then a shift of (100, 50, -2).
            return order.Select(i => s_ControlPoints[i]).Select(p => new GeoXYZDataPoint(
                p.X * Math.Cos(turn) - p.Y * Math.Sin(turn) + 100, p.X * Math.Sin(turn) + p.Y * Math.Cos(turn) + 50, p.Z - 2)).ToList();
        }

        [Fact]
        public void PointMatchingPairsAShuffledMovedCopy()
        {
            var comparison = MovedAndShuffled(out var order);
            var matching = new PointMatching(s_ControlPoints, comparison, 4, null);

            // The pairs come back as parallel lists of reference and comparison indices.
            Assert.True(matching.MatchPoints(out var reference, out var matched, out _, out _, out var referenceIndices, out var comparisonIndices, out _, out _, out var error), error);
            Assert.Equal(6, matched.Count);
            for (int i = 0; i < reference.Count; i++)
                Assert.Equal(referenceIndices[i], order[comparisonIndices[i]]);
        }

        [Fact]
        public void ControlPointMatchingDropsAPointWithNoPartner()
        {
            var comparison = MovedAndShuffled(out var order);
            // The extra point, at index 6, has no counterpart.
            comparison.Add(new GeoXYZDataPoint(500, 500, 500));
            var matching = new ControlPointMatching(s_ControlPoints, comparison, 4, 0.01, null);

            Assert.True(matching.MatchPoints(CancellationToken.None, out var reference, out var matched, out _, out _, out var referenceIndices, out var comparisonIndices, out _, out _, out var error), error);
            Assert.Equal(6, matched.Count);
            // The unmatched point is left out rather than paired.
            Assert.DoesNotContain(6, comparisonIndices);
            for (int i = 0; i < reference.Count; i++)
                Assert.Equal(referenceIndices[i], order[comparisonIndices[i]]);
        }

        [Fact]
        public void AlignPointSetsRecoversTheRotationAndTranslation()
        {
            var moved = MovedAndShuffled(out var order);
            // In the same order as moved, so the two lists pair up by index.
            var fixedPoints = order.Select(i => s_ControlPoints[i]).ToList();
            var align = new AlignPointSets(fixedPoints, moved);

            Assert.True(align.ComputeAlignmentTransformBetweenPointSets(out var error), error);
            // The motion is exactly rigid, so the aligned error is near zero; before alignment,
            // the 100 m shift makes the error large.
            Assert.True(align.AlignedError < 1e-6, $"aligned error {align.AlignedError}");
            Assert.True(align.UnalignedError > 10);
            // The transform maps the moved points back onto the fixed ones.
            var back = align.TransformationMatrix * moved[0];
            Assert.Equal(fixedPoints[0].X, back.X, 6);
            Assert.Equal(fixedPoints[0].Y, back.Y, 6);
            Assert.Equal(fixedPoints[0].Z, back.Z, 6);

            // A second run gives the same transform and errors, not ones built on the first run.
            Assert.True(align.ComputeAlignmentTransformBetweenPointSets(out error), error);
            // The second run transforms every moved point again, and the count still equals the
            // input's.
            Assert.Equal(moved.Count, align.AlignedTransformablePoints.Count);
            Assert.True(align.AlignedError < 1e-6, $"aligned error {align.AlignedError}");
            Assert.Equal(fixedPoints[0].X, (align.TransformationMatrix * moved[0]).X, 6);
        }

        [Fact]
        public void SphericalCoordinatesRoundTripAndProjectionKeepsDirections()
        {
            // The distance is √(9 + 16 + 144) = 13.
            SphericalCoordinates.CartesianToSphericalCoordinate(3, -4, 12, out var distance, out var azimuth, out var altitude, AzimuthType.EastClockwise);
            Assert.Equal(13, distance, 9);
            SphericalCoordinates.SphericalToCartesianCoordinate(azimuth, altitude, distance, out var x, out var y, out var z);
            Assert.Equal(3, x, 9);
            Assert.Equal(-4, y, 9);
            Assert.Equal(12, z, 9);

            // Under the default azimuth type, the x axis gives an azimuth of 90.
            SphericalCoordinates.CartesianToSphericalCoordinate(1, 0, 0, out _, out var north, out _);
            Assert.Equal(90, north.Degrees, 9);

            var projection = new SphericalProjection(new ExponentialInversionKernel());
            // Relative to the view point (1, 1, 1), the point (4, 5, 1) is (3, 4, 0), at distance
            // 5 and direction (0.6, 0.8, 0), and (1, 1, 3) is (0, 0, 2). Each point keeps its
            // direction and is scaled by its distance to the power -0.001.
            projection.SetViewPoint(new GeoXYZDataPoint(1, 1, 1));
            projection.Process(new List<GeoXYZDataPoint> { new GeoXYZDataPoint(4, 5, 1), new GeoXYZDataPoint(1, 1, 3) }, out double[] px, out double[] py, out double[] pz);
            var scale = Math.Pow(5, -0.001);
            Assert.Equal(0.6 * scale, px[0], 9);
            Assert.Equal(0.8 * scale, py[0], 9);
            Assert.Equal(Math.Pow(2, -0.001), pz[1], 9);
        }

        [Fact]
        public void PlanesAreFittedThroughTheInliers()
        {
            // The plane z = 2 + 0.1 x, with one point well off it.
            var xs = new double[] { 0, 1, 2, 0, 1, 2, 1 };
            var ys = new double[] { 0, 0, 0, 1, 1, 1, 3 };
            var zs = xs.Select(v => 2 + 0.1 * v).ToArray();
            // The seventh point, at (1, 3), is raised 5 off the plane.
            zs[6] += 5;

            Assert.True(RMSPlane.FastFitPlane(xs, ys, zs, 0.01, out var plane));
            // The six points on the plane are kept and the raised one is dropped; the kept points
            // fit exactly.
            Assert.Equal(6, plane.ValidPointIndices.Count);
            Assert.DoesNotContain(6, plane.ValidPointIndices);
            Assert.Equal(0, plane.RMS, 9);
            var n = plane.CalculatedPlane.Normal;
            // (5, 9, 2.5) satisfies 2 + 0.1 × 5 = 2.5. The normal lies along (-0.1, 0, 1) / √1.01
            // with either sign, hence the absolute values.
            Assert.Equal(0, plane.CalculatedPlane.AbsoluteDistanceTo(new Point3D(5, 9, 2.5)), 9);
            Assert.Equal(Math.Abs(-0.1 / Math.Sqrt(1.01)), Math.Abs(n.X), 9);

            // The six inliers, passed as 3×1 columns, give a normal with the same size of z
            // component.
            var normal = PlaneUtilities.GetBestFitPlaneNormal(Enumerable.Range(0, 6).Select(i => Matrix<double>.Build.Dense(3, 1, new[] { xs[i], ys[i], zs[i] })).ToList());
            Assert.Equal(Math.Abs(n.Z), Math.Abs(normal.Z), 9);

            // Three collinear points do not fix a plane.
            Assert.False(RMSPlane.FastFitPlane(new double[] { 0, 1, 2 }, new double[] { 0, 1, 2 }, new double[] { 0, 1, 2 }, 0.01, out _));
        }

        [Fact]
        public void DistanceTransformGivesSquaredDistancesToTheNearestPopulatedCell()
        {
            // A 5 × 4 × 3 grid with its two opposite corners marked.
            var transform = new SaitoEuclideanDistanceTransformation(5, 4, 3);
            transform.MarkCellAsPopulated(0, 0, 0);
            transform.MarkCellAsPopulated(4, 3, 2);
            transform.InvertBinaryImage();
            transform.PerformDistanceTransform();

            // Each cell holds the squared distance to the nearer corner. (1, 2, 1) is 1+4+1 = 6
            // from (0, 0, 0) and 9+1+1 = 11 from (4, 3, 2). (3, 3, 1) is 1+0+1 = 2 from (4, 3, 2).
            // (2, 2, 0) is 4+4+0 = 8 from the origin, against 4+1+4 = 9 from the other corner.
            Assert.Equal(0u, transform.GetCellValue(0, 0, 0));
            Assert.Equal(1u + 4u + 1u, transform.GetCellValue(1, 2, 1));
            Assert.Equal(1u + 1u, transform.GetCellValue(3, 3, 1));
            Assert.Equal(4u + 4u, transform.GetCellValue(2, 2, 0));
        }

        [Fact]
        public void LeverArmsAreRotatedWithThePose()
        {
            // A quarter turn about z takes the arm (1, 0, 0) to (0, 1, 0).
            var q = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitZ, (float)(Math.PI / 2));
            // The arm turns to (0, 1, 0), which takes (10, 20, 30) to (10, 21, 30).
            Assert.True(QuaternionLeverArms.RotateAndApplyLeverArms(new GeoXYZDataPoint(10, 20, 30), new GeoXYZDataPoint(1, 0, 0), q, out var shifted, out _));
            Assert.Equal(10, shifted.X, 5);
            Assert.Equal(21, shifted.Y, 5);
            // A null point is refused.
            Assert.False(QuaternionLeverArms.RotateAndApplyLeverArms(null, new GeoXYZDataPoint(1, 0, 0), q, out _, out var error));
            Assert.Equal("Point to apply lever arms to can not be null.", error);

            var points = new[] { new GeoXYZDataPoint(0, 0, 0), new GeoXYZDataPoint(5, 5, 5) };
            // Both points get an arm of 2 along z. The first, with all angles zero, rises by 2.
            // The second, with 90 in the first angle array, keeps Z at 5 and moves 2 along y, in a
            // direction the test leaves open.
            LeverArmsBase arms = new LeverArmsYXZStd(0, 0, 2, points, new[] { 0.0, 90.0 }, new[] { 0.0, 0.0 }, new[] { 0.0, 0.0 });
            Assert.True(arms.ApplyLeverArms(out var moved, out error), error);
            Assert.Equal(2, moved[0].Z, 9);
            Assert.Equal(5, moved[1].Z, 9);
            Assert.Equal(2, Math.Abs(moved[1].Y - 5), 9);

            // One angle per array for two points is refused.
            arms = new LeverArmsYXZ(0, 0, 2, points, new[] { 0.0 }, new[] { 0.0 }, new[] { 0.0 });
            Assert.False(arms.ApplyLeverArms(out _, out error));
            Assert.Equal("Cannot apply lever arm corrections - invalid trajectory data.", error);
        }

        [Fact]
        public void OctreeSplitsFullBucketsAndFindsTheBufferedNeighbourhood()
        {
            var octree = new Octree(2, 8, 8, 8, 0, 0, 0);
            var points = new[] { (1.0, 1.0, 1.0), (1.5, 1.0, 1.0), (7.0, 7.0, 7.0), (6.5, 7.0, 7.0), (4.1, 1, 1), (20, 20, 20) };
            for (int i = 0; i < points.Length; i++)
                octree.Insert(i, i * 0.1, new Vector3D(points[i].Item1, points[i].Item2, points[i].Item3));
            // Leaf indices are set once the inserts are done and before LeafBlockIndices is read.
            octree.SetLeafIndices();

            var leaves = octree.LeafBlockIndices;
            Assert.Equal(5, leaves.Sum(octree.GetBlockPointCount));  // (20, 20, 20) lies outside
            // The leaf holding point 0 also holds point 1, 0.5 away, and nothing else.
            var leafOfFirst = leaves.Single(l => GetIndices(octree, l, 0.001).Contains(0));
            Assert.Equal(new[] { 0, 1 }, GetIndices(octree, leafOfFirst, 0.001).OrderBy(i => i));
            // A buffer of 0.5, passed squared as 0.25, also takes in point 4 at x = 4.1, which
            // lies outside that leaf.
            Assert.Equal(new[] { 0, 1, 4 }, GetIndices(octree, leafOfFirst, 0.5 * 0.5).OrderBy(i => i));
        }

        [Fact]
        public void OctreeKeepsABucketOfIdenticalPoints()
        {
            var octree = new Octree(2, 1, 1, 1, 0, 0, 0);
            for (int i = 0; i < 5; i++)
                octree.Insert(i, 0, new Vector3D(0.25, 0.25, 0.25));
            octree.Insert(5, 0, new Vector3D(0.75, 0.75, 0.75));
            octree.SetLeafIndices();
            // All six points are kept, even though five share one position that no split can
            // separate.
            Assert.Equal(6, octree.LeafBlockIndices.Sum(octree.GetBlockPointCount));
        }

        /// <summary>
        /// Returns the indices of the points in the leaf and in the buffer around it.
        /// </summary>
        private static IEnumerable<int> GetIndices(Octree octree, int leaf, double bufferSquared)
        {
            octree.GetPointsInBufferedLeafBlock(leaf, out var neighbourhood, bufferSquared);
            return neighbourhood.Select(p => p.Index);
        }

        [Fact]
        public void CloudBoundsLeaveOutThePercentageAtEachEnd()
        {
            // 101 points with X = i, Y = -i and Z = 2i, for i = 0 to 100.
            var points = Enumerable.Range(0, 101).Select(i => new PointCloudPoint(i, -i, i * 2, 0, 0, 0, 0)).ToList();

            // Leaving out 10% at each end cuts X to 10..90, the Y minimum to -90 and the Z minimum
            // to 20.
            Assert.True(CloudBoundsCalculator.GetBounds(points, 10, out var bounds, out var error), error);
            Assert.Equal(10, bounds.XMin, 9);
            Assert.Equal(90, bounds.XMax, 9);
            Assert.Equal(-90, bounds.YMin, 9);
            Assert.Equal(20, bounds.ZMin, 9);

            // An empty cloud is refused.
            Assert.False(CloudBoundsCalculator.GetBounds(new List<PointCloudPoint>(), 10, out _, out error));
            Assert.Equal("No cloud points provided for bounds calculation.", error);
        }

        [Fact]
        public void AverageCloudBuildersAverageEveryAttribute()
        {
            var builder = new AverageCloudPointBuilder(new PointCloudPoint(0, 0, 0, 10, 1, 1, 100, new ushort[] { 0, 10, 20 }));
            builder.AddPoint(new PointCloudPoint(2, 4, 6, 15, 1, 2, 102, new ushort[] { 10, 20, 30 }));
            // Over the two points, the coordinates average to (1, 2, 3), the GPS time to 101 and
            // the colour channels to (5, 15, 25). GetAverage's argument becomes the source ID.
            var average = builder.GetAverage(9);
            Assert.Equal((1.0, 2.0, 3.0, 101.0), (average.X, average.Y, average.Z, average.GpsTime));
            Assert.Equal(12, average.Intensity);   // 12.5 rounds to even
            Assert.Equal(new ushort[] { 5, 15, 25 }, average.RGB);
            Assert.Equal(9, average.SourceID);

            var cloud = new PointCloudData
            {
                XValues = new[] { 0.0, 4.0 }, YValues = new[] { 1.0, 3.0 }, ZValues = new[] { 2.0, 2.0 },
                Intensity = new ushort[] { 1, 3 }, GpsTime = new[] { 5.0, 7.0 }, RGB = new[] { new ushort[] { 2, 4, 6 }, new ushort[] { 4, 8, 10 } },
            };
            var arrayBuilder = new AverageCloudArrayBuilder(cloud, 0);
            arrayBuilder.AddPoint(cloud, 1);
            // Points 0 and 1 of the arrays give x (0+4)/2 = 2, y (1+3)/2 = 2, intensity (1+3)/2 =
            // 2, time (5+7)/2 = 6, and RGB (3, 6, 8).
            arrayBuilder.GetAverage(out var x, out var y, out var z, out var intensity, out var time, out var rgb);
            Assert.Equal((2.0, 2.0, 2.0, (ushort)2, 6.0), (x, y, z, intensity, time));
            Assert.Equal(new ushort[] { 3, 6, 8 }, rgb);
        }

        [Fact]
        public void NormalsGiveTheCloudHeadingAndFaceTheTrajectory()
        {
            // Walls turned by 20 degrees, with a floor normal that says nothing about heading.
            var turn = 20 * Math.PI / 180;
            var normals = new List<GeoXYZDataPoint>();
            for (int i = 0; i < 20; i++)
            {
                // Walls every 90 degrees from the 20-degree turn, each jittered by up to 0.002
                // rad, with a small upward component.
                var angle = turn + (i % 4) * Math.PI / 2 + (i % 3 - 1) * 0.002;
                normals.Add(new GeoXYZDataPoint(Math.Sin(angle), Math.Cos(angle), 0.05));
            }
            normals.Add(new GeoXYZDataPoint(0, 0, 1));
            Assert.True(NormalsUtilities.OrientationFromNormals(normals, out var yaw, out var error), error);
            // Yaw in radians, to two decimals.
            Assert.Equal(turn, yaw, 2);
            // With no normals there is no heading.
            Assert.False(NormalsUtilities.OrientationFromNormals(new List<GeoXYZDataPoint>(), out _, out error));

            // A trajectory along x at y = 0; the point at y = 5 has its normal turned to face it.
            var times = new List<double> { 2, 0, 3, 1 };
            // The knots are given out of time order, and the positions lie on the x axis at x = t.
            var spline = new CubicHermiteSpline<GeoXYZDataPoint>(times, times.Select(t => new GeoXYZDataPoint(t, 0, 0)).ToList());
            // Both normals start as (0, 1, 0). The point at y = 5 has the trajectory below it, so
            // its y component flips to -1; the one at y = -5 already faces the trajectory and
            // keeps 1.
            Assert.True(NormalsUtilities.OrientateNormalsToTrajectory(new[] { 1.5, 2.5 }, new[] { 5.0, -5.0 }, new[] { 0.0, 0.0 }, new[] { 1.5, 2.5 },
                new[] { 0.0, 0.0 }, new[] { 1.0, 1.0 }, new[] { 0.0, 0.0 }, 2, spline, out var nx, out var ny, out var nz, out error), error);
            Assert.Equal(new[] { -1.0, 1.0 }, ny);

            int start = 0;
            // start carries the search position from one call to the next and is reset for each
            // new interpolant.
            Assert.True(spline.Interpolate(2.5, ref start, out var position, out error));
            Assert.Equal(2.5, position.X, 9);
            // Knots two apart on x = t * t: the tangents span the whole interval, so the middle is exact.
            times = new List<double> { 0, 2, 4, 6 };
            spline = new CubicHermiteSpline<GeoXYZDataPoint>(times, times.Select(t => new GeoXYZDataPoint(t * t, 0, 0)).ToList());
            start = 0;
            Assert.True(spline.Interpolate(3, ref start, out position, out error));
            Assert.Equal(9, position.X, 9);
            // The knots are out of order again; 0.5 lies midway between (0, 0) and (1, 10).
            var linear = new LinearScalarInterpolant(new List<double> { 2, 0, 1 }, new List<double> { 20, 0, 10 });
            start = 0;
            Assert.True(linear.Interpolate(0.5, ref start, out var value, out error));
            Assert.Equal(5, value, 9);
            // 3 lies past the last knot, 2, and is refused.
            Assert.False(linear.Interpolate(3, ref start, out _, out error));
        }

        [Fact]
        public void PlyFilesWrittenWithCommentsReadBack()
        {
            var ply = new PlyFile();
            ply.Comments.Add("written by a test");
            // Two vertices, (1, 2, 3) and (4, 5, 6), stored as floats.
            var xyz = new List<float> { 1, 2, 3, 4, 5, 6 };
            Assert.True(ply.AddElementProperties("vertex", new List<string> { "x", "y", "z" }, xyz, out var error), error);
            var intensity = new List<ushort> { 7, 8 };
            Assert.True(ply.AddElementProperties("vertex", "intensity", intensity, out error), error);
            var faces = new List<List<int>> { new List<int> { 0, 1, 0 } };
            // The face's list count is written as a byte.
            Assert.True(ply.AddListPropertyToElement("face", "vertex_indices", faces, typeof(byte), out error), error);
            var stream = new MemoryStream();
            ply.WriteFile(new BinaryWriter(stream));

            // The header is ASCII with LF line ends, and the comments follow the format line.
            Assert.StartsWith("ply\nformat binary_little_endian 1.0\ncomment written by a test\n", System.Text.Encoding.ASCII.GetString(stream.ToArray()));

            // Rewound so the same bytes are read back.
            stream.Position = 0;
            var read = new PlyFile(stream);
            Assert.Null(read.HeaderReadError);
            Assert.Equal(new[] { "written by a test" }, read.Comments);
            var readXyz = new List<float>();
            var readIntensity = new List<ushort>();
            var readFaces = new List<List<int>>();
            // The reads are set up first and then done in one pass by ReadRequestedData.
            Assert.True(read.ConfigureReadOfPropertiesFromElement("vertex", new List<string> { "x", "y", "z" }, readXyz, out error), error);
            Assert.True(read.ConfigureReadOfPropertiesFromElement("vertex", "intensity", readIntensity, out error), error);
            Assert.True(read.ConfigureReadOfListPropertyFromElement("face", "vertex_indices", readFaces, out error), error);
            // x is stored as float, so a request to read it as double is refused.
            Assert.False(read.ConfigureReadOfPropertiesFromElement("vertex", "x", new List<double>(), out _));
            Assert.True(read.ReadRequestedData(out error), error);
            Assert.Equal(xyz, readXyz);
            Assert.Equal(intensity, readIntensity);
            Assert.Equal(new[] { 0, 1, 0 }, readFaces.Single());

            // A stream that does not begin with the PLY header.
            Assert.Equal("PLY file header error: File does not appear to be PLY file.", new PlyFile(new MemoryStream(new byte[] { 65, 10 })).HeaderReadError);

            // A file from elsewhere: CR LF line ends, a comment in two-byte characters, an element that is not read
            // before the one that is, and a list property between the two that are read.
            stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(System.Text.Encoding.UTF8.GetBytes("ply\r\nformat binary_little_endian 1.0\r\ncomment température\r\n" +
                "element camera 1\r\nproperty double view\r\nelement vertex 2\r\nproperty float x\r\nproperty list uchar int ring\r\nproperty float y\r\nend_header\r\n"));
            // The camera element's single double comes first and is skipped.
            writer.Write(99.0);
            // The first vertex has x 1, a list of two ints 7 and 8, and y 2; the second has x 3,
            // an empty list, and y 4. Each list must be skipped by its count to reach y.
            writer.Write(1f); writer.Write((byte)2); writer.Write(7); writer.Write(8); writer.Write(2f);
            writer.Write(3f); writer.Write((byte)0); writer.Write(4f);
            stream.Position = 0;
            read = new PlyFile(stream);
            Assert.Null(read.HeaderReadError);
            Assert.Equal(new[] { "température" }, read.Comments);
            readXyz = new List<float>();
            Assert.True(read.ConfigureReadOfPropertiesFromElement("vertex", new List<string> { "x", "y" }, readXyz, out error), error);
            Assert.True(read.ReadRequestedData(out error), error);
            // x and y come back interleaved, vertex by vertex.
            Assert.Equal(new float[] { 1, 2, 3, 4 }, readXyz);
        }

        [Fact]
        public void PoseDataJsonKeepsFourDecimalsAndReadsBack()
        {
            // Position (1.234567, -2.5, 3) with roll 10.123456, pitch 0 and heading 90.
            var pose = new PoseData(1.234567, -2.5, 3, 10.123456, 0, 90, true);
            var json = JsonConvert.SerializeObject(pose);
            // JSON rounds to four decimals: 1.234567 becomes 1.2346, and 10.123456 becomes
            // 10.1235.
            Assert.Contains("\"x\":1.2346", json);
            Assert.Contains("\"roll\":10.1235", json);

            var read = JsonConvert.DeserializeObject<PoseData>(json);
            // The rounded value is what reads back.
            Assert.Equal(1.2346, read.X);
            Assert.Equal(90, read.Heading);
            // The quaternion survives to twelve places, finer than the rounded angles.
            Assert.Equal(pose.QW.Value, read.QW.Value, 12);
            Assert.True(read.HasQuat && read.HasRPH);

            // A pose read back from its string takes its angles from the quaternion.
            var parsed = PoseData.ParseFromString(pose.ConvertPoseToString());
            Assert.Equal(90, parsed.XYZRPH.Heading, 6);
            Assert.Equal(10.123456, parsed.Roll.Value, 6);

            // Undoing the pose moves its own position to the origin.
            var origin = Transformations.CreateInvertedTransformationMatrix(pose) * Vector<double>.Build.DenseOfArray(new[] { pose.X, pose.Y, pose.Z, 1 });
            // The inverse of the pose's transform maps the pose's own position, in homogeneous
            // form, to the origin.
            Assert.Equal(0, origin.SubVector(0, 3).L2Norm(), 6);
        }

        [Fact]
        public void TransformingAPoseTurnsItsPositionAndHeadingTogether()
        {
            // A quarter turn about z in homogeneous form, taking (x, y) to (-y, x).
            var quarterTurn = Matrix<double>.Build.DenseOfArray(new double[,] { { 0, -1, 0, 0 }, { 1, 0, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } });
            var original = new PoseData(1, 0, 0, 0, 0, 0, true);
            // Multiplying gives a new pose and leaves the original as it was.
            var pose = quarterTurn * original;

            Assert.Equal((1, 0, 0), (original.X, original.Y, original.Heading.Value));
            Assert.Equal(0, pose.X, 9);
            Assert.Equal(1, pose.Y, 9);
            Assert.Equal(90, pose.Heading.Value, 6);
            // A 90-degree turn about z has |QZ| = √½. q and -q are the same rotation, so the test
            // checks only that the two signs agree.
            Assert.Equal(Math.Sqrt(0.5), Math.Abs(pose.QZ.Value), 6);
            Assert.Equal(Math.Sign(pose.QW.Value), Math.Sign(pose.QZ.Value));
        }
    }
}
