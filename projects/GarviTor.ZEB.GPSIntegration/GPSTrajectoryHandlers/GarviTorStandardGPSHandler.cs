using GarviTor.DotSpatial.Utilities;
using GarviTor.DotSpatial.Utilities.Projections;
using GarviTor.Spatial;
using GarviTor.Utilities.DataProcessing;
using GarviTor.Utilities.FileHandling;
using GarviTor.WPF.LiveCharts.ViewModels;
using GarviTor.ZEB.GPSIntegration.DataStructures;
using MathNet.Numerics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace GarviTor.ZEB.GPSIntegration.GPSTrajectoryHandlers
{
	/// <summary>
	/// Class to deal with loading and saving standard GarviTor GPS data.
	/// </summary>
	public class GarviTorStandardGPSHandler : IGpsTrajectoryFileHandler
	{
		/// <summary>
		/// Sample spacing, in the file's time units, that a trajectory must have; any other gap
		/// between consecutive times triggers resampling onto this step.
		/// </summary>
		private const double s_Required1HzTimeInterval = 1;

		private const char s_FileDelimiter = ',';

		private const int s_IndexOfTime = 0;

		private const int s_IndexOfLongitude = 1;

		private const int s_IndexOfLatitude = 2;

		private const int s_IndexOfAltitude = 3;

		private const int s_IndexOfAccuracy = 4;

		/// <summary>
		/// A line must split into exactly this many fields; empty fields are dropped by the split,
		/// so ",," shortens a line and fails the column check.
		/// </summary>
		private const int s_ElementsPerLine = 5;

		#region Properties

		/// <summary>
		/// A List of colour coding information for accuracy.
		/// </summary>
		public List<PlotColourInformation> AccuracyColourCoding
		{
			get
			{
				// Bands are listed in ascending upper bound so a value can be matched against the
				// first band whose bound it does not exceed; double.MaxValue makes the last band
				// catch everything above 10. A new list is built on every read.
				return
					new List<PlotColourInformation>()
					{
						new PlotColourInformation(1, "≤ 1", Brushes.LightGreen),
						new PlotColourInformation(5, "1 - 5", Brushes.Yellow),
						new PlotColourInformation(10, "5 - 10", Brushes.Orange),
						new PlotColourInformation(double.MaxValue, "> 10", Brushes.Red)
					};
			}
		}
		#endregion

		#region IGpsTrajectoryFileHandler Interface

		/// <summary>
		/// Returns true if a valid GPS trajectory file can be loaded, given a file path.
		/// </summary>
		/// <param name="filePath">Path to the file to test.</param>
		/// <param name="errorMessage">Returns an error message if not valid input, or blank if it is.</param>
		public bool IsValidFormat(string filePath, out string errorMessage)
		{
			errorMessage = "";
			if (!FileUtilities.ValidateFileForReading(filePath, "GPS data file", out errorMessage))
				return false;
			// An empty file yields no lines and is reported as having no data rather than failing
			// the column check.
			var gpsFileLines = File.ReadAllLines(filePath).Where(x => x != null);
			if (gpsFileLines == null || gpsFileLines.Count() < 1)
			{
				errorMessage = "GPS trajectory file data contains no data.";
				return false;
			}
			var splitLines = from x in gpsFileLines
							 select x.Split(new char[] { s_FileDelimiter }, StringSplitOptions.RemoveEmptyEntries);
			// Every line must have five fields, but only the first line is checked for numeric
			// content; a non-numeric value further down is only detected when ReadGpsData parses
			// all lines and throws.
			if (splitLines.Any(x => x.Length != s_ElementsPerLine))
			{
				errorMessage = "GPS trajectory file data not in correct format (wrong number of columns).";
				return false;
			}
			bool success = false;
			ParseALine(splitLines.ElementAt(0), out success);
			if (!success)
			{
				errorMessage = "GPS trajectory file data not in correct format.";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Attempts to parse a single line from the trajectory file, reporting whether this was successful.
		/// </summary>
		/// <param name="line">The line of data to parse.</param>
		/// <param name="success">Assigned to true or false depending on whether parsing was a success.</param>
		private void ParseALine(string[] line, out bool success)
		{
			// Parsed values are discarded; only the success flag is needed for format validation.
			double time, latitude, longitude, altitude, accuracy;
			success = ParseALine(line, out time, out latitude, out longitude, out altitude, out accuracy);
		}

		/// <summary>
		/// Parses a line, thowing exception if this fails.
		/// </summary>
		/// <param name="line"></param>
		/// <returns></returns>
		/// <exception cref="FormatException"></exception>
		private GpsTrajectoryPoint ParseALine(string[] line)
		{
			double time, latitude, longitude, altitude, accuracy;
			if (!ParseALine(line, out time, out latitude, out longitude, out altitude, out accuracy))
				throw new FormatException("GPS trajectory file data not in correct format.");
			// Longitude is in column 1 and latitude in column 2, the reverse of the constructor's
			// latitude-first order.
			return new GpsTrajectoryPoint(new GeoLLADataPoint(latitude, longitude, altitude), accuracy, 0, time);
		}

		/// <summary>
		/// Attempts to parse a single line from the trajectory file, returning true is this was successful.
		/// </summary>
		/// <param name="line">The line of data to parse.</param>
		/// <param name="time">Assigned to the GPS time.</param>
		/// <param name="latitude">Assigned to the latitude value.</param>
		/// <param name="longitude">Assigned to the longitude value.</param>
		/// <param name="altitude">Assigned to the altitude value.</param>
		/// <param name="accuracy">Assigned to the accuracy value.</param>
		private bool ParseALine(string[] line, out double time, out double latitude, out double longitude, out double altitude, out double accuracy)
		{
			time = 0;
			latitude = 0;
			longitude = 0;
			altitude = 0;
			accuracy = 0;
			try
			{
				// Double.Parse uses the invariant culture, so '.' is always the decimal separator;
				// any failure, including a short array, is reported as false.
				time = Double.Parse(line[s_IndexOfTime], CultureInfo.InvariantCulture);
				latitude = Double.Parse(line[s_IndexOfLatitude], CultureInfo.InvariantCulture);
				longitude = Double.Parse(line[s_IndexOfLongitude], CultureInfo.InvariantCulture);
				altitude = Double.Parse(line[s_IndexOfAltitude], CultureInfo.InvariantCulture);
				accuracy = Double.Parse(line[s_IndexOfAccuracy], CultureInfo.InvariantCulture);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Given a GPS file path in the correct format, will attempt to load and process the GPS points according to the specified <paramref name="processingOptions"/>, placing
		/// output as a list of GpsTrajectoryPoint objects in <paramref name="gpsTrajectoryPoints"/>.
		/// </summary>
		/// <param name="filePath">The real-world path to the GPS file.</param>
		/// <param name="processingOptions">The processing options to use.</param>
		/// <param name="onProgressUpdate">Reports progress on load and process.</param>
		/// <param name="gpsTrajectoryPoints">Returned only if successful and contains the loaded and processed GPS trajectory points, as a list of GpsTrajectoryPoint objects.</param>
		/// <param name="errorMessage">If unsuccessful, a message describing what the problem was.</param>
		public bool ReadGpsData(string filePath, GpsProcessingOptions processingOptions, Action<string> onProgressUpdate, out IEnumerable<GpsTrajectoryPoint> gpsTrajectoryPoints, out string errorMessage)
		{
			gpsTrajectoryPoints = null;

			// Validation reads the whole file once, and loading below reads it again.
			if (!IsValidFormat(filePath, out errorMessage))
				return false;

			// Load the points, before processing them.
			List<GpsTrajectoryPoint> loadedPoints;
			try
			{
				if (onProgressUpdate != null)
					onProgressUpdate("Loading GPS trajectory...");
				// ParseALine throws FormatException on a bad line, which the outer catch turns
				// into an error message.
				loadedPoints = File.ReadAllLines(filePath).Where(x => x != null).Select(x => x.Split(new char[] { s_FileDelimiter }, StringSplitOptions.RemoveEmptyEntries)).ToList().Select(x => ParseALine(x)).ToList();

				// Next we need to check that GPS points are equally spaced by 1Hz time stamps, resampling them if they are not.
				var LLAs = loadedPoints.Select(x => x.LLA).ToList();
				var sampleTimes = loadedPoints.Select(x => x.Time).ToList();
				var accuracies = loadedPoints.Select(x => x.Accuracy).ToList();
				// Exact comparison: a difference such as 1.0000001 counts as irregular and forces
				// resampling. Out-of-order or duplicate times also give differences other than 1.
				if (sampleTimes.Zip(sampleTimes.Skip(1), (i, iPlus1) => iPlus1 - i).Any(x => x != s_Required1HzTimeInterval))
				{
					// For example, times 10.0, 11.5, 13.0 give a grid 10, 11, 12, 13; each field
					// is then interpolated linearly at those times. The grid starts at the
					// minimum, so a non-integer start keeps its fraction.
					double[] resampledTimes = Generate.LinearRange(sampleTimes.Min(), s_Required1HzTimeInterval, sampleTimes.Max());
					IEnumerable<double> latitudes = default, longitudes = default, altitudes = default, xaccuracies = default;
					if (!Interpolation.LinearInterpolateXY(sampleTimes, LLAs.Select(x => x.Latitude), resampledTimes, out latitudes, out errorMessage))
					{
						errorMessage = $"Cannot resample GPS latitude data: {errorMessage}";
						return false;
					}
					if (!Interpolation.LinearInterpolateXY(sampleTimes, LLAs.Select(x => x.Longitude), resampledTimes, out longitudes, out errorMessage))
					{
						errorMessage = $"Cannot resample GPS longitude data: {errorMessage}";
						return false;
					}
					if (!Interpolation.LinearInterpolateXY(sampleTimes, LLAs.Select(x => x.Altitude), resampledTimes, out altitudes, out errorMessage))
					{
						errorMessage = $"Cannot resample GPS altitude data: {errorMessage}";
						return false;
					}
					// Accuracy is interpolated the same way, so resampled accuracies are linear
					// blends rather than measured values.
					if (!Interpolation.LinearInterpolateXY(sampleTimes, loadedPoints.Select(x => x.Accuracy), resampledTimes, out xaccuracies, out errorMessage))
					{
						errorMessage = $"Cannot resample GPS accuracy data: {errorMessage}";
						return false;
					}
					sampleTimes = resampledTimes.ToList();
					accuracies = xaccuracies.ToList();
					// Rebuilds points as latitude, longitude, altitude from the three interpolated
					// sequences, which all follow resampledTimes and so line up by index.
					LLAs = latitudes.Zip(longitudes.Zip(altitudes, (l, a) => new { l, a }), (l, la) => new GeoLLADataPoint(l, la.l, la.a)).ToList();
				}

				// Now we have all we need to preform a suitable spatial projection.
				if (onProgressUpdate != null)
					onProgressUpdate("Processing GPS trajectory...");
				IEnumerable<GeoXYZDataPoint> projectedPoints = null;
				if (!Projecting.ProjectFromLatLonAlt(new DotSpatial3DPointSet(LLAs.ToArray()), processingOptions.CoordSystem, processingOptions.CoordZone, processingOptions.EpsgCode, out projectedPoints, out errorMessage))
					return false;
				// Relies on the projection returning one point per input in the same order, so
				// index i matches sampleTimes and accuracies.
				gpsTrajectoryPoints = projectedPoints.Select((x, i) => new GpsTrajectoryPoint(x, accuracies[i], 0, sampleTimes[i])).ToList();
				return true;
			}
			catch (Exception e)
			{
				errorMessage = $"GPS trajectory file read error ({e.Message}).";
				return false;
			}
		}
		#endregion
	}
}
