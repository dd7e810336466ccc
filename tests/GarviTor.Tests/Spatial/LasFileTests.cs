/*
 * Checks that point clouds survive a trip through LASZFileReadWrite. Each test writes the six
 * points from Points() into its own TempFolder, which is disposed at the end of the test. It then
 * runs one reader or writer on that file and reads the result back with ReadLASZFile to compare
 * the points. The header scale of 0.001 stores coordinates to the millimetre, so coordinates are
 * compared to three decimals, while GPS times and attributes are compared exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarviTor.Spatial;
using GarviTor.Spatial.LASZ;
using laszip.net;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace GarviTor.Tests.Spatial
{
    /// <summary>
    /// Point i of Points() has x = 100.5 + i and y = 200.25 − i. Its class is 2 for even i and 5
    /// for odd i, so x 101.5, 103.5 and 105.5 carry class 5.
    /// </summary>
    public class LasFileTests
    {
        /// <summary>Six points along x, at 1 s steps from t = 10, with colour and a class each.</summary>
        internal static List<PointCloudPoint> Points() => Enumerable.Range(0, 6).Select(i =>
            new PointCloudPoint(100.5 + i, 200.25 - i, 10 + i * 0.5, (ushort)(1000 + i), 7, 0, 10.0 + i,
                                new ushort[] { (ushort)(i * 100), 200, 300, 0 }, (byte)(i % 2 == 0 ? 2 : 5))).ToList();

        /// <summary>
        /// Writes the points, or Points() when null, with the given version and point format, and
        /// returns the file path. The write is asserted inside the helper, so a failed write stops
        /// the test with the writer's own error text.
        /// </summary>
        internal static string WriteCloud(TempFolder folder, string name, List<PointCloudPoint> points = null, byte minor = 2, byte format = 3)
        {
            // A scale of 0.001 stores each coordinate as a whole number of millimetres: x = 100.5
            // is kept as 100500.
            var header = new laszip_header { version_minor = minor, point_data_format = format, x_scale_factor = 0.001, y_scale_factor = 0.001, z_scale_factor = 0.001 };
            var path = folder.File(name);
            Assert.True(LASZFileReadWrite.WriteLASZFile(path, points ?? Points(), header, out var error), error);
            return path;
        }

        /// <summary>
        /// The .las case writes LAS 1.2 with point format 3, and the .laz case writes LAS 1.4 with
        /// format 7. Both formats carry GPS time and RGB, so every checked attribute has a field in
        /// the file.
        /// </summary>
        [Theory]
        [InlineData("cloud.las", 2, 3)]
        [InlineData("cloud.laz", 4, 7)]
        public void WrittenCloudReadsBackWithItsAttributes(string name, byte minor, byte format)
        {
            using var folder = new TempFolder();
            var path = WriteCloud(folder, name, minor: minor, format: format);

            // The validity check also reports the point count from the header, here 6.
            Assert.True(LASZFileReadWrite.IsValidLasFile(path, out var count, out _));
            Assert.Equal(6UL, count);
            Assert.True(LASZFileReadWrite.ReadLASZFile(path, out List<PointCloudPoint> read, out var header, out var error), error);
            Assert.Equal(minor, header.version_minor);
            // The header bounds come from the points: x runs from 100.5 at i = 0 to 105.5 at i =
            // 5.
            Assert.Equal(100.5, header.min_x, 9);
            Assert.Equal(105.5, header.max_x, 9);
            var expected = Points();
            for (int i = 0; i < expected.Count; i++)
            {
                Assert.Equal(expected[i].X, read[i].X, 3);
                Assert.Equal(expected[i].Y, read[i].Y, 3);
                Assert.Equal(expected[i].Z, read[i].Z, 3);
                Assert.Equal(expected[i].GpsTime, read[i].GpsTime);
                Assert.Equal(expected[i].Intensity, read[i].Intensity);
                Assert.Equal(expected[i].Classification, read[i].Classification);
                // Only the first three colour entries are compared, because formats 3 and 7 store
                // red, green and blue but not the fourth entry.
                Assert.Equal(expected[i].RGB.Take(3), read[i].RGB.Take(3));
            }
        }

        [Fact]
        public void InvalidWritesAndTrulyCompressedFilesAreRefused()
        {
            using var folder = new TempFolder();
            // Point format 7 belongs to LAS 1.4, so asking for it with minor version 2 is refused
            // before anything is written.
            var header = new laszip_header { version_minor = 2, point_data_format = 7 };
            Assert.False(LASZFileReadWrite.WriteLASZFile(folder.File("bad.las"), Points(), header, out var error));
            Assert.Equal("Invalid version or format requested.", error);
            // An empty point list is refused on its own, even with a default header.
            Assert.False(LASZFileReadWrite.WriteLASZFile(folder.File("none.las"), new List<PointCloudPoint>(), new laszip_header(), out error));
            Assert.Equal("No cloud data to write to LAS file.", error);

            // A LASzip-compressed file marks its point format with bit 7; its points are never read.
            var path = WriteCloud(folder, "cloud.las");
            var bytes = File.ReadAllBytes(path);
            // Byte 104 of the LAS public header holds the point data format ID. Setting its top
            // bit gives the marking that the comment above describes.
            bytes[104] |= 0x80;
            var laz = folder.File("compressed.laz");
            File.WriteAllBytes(laz, bytes);
            Assert.False(LASZFileReadWrite.IsValidLasFile(laz, out _));
            Assert.False(LASZFileReadWrite.ReadLASZFile(laz, out List<PointCloudPoint> _, out _, out _));
            // The refusal reaches every reader as a failure with its reason.
            Assert.False(LASZFileReadWrite.ReadLASZFile(laz, new ThreeDRange(0, 1000, 0, 1000, 0, 1000), new byte[0], out _, out _, out _, out error));
            Assert.NotEmpty(error);
            Assert.False(LASZFileReadWrite.ReadLASZFileToOctree(laz, 4, out _, out _, out error));
            Assert.False(LASZFileReadWrite.ReadAndWritePointsToLASZFile(laz, folder.File("copy.las"), (i, p) => p, false, out error));
            // A refused copy leaves no output file behind.
            Assert.False(File.Exists(folder.File("copy.las")));
            Assert.False(LASZFileReadWrite.ReadSplitAndWrite(laz, new List<Tuple<string, double, double>> { Tuple.Create(folder.File("part.las"), 0.0, 1.0) }, null, out error));
            Assert.False(LASZFileReadWrite.IsValidLasFile(folder.File("missing.las"), out error));
        }

        [Fact]
        public void ReadingWithAClipRangeSeparatesIgnoredClassifications()
        {
            using var folder = new TempFolder();
            var path = WriteCloud(folder, "cloud.las");
            // With x limited to 101 to 104, the points at x = 101.5, 102.5 and 103.5 fall inside
            // the range.
            var extents = new ThreeDRange(101, 104, 0, 1000, 0, 1000);

            // Of the three points in range, class 5 is listed as ignored. So 102.5, with class 2,
            // is kept, and 101.5 and 103.5, with class 5, go to the excluded list rather than
            // being dropped.
            Assert.True(LASZFileReadWrite.ReadLASZFile(path, extents, new byte[] { 5 }, out var kept, out var excluded, out _, out var error), error);
            Assert.Equal(new[] { 102.5 }, kept.Select(p => Math.Round(p.X, 3)));
            Assert.Equal(new[] { 101.5, 103.5 }, excluded.Select(p => Math.Round(p.X, 3)));
        }

        [Fact]
        public void SplittingByTimeSectionsWritesEachSectionAndTheRest()
        {
            using var folder = new TempFolder();
            var path = WriteCloud(folder, "cloud.las");
            // The times run 10 to 15. The first section [11, 12] takes both end points, so its
            // ends are inclusive. The swapped second section becomes [14, 15], and the rest file
            // gets 10 and 13.
            var sections = new List<Tuple<string, double, double>>
            {
                Tuple.Create(folder.File("a/first.las"), 11.0, 12.0),
                Tuple.Create(folder.File("b/second.las"), 15.0, 14.0),  // given end first: swapped
            };

            // The section paths lie in subfolders a and b, which do not exist yet, so the split
            // has to create them.
            Assert.True(LASZFileReadWrite.ReadSplitAndWrite(path, sections, folder.File("rest.las"), out var error), error);
            double[] Times(string file)
            {
                Assert.True(LASZFileReadWrite.ReadLASZFile(file, out List<PointCloudPoint> points, out _, out var e), e);
                return points.Select(p => p.GpsTime).ToArray();
            }
            Assert.Equal(new[] { 11.0, 12.0 }, Times(sections[0].Item1));
            Assert.Equal(new[] { 14.0, 15.0 }, Times(sections[1].Item1));
            Assert.Equal(new[] { 10.0, 13.0 }, Times(folder.File("rest.las")));

            // [10, 13] and [12, 14] share the span from 12 to 13, so the list is refused with the
            // ordering error.
            var overlapping = new List<Tuple<string, double, double>> { Tuple.Create("x.las", 10.0, 13.0), Tuple.Create("y.las", 12.0, 14.0) };
            Assert.False(LASZFileReadWrite.ReadSplitAndWrite(path, overlapping, null, out error));
            Assert.Equal("Time periods for point cloud slicing are not ordered or overlapping.", error);
        }

        [Fact]
        public void TransformAndWriteMovesEveryPointAndItsBounds()
        {
            using var folder = new TempFolder();
            // Decreasing x: the first point holds the largest x.
            var points = Points();
            points.Reverse();
            var path = WriteCloud(folder, "cloud.las", points);
            // A quarter turn about z, then a shift.
            var transform = Matrix<double>.Build.DenseOfArray(new double[,] { { 0, -1, 0, 10 }, { 1, 0, 0, 20 }, { 0, 0, 1, 30 }, { 0, 0, 0, 1 } });
            var output = folder.File("out/moved.las");

            Assert.True(LASZFileReadWrite.ReadTransformAndWritePointsToLASZFile(path, output, transform, out var error), error);
            Assert.True(LASZFileReadWrite.ReadLASZFile(output, out List<PointCloudPoint> moved, out var header, out error), error);
            for (int i = 0; i < points.Count; i++)
            {
                Assert.Equal(10 - points[i].Y, moved[i].X, 3);
                Assert.Equal(20 + points[i].X, moved[i].Y, 3);
                Assert.Equal(30 + points[i].Z, moved[i].Z, 3);
                Assert.Equal(points[i].GpsTime, moved[i].GpsTime);
            }
            // The header bounds are checked against the moved points, not the input bounds.
            Assert.Equal(moved.Max(p => p.X), header.max_x, 3);
            Assert.Equal(moved.Max(p => p.Y), header.max_y, 3);
            Assert.Equal(moved.Max(p => p.Z), header.max_z, 3);

            // A 3×3 matrix is refused with an error instead of being applied.
            Assert.False(LASZFileReadWrite.ReadTransformAndWritePointsToLASZFile(path, output, Matrix<double>.Build.DenseIdentity(3), out error));
            Assert.Equal("Transformation matrix invalid.", error);
        }

        [Fact]
        public void ModifiedPointsKeepTheFileCoordinatesThatAreNotInMemory()
        {
            using var folder = new TempFolder();
            var path = WriteCloud(folder, "cloud.las");
            // X is shifted by 1000 in memory, Y is empty and Z is unchanged. Per the second half
            // of this test, an empty or missing array means that coordinate comes from the file.
            var cloud = new PointCloudData { XValues = Points().Select(p => p.X + 1000).ToArray(), YValues = new double[0], ZValues = Points().Select(p => p.Z).ToArray() };
            var output = folder.File("modified.las");

            // Only indices 1 and 4 are written. Point 1 takes x = 1101.5 from memory and y =
            // 199.25 from the file.
            Assert.True(LASZFileReadWrite.ReadWriteModifiedPointsToLASZFile(path, output, cloud, new ThreeDRange(1000, 1200, 0, 300, 0, 20), new[] { 1, 4 }, out var error), error);
            Assert.True(LASZFileReadWrite.ReadLASZFile(output, out List<PointCloudPoint> written, out _, out error), error);
            Assert.Equal(new[] { 1101.5, 1104.5 }, written.Select(p => Math.Round(p.X, 3)));
            Assert.Equal(new[] { 199.25, 196.25 }, written.Select(p => Math.Round(p.Y, 3)));

            // With no X values in memory the file's X values are written.
            cloud.XValues = null;
            // With XValues null, point 1 is written as x = 101.5 from the file and y = 199.25 −
            // 100 = 99.25 from memory.
            cloud.YValues = Points().Select(p => p.Y - 100).ToArray();
            Assert.True(LASZFileReadWrite.ReadWriteModifiedPointsToLASZFile(path, output, cloud, new ThreeDRange(0, 200, 0, 300, 0, 20), new[] { 1, 4 }, out error), error);
            Assert.True(LASZFileReadWrite.ReadLASZFile(output, out written, out _, out error), error);
            Assert.Equal(new[] { 101.5, 104.5 }, written.Select(p => Math.Round(p.X, 3)));
            Assert.Equal(new[] { 99.25, 96.25 }, written.Select(p => Math.Round(p.Y, 3)));
        }

        [Fact]
        public void NormalsFromASingleNormalsFileAreReadWithTheirPoints()
        {
            using var folder = new TempFolder();
            var path = WriteCloud(folder, "cloud.las");
            Directory.CreateDirectory(folder.File("normals"));
            // Each record is a 4-byte int followed by three 8-byte doubles, 28 bytes in all, and
            // the int is the point's index.
            using (var writer = new BinaryWriter(File.Create(folder.File("normals/0.bin"))))
            {
                for (int i = 0; i < 6; i++)
                {
                    writer.Write(i); writer.Write(0.0); writer.Write(i * 0.1); writer.Write(1.0);
                }
            }

            // With 2, the points read are 0, 2 and 4 (x = 100.5, 102.5, 104.5). Each one gets the
            // middle double of its own record, so point 2 gets NormalY = 0.2.
            Assert.True(LASZFileReadWrite.ReadLASZFileAndNormalsFiles(path, 2, folder.File("normals"), out var points, out _, out var error), error);
            Assert.Equal(new[] { 100.5, 102.5, 104.5 }, points.Select(p => Math.Round(p.X, 3)));
            Assert.Equal(new[] { 0.0, 0.2, 0.4 }, points.Select(p => Math.Round(p.NormalY, 9)));
        }

        [Fact]
        public void ReclassifyingMergesInterpolatedPointsInTimeOrder()
        {
            using var folder = new TempFolder();
            var path = WriteCloud(folder, "cloud.las");
            // Points 0 to 5 of the file, then two interpolated points at t = 11.5 and 13.5.
            var cloud = new PointCloudData
            {
                XValues = new double[8], YValues = new double[8], ZValues = new double[8], GpsTime = new double[8],
                Intensity = new ushort[8], RGB = new ushort[8][], Classifications = new byte[8],
            };
            var originals = Points();
            for (int i = 0; i < 8; i++)
            {
                // Entries 6 and 7 copy the coordinates of point 5 through Math.Min. Only their
                // times and their class 17 set them apart from the file's points.
                var source = originals[Math.Min(i, 5)];
                cloud.XValues[i] = source.X;
                cloud.YValues[i] = source.Y;
                cloud.ZValues[i] = source.Z;
                cloud.GpsTime[i] = i < 6 ? source.GpsTime : (i == 6 ? 11.5 : 13.5);
                cloud.Intensity[i] = 1;
                cloud.RGB[i] = new ushort[] { 1, 2, 3, 0 };
                // Every entry gets intensity 1 and colour (1, 2, 3), so the output's classes show
                // which list each point came from.
                cloud.Classifications[i] = (byte)(i < 6 ? 9 : 17);
            }
            var output = folder.File("reclassified.las");

            // Indices 0 to 5 are the file's points and 6 and 7 are the added ones. The added
            // points are inserted by time, not appended: 11.5 falls between 11 and 12, giving
            // classes 9, 9, 17, 9.
            Assert.True(LASZFileReadWrite.ReadWriteReclassifyPointsToLASZFile(path, output, cloud, ThreeDRange.Create(cloud.XValues, cloud.YValues, cloud.ZValues),
                new[] { 0, 1, 2, 3, 4, 5 }, new[] { 6, 7 }, out var error), error);
            Assert.True(LASZFileReadWrite.ReadLASZFile(output, out List<PointCloudPoint> written, out _, out error), error);
            Assert.Equal(new[] { 10.0, 11.0, 11.5, 12.0, 13.0, 13.5, 14.0, 15.0 }, written.Select(p => p.GpsTime));
            Assert.Equal(new byte[] { 9, 9, 17, 9, 9, 17, 9, 9 }, written.Select(p => p.Classification));
        }
    }
}
