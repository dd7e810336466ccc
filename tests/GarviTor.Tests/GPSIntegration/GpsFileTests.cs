/*
 * Checks the GPS trajectory readers and the stored GPS settings and calibrations. Each reading
 * test writes small text files into a TempFolder, takes a handler from GpsTrajectoryHandlerFactory
 * by data type, and goes through Read, which requires IsValidFormat and then ReadGpsData to
 * succeed before it returns projected points with their accuracies. Every file puts the receiver
 * at 51.5 N 3 W, so AssertOnMeridian compares each point with one fixed easting and northing. The
 * settings and calibration tests store under an ApplicationFolder title that is unique to the
 * test, and that folder is deleted when the test ends. InCommaDecimalCulture is also used by the
 * maths tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GarviTor.ZEB.GPSIntegration;
using GarviTor.ZEB.GPSIntegration.Calibration;
using GarviTor.ZEB.GPSIntegration.GPSTrajectoryHandlers;
using Xunit;

namespace GarviTor.Tests.GPSIntegration
{
    public class GpsFileTests
    {
        /// <summary>51.5 N 3 W lies on the central meridian of UTM zone 30N, the default projection.</summary>
        private const double s_Easting = 500000, s_Northing = 5705429.17;

        /// <summary>A title of its own, so that the settings stored under it are this test's alone.</summary>
        private sealed class ApplicationFolder : IDisposable
        {
            /// <summary>
            /// "N" formats the Guid as 32 hex digits with no hyphens, so each instance gets a
            /// different title and tests never read one another's stored settings.
            /// </summary>
            public string Title { get; } = "GarviTorTest " + Guid.NewGuid().ToString("N");
            /// <summary>
            /// Computed on each use. The calibration test writes straight into its Calibrations
            /// subfolder, relying on this being where stored calibrations go.
            /// </summary>
            public string Path => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarviTor", Title);
            public void Dispose()
            {
                // The delete is recursive, and the existence check keeps Dispose from throwing
                // when a test stored nothing.
                if (Directory.Exists(Path)) Directory.Delete(Path, true);
            }
        }

        /// <summary>
        /// The error from each step becomes the assertion message, so a failing file shows why it
        /// was refused.
        /// </summary>
        private static (double X, double Y, double Accuracy)[] Read(GpsDataType type, string path)
        {
            var handler = GpsTrajectoryHandlerFactory.CreateGpsHandler(type);
            Assert.True(handler.IsValidFormat(path, out var error), error);
            // Only the GPS type is set; every other option keeps its default.
            Assert.True(handler.ReadGpsData(path, new GpsProcessingOptions { GpsType = type }, null, out var points, out error), error);
            return points.Select(p => (p.XYZ.X, p.XYZ.Y, p.Accuracy)).ToArray();
        }

        /// <summary>Reads as a machine would whose culture writes 1.234,5: dot-decimal files must read the same.</summary>
        internal static T InCommaDecimalCulture<T>(Func<T> read)
        {
            // Kept so that the finally block restores it even if read throws; otherwise later
            // tests on this thread would parse with a comma decimal.
            var previous = CultureInfo.CurrentCulture;
            // InvariantCulture itself is read-only; its clone can be changed.
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.NumberFormat.NumberDecimalSeparator = ",";
            culture.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = culture;
            try { return read(); }
            finally { CultureInfo.CurrentCulture = previous; }
        }

        private static void AssertOnMeridian((double X, double Y, double Accuracy) point, double accuracy)
        {
            // Easting is compared to two decimal places, northing only to the metre, and accuracy
            // to nine places.
            Assert.Equal(s_Easting, point.X, 2);
            Assert.Equal(s_Northing, point.Y, 0);
            Assert.Equal(accuracy, point.Accuracy, 9);
        }

        [Fact]
        public void NmeaFilesGiveProjectedPointsWithGstOrHdopAccuracy()
        {
            using var folder = new TempFolder();
            var lines = new List<string>();
            // Seconds 0, 1 and 3 give times 120000.00, 120001.00 and 120003.00, so second 2 is
            // missing. The last GST field is 0.4, 0.5 and 0.7, and each GGA gives 5130.0000 N,
            // 00300.0000 W (51.5 N, 3 W) with an HDOP of 0.9.
            foreach (var second in new[] { 0, 1, 3 })
            {
                lines.Add($"$GPGGA,12000{second}.00,5130.0000,N,00300.0000,W,1,08,0.9,100.0,M,50.0,M,,");
                lines.Add($"$GPGST,12000{second}.00,0.5,0.3,0.2,10.0,0.3,0.2,0.{4 + second}");
            }
            var nmea = folder.Write("gps.nmea", string.Join("\n", lines));

            var withGst = Read(GpsDataType.NMEA_GGA_GST, nmea);
            Assert.Equal(4, withGst.Length);   // resampled to 1 Hz across the gap
            // The accuracy is the last GST field: 0.4 at second 0, and at the filled-in second 2
            // it is halfway between 0.5 and 0.7.
            AssertOnMeridian(withGst[0], 0.4);
            AssertOnMeridian(withGst[2], 0.6);
            // Reading the same file as GGA only ignores the GST lines and takes the HDOP, 0.9, as
            // the accuracy.
            var ggaOnly = Read(GpsDataType.NMEA_GGA_Only, nmea);
            AssertOnMeridian(ggaOnly[3], 0.9);

            // The same fixes without their GST lines.
            var ggaFile = folder.Write("gga.nmea", string.Join("\n", lines.Where(l => l.Contains("GGA"))));
            Assert.False(GpsTrajectoryHandlerFactory.CreateGpsHandler(GpsDataType.NMEA_GGA_GST).IsValidFormat(ggaFile, out var error));
            Assert.Equal("No GST data in GPS file.", error);
            // An NMEA file is not valid Catalyst data.
            Assert.False(GpsTrajectoryHandlerFactory.CreateGpsHandler(GpsDataType.TrimbleCatalyst).IsValidFormat(nmea, out _));
        }

        [Fact]
        public void CatalystFilesAreReadWithAndWithoutHeadingAndWithGyroLines()
        {
            using var folder = new TempFolder();
            // The columns are time, latitude, longitude, height and accuracy. Times are in
            // milliseconds, as the 100 Hz gyro lines below show, so 0 and 1000 are one second
            // apart.
            var plain = folder.Write("plain.csv", "0,51.5,-3.0,100,0.02\n1000,51.5,-3.0,100,0.03\n");
            AssertOnMeridian(Read(GpsDataType.TrimbleCatalyst, plain)[1], 0.03);
            // The same file read under a comma-decimal culture must give the same point.
            AssertOnMeridian(InCommaDecimalCulture(() => Read(GpsDataType.TrimbleCatalyst, plain))[1], 0.03);
            // Six columns: a heading follows the time, and the position columns move one place to
            // the right.
            AssertOnMeridian(Read(GpsDataType.TrimbleCatalyst, folder.Write("heading.csv", "0,45,51.5,-3.0,100,0.02\n1000,46,51.5,-3.0,100,0.03\n"))[0], 0.02);

            // Gyro headings at 100 Hz, with a position every second.
            var gyroLines = Enumerable.Range(0, 201).Select(i => i % 100 == 0 ? $"{i * 10},{i * 0.1},51.5,-3.0,100,0.05" : $"{i * 10},{i * 0.1}");
            var gyro = folder.Write("gyro.csv", string.Join("\n", gyroLines));
            var withGyroLines = Read(GpsDataType.TrimbleCatalyst, gyro);
            // Only lines with a position become points.
            Assert.Equal(3, withGyroLines.Length);

            // ReadWithGyro keeps every heading sample and gives each point the index of its line
            // among them.
            Assert.True(new CatalystGpsTrajectoryHandler().ReadWithGyro(gyro, new GpsProcessingOptions(), null, out var headings, out var points, out var error), error);
            Assert.Equal(201, headings.Count);
            Assert.Equal(15.0, headings[150], 6);
            Assert.Equal(new[] { 0, 100, 200 }, points.Select(p => p.GpsIndex));
            // A repeated time is dropped from the 100 Hz headings, and the position's index follows them.
            var repeated = folder.Write("repeated.csv", "0,0.1\n10,0.1\n10,0.1\n20,0.1\n30,0.1,51.5,-3.0,100,0.05\n");
            Assert.True(new CatalystGpsTrajectoryHandler().ReadWithGyro(repeated, new GpsProcessingOptions(), null, out headings, out points, out error), error);
            // There are five lines but four distinct times, so the position on the fifth line gets
            // index 3, not 4.
            Assert.Equal(3, points.Single().GpsIndex);

            // Three columns are too few for any Catalyst layout.
            Assert.False(new CatalystGpsTrajectoryHandler().IsValidFormat(folder.Write("bad.csv", "0,51.5,-3.0\n"), out error));
            Assert.Equal("GPS trajectory file data not in correct format.", error);
        }

        [Fact]
        public void GarviTorStandardFilesAreReadAndResampledTo1Hz()
        {
            using var folder = new TempFolder();
            // The columns are time in seconds, longitude, latitude, height and accuracy; longitude
            // comes before latitude, unlike Catalyst. Fixes at 10 s and 12 s resample to 10, 11
            // and 12 s.
            var path = folder.Write("standard.csv", "10,-3.0,51.5,100,1\n12,-3.0,51.5,100,3\n");

            var points = Read(GpsDataType.GarviTor_Standard, path);
            Assert.Equal(3, points.Length);
            // The filled-in point at 11 s takes the mean of accuracies 1 and 3.
            AssertOnMeridian(points[1], 2);
            AssertOnMeridian(InCommaDecimalCulture(() => Read(GpsDataType.GarviTor_Standard, path))[1], 2);

            var handler = new GarviTorStandardGPSHandler();
            // Six columns are refused with the column-count message, and five non-numeric ones
            // with the general message.
            Assert.False(handler.IsValidFormat(folder.Write("six.csv", "0,45,51.5,-3.0,100,0.02\n"), out var error));
            Assert.Equal("GPS trajectory file data not in correct format (wrong number of columns).", error);
            Assert.False(handler.IsValidFormat(folder.Write("words.csv", "a,b,c,d,e\n"), out error));
            Assert.Equal("GPS trajectory file data not in correct format.", error);
        }

        [Fact]
        public void ProcessingOptionsAreStoredAndReadBack()
        {
            using var application = new ApplicationFolder();
            var options = new GpsProcessingOptions(application.Title);
            // "GGAGST" selects NMEA_GGA_GST. The unknown name returns false and leaves that type
            // in place, as the assert after it shows.
            Assert.True(options.SetGpsDataType("GGAGST"));
            Assert.False(options.SetGpsDataType("Unknown"));
            Assert.Equal(GpsDataType.NMEA_GGA_GST, options.GpsType);
            options.CoordZone = "WGS1984UTMZone31N";
            options.ExportHeightType = HeightType.Ellipsoidal;
            options.ApplyUserDefinedZ = true;
            options.UserDefinedZ = 1.5;
            options.GpsErrorThreshold = 42;
            options.StoreOptions();

            // A fresh instance under the same title reads back what StoreOptions wrote.
            var read = new GpsProcessingOptions(application.Title).GetLastUsedOptions();
            Assert.Equal(options, read);
            Assert.Equal(application.Title, read.ApplicationTitle);
            // The ellipsoidal export height reads back as AddGeoidSeparation, and the user Z of
            // 1.5 reads back as AdditionalGeoidOffset.
            Assert.True(read.AddGeoidSeparation);
            Assert.Equal(1.5, read.AdditionalGeoidOffset);

            // The threshold's valid range follows the GPS type.
            Assert.True(read.ThresholdValid);
            // 42 is accepted for GGA with GST but not for GGA alone.
            read.GpsType = GpsDataType.NMEA_GGA_Only;
            Assert.False(read.ThresholdValid);
            // Zero is refused too.
            read.GpsErrorThreshold = 0;
            Assert.False(read.ThresholdValid);
            // A title with nothing stored gives the defaults.
            Assert.Equal(new GpsProcessingOptions(), new GpsProcessingOptions("another").GetLastUsedOptions().Clone());
        }

        [Fact]
        public void CalibrationsAreStoredByNameAndReadAsTheCurrentOne()
        {
            using var application = new ApplicationFolder();
            var title = application.Title;
            var status = GpsSystemCalibrationInfo.LoadStatus.NotDefined;
            // Before anything is stored, the current calibration is undefined, the default reports
            // DoesntExist, and the name list is null rather than empty.
            Assert.True(GpsSystemCalibrationInfo.GetCurrentCalibrationInfo(title, out status, out var defaultStatus, out var name).IsUndefined);
            Assert.Equal((GpsSystemCalibrationInfo.LoadStatus.NotDefined, GpsSystemCalibrationInfo.LoadStatus.DoesntExist), (status, defaultStatus));
            Assert.Null(GpsSystemCalibrationInfo.AvailableCalibrations(title));

            // The factory default comes from a file the user picks.
            using var folder = new TempFolder();
            var factoryFile = folder.File("factory.xml");
            // The factory file sets only the X and Y lever arms and then loads as PartlyLoaded.
            // The Backpack calibration below sets all three and loads as FullyLoaded.
            new GpsSystemCalibrationInfo { LeverArmX = 0.1, LeverArmY = 0.2 }.StoreCalibration(factoryFile);
            // CopyFactoryFile copies the chosen file in as the default; with no named calibration,
            // the current name is the default's.
            Assert.True(GpsSystemCalibrationInfo.CopyFactoryFile(title, factoryFile, out var error), error);
            GpsSystemCalibrationInfo.GetCurrentCalibrationInfo(title, out status, out defaultStatus, out name);
            Assert.Equal(GpsSystemCalibrationInfo.LoadStatus.PartlyLoaded, defaultStatus);
            Assert.True(GpsSystemCalibrationInfo.IsDefaultName(name));
            // A path that does not exist is refused with this message.
            Assert.False(GpsSystemCalibrationInfo.CopyFactoryFile(title, folder.File("missing.xml"), out error));
            Assert.Equal("selected file not found", error);

            var calibration = new GpsSystemCalibrationInfo { LeverArmX = 0.5, LeverArmY = -0.25, LeverArmZ = 1.75 };
            // Storing under a name also makes it the current calibration, so the default is
            // reported as DidntNeed.
            calibration.StoreNondefaultCalibration(title, "Backpack");
            var current = GpsSystemCalibrationInfo.GetCurrentCalibrationInfo(title, out status, out defaultStatus, out name);
            Assert.Equal(calibration, current);
            Assert.Equal(("Backpack", GpsSystemCalibrationInfo.LoadStatus.FullyLoaded, GpsSystemCalibrationInfo.LoadStatus.DidntNeed), (name, status, defaultStatus));
            // The names are sorted so the check does not depend on listing order.
            Assert.Equal(new[] { "Backpack", "Factory Default" }, GpsSystemCalibrationInfo.AvailableCalibrations(title).OrderBy(n => n));
            Assert.Equal(calibration, GpsSystemCalibrationInfo.GetNamedCalibration(title, "Backpack"));

            // A broken current calibration is not loaded: the factory default is used instead.
            File.WriteAllText(Path.Combine(application.Path, "Calibrations", "Backpack.xml"), "<not xml");
            // The status reports the failed load, and the lever arms come from the factory file,
            // so X is 0.1.
            current = GpsSystemCalibrationInfo.GetCurrentCalibrationInfo(title, out status, out defaultStatus, out name);
            Assert.Equal((GpsSystemCalibrationInfo.LoadStatus.DidntLoad, GpsSystemCalibrationInfo.LoadStatus.PartlyLoaded), (status, defaultStatus));
            Assert.Equal(0.1, current.LeverArmX);

            // A current name whose file has gone is forgotten.
            File.Delete(Path.Combine(application.Path, "Calibrations", "Backpack.xml"));
            // The first call finds the file gone and reports DoesntExist. The second shows that
            // the stored name was dropped, since it reports NotDefined.
            GpsSystemCalibrationInfo.GetCurrentCalibrationInfo(title, out status, out _, out _);
            Assert.Equal(GpsSystemCalibrationInfo.LoadStatus.DoesntExist, status);
            GpsSystemCalibrationInfo.GetCurrentCalibrationInfo(title, out status, out _, out _);
            Assert.Equal(GpsSystemCalibrationInfo.LoadStatus.NotDefined, status);
        }
    }
}
