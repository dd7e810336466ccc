/*
 * Checks the trajectory readers and handlers, the stationary-pose search, the building of static
 * periods and the two video-time readers. Line writes numbers with the invariant culture.
 * WriteTrajectory turns (t, x, y, z) rows into the eight-column text layout with an identity
 * quaternion. TwoStops gives a path along x with two 15 s stops. Each test writes its files into
 * its own TempFolder, and no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GarviTor.Revo.DataProcessing;
using GarviTor.Spatial;
using GarviTor.Spatial.Interpolants;
using GarviTor.Zeb.FileHandling;
using GarviTor.ZEB.TrajFileHandlers;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace GarviTor.Tests.Trajectories
{
    public class TrajectoryTests
    {
        /// <summary>
        /// With qw = qz = √0.5 the quaternion is a quarter turn about z, which the first test reads
        /// as heading 90.
        /// </summary>
        private static readonly double s_Half = Math.Sqrt(0.5);

        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator on any machine, matching the
        /// invariant double.Parse used on the output.
        /// </summary>
        internal static string Line(params double[] values) => string.Join(" ", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));

        /// <summary>A ZEB trajectory text file of the given (time, x, y, z) rows, facing along the axes.</summary>
        internal static string WriteTrajectory(TempFolder folder, string name, IEnumerable<(double t, double x, double y, double z)> rows) =>
            folder.Write(name, "time x y z qw qx qy qz\n" + string.Join("\n", rows.Select(r => Line(r.t, r.x, r.y, r.z, 1, 0, 0, 0))) + "\n");

        /// <summary>Moves along x at 1 m/s, sampled at 20 Hz, but for two stops of 15 s at x = 10 and x = 20.</summary>
        internal static IEnumerable<(double t, double x, double y, double z)> TwoStops() => Enumerable.Range(0, 1201).Select(i =>
        {
            var t = i / 20.0;
            // x = t until 10 s, then holds at 10 until 25 s, then is t − 15 until 35 s, then holds
            // at 20 until 50 s, then is t − 30. Each piece meets the next, so the path has no
            // jumps, and it ends at x = 30 when t = 60.
            var x = t < 10 ? t : t < 25 ? 10 : t < 35 ? t - 15 : t < 50 ? 20 : t - 30;
            return (t, x, 5.0, 1.0);
        });

        [Fact]
        public void TrajectoryFilesGiveRollPitchAndHeading()
        {
            using var folder = new TempFolder();
            // The first row is turned a quarter about z. The second has the identity orientation,
            // so any pitch it reports comes from the reader.
            var path = folder.Write("traj.txt", "time x y z qw qx qy qz\n" + Line(0, 1, 2, 3, s_Half, 0, 0, s_Half) + "\n" + Line(0.01, 1, 2, 3, 1, 0, 0, 0) + "\n");

            Assert.True(RevoTrajectoryRPHPoint.CreateFromFile(path, out var points, out var error), error);
            Assert.Equal(2, points.Length);
            Assert.Equal(90, points[0].Heading, 4);
            Assert.Equal((1.0, 2.0, 3.0), (points[0].X, points[0].Y, points[0].Z));

            // The horizon is tilted 20 degrees about y.
            Assert.True(RevoTrajectoryRPHPoint.CreateFromFileForHorizon(path, out points, out error), error);
            // The second row has no rotation of its own, so its pitch of 20 and roll of 0 come
            // only from the horizon reader.
            Assert.Equal(20, points[1].Pitch, 4);
            Assert.Equal(0, points[1].Roll, 4);
        }

        [Fact]
        public void MalformedTrajectoryFilesAreRefused()
        {
            using var folder = new TempFolder();
            // Three values on a line where eight are expected fails with the column-count message.
            Assert.False(RevoTrajectoryPoint.IsAValidTrajectoryFile(folder.Write("short.txt", "time x y z qw qx qy qz\n1 2 3\n"), out var error));
            Assert.Equal("The file is not a trajectory file (wrong number of values on a line).", error);
            Assert.False(RevoTrajectoryPoint.IsAValidTrajectoryFile(folder.Write("words.txt", "header\na b c d e f g h\n"), out _));
            // A header with no rows after it is its own error, not a column error.
            Assert.False(RevoTrajectoryPoint.IsAValidTrajectoryFile(folder.Write("empty.txt", "header only\n"), out error));
            Assert.Equal("The trajectory file holds no points.", error);
            Assert.False(RevoTrajectoryRPHPoint.CreateFromFile(folder.File("missing.txt"), out RevoTrajectoryRPHPoint[] _, out _));
            // A later broken line fails the whole read.
            Assert.False(RevoTrajectoryRPHPoint.CreateFromFile(folder.Write("broken.txt", "h\n" + Line(0, 0, 0, 0, 1, 0, 0, 0) + "\nbroken\n"), out RevoTrajectoryRPHPoint[] _, out error));
            Assert.StartsWith("Trajectory file error (", error);
        }

        [Fact]
        public void TrajectoryFilesAreTransformedByTheirOwnHandler()
        {
            using var folder = new TempFolder();
            var txt = folder.Write("traj.txt", "time x y z qw qx qy qz\n" + Line(5, 1, 0, 0, 1, 0, 0, 0) + "\n");
            var gs = folder.Write("traj.gs-traj", "gs header\n" + Line(5, 1, 0, 0, 1, 0, 0, 0, 10, 20, 30, 0, 0, 1, 0, 0, 0) + "\n");
            // A quarter turn about z, then a shift.
            var transform = Matrix<double>.Build.DenseOfArray(new double[,] { { 0, -1, 0, 10 }, { 1, 0, 0, 20 }, { 0, 0, 1, 30 }, { 0, 0, 0, 1 } });

            Assert.IsType<TxtFileHandler>(TrajFileHandlerFactory.CreateTrajFileHandler(txt));
            Assert.IsType<GsTrajFileHandler>(TrajFileHandlerFactory.CreateTrajFileHandler(gs));
            // A .txt file whose content is not a trajectory gets no handler (null), so the handler
            // depends on more than the extension.
            Assert.Null(TrajFileHandlerFactory.CreateTrajFileHandler(folder.Write("other.txt", "nothing\n")));

            // The plain text file keeps 8 columns and the gs-traj file keeps 17, so each handler
            // must write back every column it read.
            foreach (var (input, columns) in new[] { (txt, 8), (gs, 17) })
            {
                var output = folder.File("out/" + Path.GetFileName(input));
                Assert.True(TrajFileHandlerFactory.CreateTrajFileHandler(input).ReadTransformAndWriteTrajectory(input, output, transform, out var error), error);
                var lines = File.ReadAllLines(output);
                Assert.Equal(File.ReadLines(input).First(), lines[0]);
                var values = lines[1].Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                Assert.Equal(columns, values.Length);
                // (1, 0, 0) turns to (0, 1, 0) and shifts to (10, 21, 30). The time of 5 is not
                // changed.
                Assert.Equal(new[] { 5.0, 10, 21, 30 }, values.Take(4).Select(v => Math.Round(v, 5)));
                // An identity orientation turned a quarter about z reads back as heading 90.
                var moved = new RevoTrajectoryRPHPoint(lines[1], false);
                Assert.Equal(90, moved.Heading, 3);
            }
            var gsLine = File.ReadAllLines(folder.File("out/traj.gs-traj"))[1].Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // Columns 8 to 10 of the gs-traj row come out unchanged. Column 16 goes from 0 to π/2,
            // matching the quarter turn.
            Assert.Equal(new[] { 10.0, 20, 30 }, gsLine.Skip(8).Take(3));
            Assert.Equal(Math.PI / 2, gsLine[16], 3);
        }

        [Fact]
        public void StationaryPointFinderFindsBothStops()
        {
            var points = TwoStops().Select(r => new RevoTrajectoryRPHPoint(r.t, r.x, r.y, r.z, 1, 0, 0, 0)).ToArray();
            var finder = new StationaryPointFinder(points, null);

            Assert.True(finder.FindStationaryPoses(out var error), error);
            Assert.Equal(2, finder.StationaryPoses.Count);
            Assert.Equal(10, finder.StationaryPoses[0].Pose.X, 3);
            Assert.Equal(20, finder.StationaryPoses[1].Pose.X, 3);
            Assert.Equal(5, finder.StationaryPoses[1].Pose.Y, 3);
            // Each stop lasts 15 s, and each pose found must last at least 5 s.
            Assert.All(finder.StationaryPoses, p => Assert.True(p.Duration >= 5));

            // Points repeated at the same time keep the later speeds beside their own points.
            var repeated = TwoStops().SelectMany(r => r.t < 10 ? new[] { r, r } : new[] { r });
            finder = new StationaryPointFinder(repeated.Select(r => new RevoTrajectoryRPHPoint(r.t, r.x, r.y, r.z, 1, 0, 0, 0)).ToArray(), null);
            Assert.True(finder.FindStationaryPoses(out error), error);
            Assert.Equal(new[] { 10.0, 20.0 }, finder.StationaryPoses.Select(p => Math.Round(p.Pose.X, 3)));

            // A search from 20 s leaves out the stop that starts in the padding before it.
            Assert.True(new StationaryPointFinder(points, null).FindStationaryPoses(20, 60, out var poses, out error), error);
            Assert.Equal(new[] { 20.0 }, poses.Select(p => Math.Round(p.Pose.X, 3)));
            // The trajectory ends at 60 s, so a search from 70 to 80 s has too few points and
            // fails with that message.
            Assert.False(new StationaryPointFinder(points, null).FindStationaryPoses(70, 80, out _, out error));
            Assert.Equal("Insufficient points in data section to search for stationary points.", error);

            // A single point cannot give a speed, so the search is refused.
            Assert.False(new StationaryPointFinder(points.Take(1).ToArray(), null).FindStationaryPoses(out error));
            Assert.Equal("Need more than 1 trajectory point to find the stationary points.", error);
        }

        [Fact]
        public void TrajectoryMathsFindsStaticsAndUserEventControlPoints()
        {
            using var folder = new TempFolder();
            // At 100 Hz, as the ZEB samples.
            var rows = TwoStops().SelectMany(r => Enumerable.Range(0, 5).Select(k => (r.t + k * 0.01, r.x + (r.x == 10 || r.x == 20 ? 0 : k * 0.01), r.y, r.z))).ToList();
            var path = WriteTrajectory(folder, "traj.txt", rows);

            Assert.True(TrajectoryMaths.FindStatics(path, 200, TrajectoryMaths.DefaultVelocityThreshold, TrajectoryMaths.DefaultStaticDuration, false, false,
                out var trajectory, out _, out var statics, out var error), error);
            Assert.Equal(2, statics.Count);
            // The static periods must begin within 1.5 s of each stop's start at 10 s and 35 s,
            // and the first must end within 1.5 s before 25 s.
            Assert.InRange(statics[0].StartTime, 10, 11.5);
            Assert.InRange(statics[0].EndTime, 23.5, 25);
            Assert.InRange(statics[1].StartTime, 35, 36.5);
            Assert.Equal(rows.Count, trajectory.Length);

            var spline = new CubicHermiteSpline<GeoXYZDataPoint>(trajectory.Select(p => p.TimeStamp).ToList(), trajectory.Select(p => new GeoXYZDataPoint(p.X, p.Y, p.Z)).ToList());
            var events = new List<double> { 15, -3, 40 };
            // The event at −3 s lies before the trajectory and is removed from the list passed by
            // ref. The other two events are named U1 and U2 in order, at the stop positions x = 10
            // and x = 20.
            Assert.True(TrajectoryMaths.GetUserEventControlPointsOnTrajectory(spline, ref events, out var controlPoints, out error), error);
            Assert.Equal(new[] { 15.0, 40 }, events);
            Assert.Equal(new[] { "U1", "U2" }, controlPoints.Select(c => c.Name));
            Assert.Equal(10, controlPoints[0].Position.X, 3);
            Assert.Equal(20, controlPoints[1].Position.X, 3);
        }

        [Fact]
        public void StaticPeriodsRunningPastTheTrajectoryEndAtItsLastPoint()
        {
            // There are 1001 points 0.01 s apart, so index i is at i / 100 s and the last point,
            // index 1000, is at 10 s.
            var points = Enumerable.Range(0, 1001).Select(i => new RevoTrajectoryPoint(i / 100.0, 0, 0, 0, 1, 0, 0, 0)).ToArray();

            Assert.True(TrajectoryMaths.CreateStaticPeriods(points, new List<double> { 9 }, 1, 2, out var periods, out _, out var error), error);
            // The period around 9 s starts at index 800 (8 s). It runs past the last sample, so it
            // ends at index 1000.
            Assert.Equal((800, 1000), (periods[0].StartIndex, periods[0].EndIndex));
        }

        [Fact]
        public void VideoTimesAreReadFromDiagnosticsAndHorizonFiles()
        {
            using var folder = new TempFolder();
            // The SHB stamp reads back as seconds after dividing by a million, and the Unix stamp
            // after dividing by a thousand, as the expected values show.
            var diagnostics = folder.Write("diag.txt", "{diag: [{start, 1}]}\n{diag: [{Video start SHB timestamp, 1604773743795934}, {Video start Unix timestamp, 1604773743795]}\n");
            Assert.True(DiagnosticsFileHandler.IsDiagnosticsFile(diagnostics, out var error), error);
            Assert.True(DiagnosticsFileHandler.GetVideoTimes(diagnostics, out var shb, out var unix, out error), error);
            Assert.Equal(1604773743.795934, shb, 6);
            Assert.Equal(1604773743.795, unix, 6);

            // The YAML values are taken as seconds with no scaling.
            var yaml = folder.Write("video.yaml", "t_vid_start_shb: 12.5\nt_horizon_video_start_unix: 1604773743.25\n");
            Assert.True(HorizonVideoYamlHandler.IsHorizonVideoFile(yaml, out error), error);
            Assert.True(HorizonVideoYamlHandler.GetVideoTimes(yaml, out shb, out unix, out error), error);
            Assert.Equal((12.5, 1604773743.25), (shb, unix));

            // Each refuses the other's file.
            Assert.False(DiagnosticsFileHandler.IsDiagnosticsFile(yaml, out error));
            // The YAML file fails the diagnostics check on its first line. Reading video times
            // from it runs to the end without finding the time entries.
            Assert.Equal("The first line of the Diagnostics file does not start with {diag: [.", error);
            Assert.False(DiagnosticsFileHandler.GetVideoTimes(yaml, out _, out _, out error));
            Assert.Equal("End of diagnostics file reached without finding time information.", error);
            Assert.False(HorizonVideoYamlHandler.IsHorizonVideoFile(diagnostics, out error));
            // The diagnostics file cannot be read as the YAML video file, and the error only
            // starts with a fixed prefix.
            Assert.StartsWith("Error reading video time data from file (", error);
        }
    }
}
