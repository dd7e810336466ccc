/*
 * Runs GPS integration end to end on synthetic data with a known answer. Walk builds 200 s of a
 * ZEB trajectory at 100 Hz whose heading follows Yaw. Utm turns that walk by s_Turn, shifts it
 * into UTM zone 30N and adds a few centimetres of noise per fix, and LatLon converts the fixes so
 * they can be written as NMEA or Catalyst lines with a known start-time offset. Each test runs
 * Initialise and then IntegrateGPS. It checks the recovered offset and the fit, and without gyro
 * it also checks the written trajectory and the registered cloud against the noise-free truth. The
 * nested subclasses only let LoadGPSData finish where its brushes cannot load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GarviTor.DotSpatial.Utilities.NMEAUtilites;
using GarviTor.DotSpatial.Utilities.Projections;
using GarviTor.Maths.Quaternions;
using GarviTor.Revo.DataProcessing;
using GarviTor.Spatial;
using GarviTor.Spatial.ICP;
using GarviTor.Spatial.LASZ;
using GarviTor.Tests.Spatial;
using GarviTor.Tests.Trajectories;
using GarviTor.ZEB.GPSIntegration;
using GarviTor.ZEB.GPSIntegration.Calibration;
using GarviTor.ZEB.GPSIntegration.GPSTrajectoryHandlers;
using Xunit;

namespace GarviTor.Tests.GPSIntegration
{
    public class GpsIntegrationTests
    {
        /// <summary>
        /// s_Turn is in degrees; the other three are in metres.
        /// </summary>
        private const double s_Turn = 37, s_East = 500123.4, s_North = 5705321.9, s_AntennaHeight = 30;

        /// <summary>
        /// The accuracy colours that LoadGPSData takes from the handler are WPF brushes, which do not
        /// load off Windows. The GPS data is read before that line, so the run goes on without them.
        /// </summary>
        private sealed class NoGyroIntegration : GPSNoGyro
        {
            protected override bool LoadGPSData(out string errorMessage)
            {
                // Returns success with an empty message, so IntegrateGPS carries on; any other
                // exception still propagates.
                try { return base.LoadGPSData(out errorMessage); }
                catch (FileNotFoundException) { errorMessage = ""; return true; }
            }
        }

        private sealed class GyroIntegration : GPSWithGyro
        {
            protected override bool LoadGPSData(out string errorMessage)
            {
                try { return base.LoadGPSData(out errorMessage); }
                catch (FileNotFoundException) { errorMessage = ""; return true; }
            }
        }

        /// <summary>
        /// Round-trip formatting with the invariant culture writes a dot decimal and every digit
        /// needed to parse the same double back.
        /// </summary>
        private static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>Heading in radians at walk time t (s): a winding path that keeps turning left.</summary>
        private static double Yaw(double t) => 0.6 * Math.Sin(t / 25) + 0.25 * Math.Sin(t / 3.1) + t / 40;

        /// <summary>
        /// The derivative of Yaw, term by term, in radians per second; it is written as the gyro
        /// column.
        /// </summary>
        private static double YawRate(double t) => 0.6 / 25 * Math.Cos(t / 25) + 0.25 / 3.1 * Math.Cos(t / 3.1) + 1 / 40.0;

        /// <summary>
        /// 200 s of a ZEB at 100 Hz in its own frame: the operator stands until 20.35 s, walks at 0.7 to
        /// 2.3 m/s until 172.35 s, then stands again. Standing, the scanner is held 1 m lower.
        /// </summary>
        private static List<(double X, double Y, double Z)> Walk()
        {
            var walk = new List<(double X, double Y, double Z)>();
            double x = 0, y = 0;
            // 20001 samples, covering t = 0 to 200 s in 0.01 s steps.
            for (int n = 0; n <= 20000; n++)
            {
                var t = n / 100.0;
                // The walk runs from sample 2036 to 17235. Each step adds speed × 0.01 s along the
                // current heading, and the speed stays within 1.5 ± 0.8 m/s.
                if (n > 2035 && n <= 17235)
                {
                    var speed = 1.5 + 0.5 * Math.Sin(t / 7) + 0.3 * Math.Sin(t / 2.3);
                    x += speed * Math.Cos(Yaw(t)) / 100;
                    y += speed * Math.Sin(Yaw(t)) / 100;
                }
                // Z is 0 from sample 1986 to 17284, which reaches 0.5 s beyond each end of the
                // walking span, and -1 otherwise.
                walk.Add((x, y, n > 1985 && n < 17285 ? 0 : -1));
            }
            return walk;
        }

        /// <summary>
        /// Times start at 1000 s. The quaternion is a rotation by Yaw about z: (cos(yaw/2), 0, 0,
        /// sin(yaw/2)).
        /// </summary>
        private static string WriteZebTrajectory(TempFolder folder, List<(double X, double Y, double Z)> walk) =>
            folder.Write("zeb.txt", "time x y z qw qx qy qz\n" + string.Join("\n", walk.Select((p, n) =>
                TrajectoryTests.Line(1000 + n / 100.0, p.X, p.Y, p.Z, Math.Cos(Yaw(n / 100.0) / 2), 0, 0, Math.Sin(Yaw(n / 100.0) / 2)))) + "\n");

        /// <summary>The antenna in UTM: the walk turned by s_Turn and shifted, with a few centimetres of noise on fix k.</summary>
        private static GeoXYZDataPoint Utm((double X, double Y, double Z) p, int k = -1)
        {
            // A counter-clockwise turn of s_Turn about the vertical. The walk's Z is ignored, and
            // the height is always s_AntennaHeight.
            var turn = s_Turn * Math.PI / 180;
            return new GeoXYZDataPoint(
                s_East + p.X * Math.Cos(turn) - p.Y * Math.Sin(turn) + Noise(k, 12.9898),
                s_North + p.X * Math.Sin(turn) + p.Y * Math.Cos(turn) + Noise(k, 78.233), s_AntennaHeight);
        }

        /// <summary>
        /// k &lt; 0 gives no noise, for the truth points. Otherwise the fractional part of the
        /// scaled sine lies in [0, 1), so after subtracting 0.5 and scaling by 0.06 the noise stays
        /// within ±0.03 m. The two seeds give X and Y different values for the same fix.
        /// </summary>
        private static double Noise(int k, double seed) => k < 0 ? 0 : (Math.Abs(Math.Sin(k * seed) * 43758.5453) % 1 - 0.5) * 0.06;

        private static List<GeoLLADataPoint> LatLon(IEnumerable<GeoXYZDataPoint> utm)
        {
            Assert.True(Projecting.ProjectToLatLonAlt(utm, "UtmWgs1984", "WGS1984UTMZone30N", 0, out var lla, out var error), error);
            return lla.ToList();
        }

        [Fact]
        public void GpsIsIntegratedWithoutGyroWhenTheGpsStartedFirst()
        {
            using var folder = new TempFolder();
            var walk = Walk();
            var zeb = WriteZebTrajectory(folder, walk);
            // 1 Hz fixes from 10:00:00, the ZEB starting 7.65 s after the first.
            var fixes = Enumerable.Range(0, 204).ToList();
            // Fix k, at GPS time k s, falls at ZEB time k - 7.65 s, which is sample 100k - 765.
            // Fixes before the ZEB starts are clamped to sample 0, the standing start. The last
            // fix, k = 203, is sample 19535.
            var lla = LatLon(fixes.Select(k => Utm(walk[Math.Max(0, 100 * k - 765)], k)));
            Assert.True(NmeaSentences.CreateGPGGAFromLLAT(lla, fixes.Select(k => 36000.0 + k).ToList(), out var gga, out var error), error);
            // Each GGA is followed by a GST whose time field is copied from it. The GST's last
            // field, 0.03, is the accuracy, well under the 0.1 threshold set below.
            var gps = folder.Write("gps.nmea", string.Join("\n", gga.Select(s => $"{s}\n$GPGST,{s.Split(',')[1]},0.02,0.02,0.02,0.0,0.02,0.02,0.03")));
            var cloud = LasFileTests.WriteCloud(folder, "cloud.las");
            var options = new GpsProcessingOptions { GpsType = GpsDataType.NMEA_GGA_GST, GpsErrorThreshold = 0.1 };

            var integration = new NoGyroIntegration();
            // Zero lever arms put the scanner at the antenna.
            integration.Initialise(zeb, gps, cloud, new GpsSystemCalibrationInfo { LeverArmX = 0, LeverArmY = 0, LeverArmZ = 0 }, options, null, folder.File("out/registered.las"));
            Assert.True(integration.IntegrateGPS(out error), error);
            Assert.True(integration.WriteTransformedTrajectoryToFiles(out error), error);
            Assert.True(integration.WriteProcessingInformationToFile(folder.File("out/statistics.json"), out error), error);
            Assert.Contains("alignedTrajectoriesRmsDistance", File.ReadAllText(folder.File("out/statistics.json")));

            Assert.Contains("Final time alignment offset = 7.65s GPS started before ZEB", integration.ProcessingInformation);
            // The fit is under 5 cm, while the noise on each fix is at most 3 cm per axis.
            Assert.True(integration.RmsDistanceBetweenTrajectories < 0.05);
            Assert.True(RevoTrajectoryPoint.CreateFromFile(folder.File("out/Transformed_Trajectory.txt"), out var moved, out error), error);
            // Every 500th sample is checked against its noise-free UTM position to within 1 cm.
            for (int n = 0; n < walk.Count; n += 500)
            {
                var truth = Utm(walk[n]);
                Assert.Equal(truth.X, moved[n].X, 0.01);
                Assert.Equal(truth.Y, moved[n].Y, 0.01);
                // Walking, the scanner is at the antenna's height; the mean offset is taken over the walk alone.
                if (walk[n].Z == 0)
                    Assert.Equal(s_AntennaHeight, moved[n].Z, 0.001);
                // The written heading in degrees minus the walk's own yaw should equal the turn.
                // IEEERemainder wraps the difference into ±180, so a result that is 360 off still
                // passes.
                var turned = QuaternionConversions.HeadingFromQuaternions(moved[n].QW, moved[n].QX, moved[n].QY, moved[n].QZ) - Yaw(n / 100.0) * 180 / Math.PI;
                Assert.Equal(0, Math.IEEERemainder(turned - s_Turn, 360), 0.005);
            }

            Assert.True(LASZFileReadWrite.ReadLASZFile(folder.File("out/registered.las"), out List<PointCloudPoint> registered, out _, out error), error);
            // The cloud's first point is placed like a walk point and lifted by the antenna
            // height.
            var first = Utm((LasFileTests.Points()[0].X, LasFileTests.Points()[0].Y, 0));
            Assert.Equal(first.X, registered[0].X, 0.01);
            Assert.Equal(first.Y, registered[0].Y, 0.01);
            Assert.Equal(LasFileTests.Points()[0].Z + s_AntennaHeight, registered[0].Z, 0.001);
        }

        [Fact]
        public void GpsIsIntegratedWithGyroWhenTheGyroStartedFirst()
        {
            using var folder = new TempFolder();
            var walk = Walk();
            var zeb = WriteZebTrajectory(folder, walk);
            // The gyro at 100 Hz from 5.17 s before the ZEB, with a position every second.
            var samples = Enumerable.Range(0, 20001).ToList();
            // A position every 100 samples, taken at walk sample j - 517 and clamped at 0, with
            // noise indexed by the second, j / 100.
            var lla = LatLon(samples.Where(j => j % 100 == 0).Select(j => Utm(walk[Math.Max(0, j - 517)], j / 100)));
            // The time is in milliseconds, and the gyro column is the yaw rate at ZEB time j/100 -
            // 5.17 s. lla is indexed by second, one entry per position line.
            var lines = samples.Select(j => $"{j * 10},{Text(YawRate(j / 100.0 - 5.17))}" +
                (j % 100 == 0 ? $",{Text(lla[j / 100].Latitude)},{Text(lla[j / 100].Longitude)},{Text(lla[j / 100].Altitude)},0.02" : ""));
            var gps = folder.Write("catalyst.csv", string.Join("\n", lines));

            var integration = new GyroIntegration();
            integration.Initialise(zeb, gps, null, new GpsSystemCalibrationInfo { LeverArmX = 0, LeverArmY = 0, LeverArmZ = 0 },
                new GpsProcessingOptions(), null, null);
            Assert.True(integration.IntegrateGPS(out var error), error);
            Assert.True(integration.RmsDistanceBetweenTrajectories < 0.05);

            // With neither trajectory there is no analysis folder for the summary, and the error is returned.
            integration = new GyroIntegration();
            // Neither file exists. This overload also takes analysis and ICP options.
            integration.Initialise(folder.File("none.txt"), folder.File("none.csv"), null, new GpsSystemCalibrationInfo(), new GpsProcessingOptions(),
                new GpsAnalysisOptions { WriteProcessingParameters = true }, new ICPOptions(), null, null);
            Assert.False(integration.IntegrateGPS(out error));
            Assert.Equal("No valid ZEB or GPS trajectory file selected.", error);
        }
    }
}
