/*
 * Reads comma-separated GPS trajectory files into projected trajectory points, each with an
 * accuracy value, and supplies colour bands for plotting that accuracy. ReadWithGyro handles files
 * whose lines begin with time and heading. Every line there gives a heading, but only six-field
 * lines give a position. The headings are deduplicated by time and resampled to a 100 Hz grid, and
 * each position then takes an index into that grid. ReadGpsData and IsValidFormat share one
 * routine that detects a five- or six-field layout, parses the position lines and, unless it is
 * only checking, projects them. Both read paths project latitude, longitude and altitude through
 * Projecting.ProjectFromLatLonAlt, using the coordinate options the caller supplies.
 */
using GarviTor.DotSpatial.Utilities;
using GarviTor.DotSpatial.Utilities.Projections;
using GarviTor.Maths.DataProcessing;
using GarviTor.Spatial;
using GarviTor.Utilities.DataProcessing;
using GarviTor.Utilities.FileHandling;
using GarviTor.WPF.LiveCharts.ViewModels;
using GarviTor.ZEB.GPSIntegration.DataStructures;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace GarviTor.ZEB.GPSIntegration.GPSTrajectoryHandlers
{
    public class CatalystGpsTrajectoryHandler : IGpsTrajectoryFileHandler
    {
        /// <summary>
        /// Both readers split on this. ReadOrCheckGpsData also drops empty fields, while
        /// ReadWithGyro keeps them.
        /// </summary>
        private const char s_FileDelimiter = ',';
        private const int s_IndexOfTime = 0;
        /// <summary>
        /// Heading sits between time and latitude in the six-field layout. For the five-field
        /// layout, which lacks it, ReadOrCheckGpsData shifts the position indexes down by one.
        /// </summary>
        private const int s_IndexOfHeading = 1;
        private const int s_IndexOfLatitudeWithGyro = 2;
        /// <summary>
        /// A short line holds only time and heading. ReadOrCheckGpsData accepts this count as the
        /// minimum alongside six-field lines.
        /// </summary>
        private const int s_ElementsPerShortLineWithGyro = 2;
        private const int s_IndexOfLongitudeWithGyro = 3;
        private const int s_IndexOfAltitudeWithGyro = 4;
        private const int s_IndexOfAccuracyWithGyro = 5;
        private const int s_ElementsPerFullFileLineWithGyro = 6;
        /// <summary>
        /// File times are multiplied by this and rounded to three decimals, so 1234 becomes 1.234
        /// s.
        /// </summary>
        private const double s_TimeToSecondsScalar = 0.001;

        /// <summary>
        /// Step passed to the heading resampler: 0.01 s between grid times.
        /// </summary>
        private const double s_TimeIntervalAt100Hz = 1.0 / 100.0;

        /// <summary>
        /// Each get builds a new list of four bands, ordered by upper bound: 0.3, 0.5, 1.0 and
        /// double.MaxValue. The last bound means no accuracy value is left outside a band.
        /// </summary>
        public List<PlotColourInformation> AccuracyColourCoding
        {
            get
            {
                return new List<PlotColourInformation>()
                {
                    new PlotColourInformation(0.3, "≤ 0.3", Brushes.LightGreen),
                    new PlotColourInformation(0.5, "0.3 - " +
                        "0.5", Brushes.Yellow),
                    new PlotColourInformation(1.0, "0.5 - 1.0", Brushes.Orange),
                    new PlotColourInformation(double.MaxValue, "> 1.0", Brushes.Red)
                };
            }
        }

        /// <summary>
        /// Returns false with errorMessage set when the file fails validation, a line has more than
        /// six fields, projection, resampling or time lookup fails, or any exception is thrown. On
        /// success gpsHeading holds the resampled headings rather than the raw ones.
        /// </summary>
        public bool ReadWithGyro(string filePath, GpsProcessingOptions processingOptions, Action<string> onProgressUpdate, out List<double> gpsHeading,
            out IEnumerable<GpsTrajectoryPoint> gpsTrajectoryPoints, out string errorMessage)
        {
            // Cleared first because file validation can return before anything else is assigned.
            gpsHeading = null;
            gpsTrajectoryPoints = null;

            if (!FileUtilities.ValidateFileForReading(filePath, "GPS data file", out errorMessage))
                return false;

            try
            {
                onProgressUpdate?.Invoke("Loading GPS trajectory...");
                // The whole file is read at once. Its line count is an upper bound for the lists,
                // since every line gives a time and heading but only full lines give a position.
                var file = File.ReadAllLines(filePath);
                int count = file.Length;

                List<double> time = new List<double>(count);
                // Gets only the times of six-field lines, which keeps it parallel to gpsLlaData
                // and accuracy.
                List<double> gpsTimeFilled = new List<double>(count);
                gpsHeading = new List<double>(count);

                // Read all the data
                var gpsLlaData = new List<GeoLLADataPoint>();
                var accuracy = new List<double>();

                foreach (var dataLine in file)
                {
                    var elements = dataLine.Split(s_FileDelimiter);

                    // Only overlong lines are rejected here. Lines with too few fields fail on
                    // indexing or parsing below and end in the catch.
                    if (elements == null || elements.Length > s_ElementsPerFullFileLineWithGyro)
                    {
                        errorMessage = $"GPS trajectory file data line not in correct format ({dataLine}).";
                        return false;
                    }

                    // Time
                    double timeLine = Math.Round(double.Parse(elements[s_IndexOfTime], CultureInfo.InvariantCulture) * s_TimeToSecondsScalar, 3);
                    time.Add(timeLine);

                    // Heading
                    gpsHeading.Add(double.Parse(elements[s_IndexOfHeading], CultureInfo.InvariantCulture));

                    // Lines with three to five fields pass the check above but add only time and
                    // heading, giving heading samples with no position.
                    if (elements.Length == s_ElementsPerFullFileLineWithGyro)
                    {
                        var lat = double.Parse(elements[s_IndexOfLatitudeWithGyro], CultureInfo.InvariantCulture);
                        var lon = double.Parse(elements[s_IndexOfLongitudeWithGyro], CultureInfo.InvariantCulture);
                        var alt = double.Parse(elements[s_IndexOfAltitudeWithGyro], CultureInfo.InvariantCulture);

                        gpsLlaData.Add(new GeoLLADataPoint(lat, lon, alt));

                        accuracy.Add(double.Parse(elements[s_IndexOfAccuracyWithGyro], CultureInfo.InvariantCulture));

                        // The unrounded-by-grid file time of each position is kept so the lookup
                        // below can place it in the resampled grid.
                        gpsTimeFilled.Add(timeLine);
                    }
                }

                onProgressUpdate?.Invoke("Processing GPS trajectory...");

                // Points are lat lon height
                // Convert to DS3DPointSet
                var asDSPointSet = new DotSpatial3DPointSet(gpsLlaData.ToArray());

                // Every position goes to projection in file order. The resulting points are later
                // zipped by order with accuracy and time indexes.
                if (!Projecting.ProjectFromLatLonAlt(
                    asDSPointSet,
                    processingOptions.CoordSystem,
                    processingOptions.CoordZone,
                    processingOptions.EpsgCode,
                    out IEnumerable<GeoXYZDataPoint> xyz,
                    out errorMessage))
                    return false;

                // Remove points with duplicate time entries - Convert to x,y pairs and remove using distinct by x (ie time)
                var xyPairs = time.Zip(gpsHeading, (t, h) => new { x = t, y = h }).DistinctBy(z => z.x).ToList();

                // Fill in any gaps to 100Hz
                if (!Interpolation.ResampleOnFixedX(
                    xyPairs.Select(z => z.x).ToArray(),
                    xyPairs.Select(z => z.y).ToArray(),
                    s_TimeIntervalAt100Hz, out IEnumerable<double> newTimes, out IEnumerable<double> newHeading, out errorMessage))
                    return false;

                // The raw list is replaced, so on return gpsHeading lines up with the resampled
                // grid, not with file lines. Before resampling, DistinctBy keeps the first heading
                // for each rounded time; for example, raw times 1234.2 and 1234.4 both become
                // 1.234.
                gpsHeading = newHeading.ToList();
                int indexStartGuess = 0;

                // Now store the indexes of the points that have been added
                var timeIndexes = new List<int>(gpsTimeFilled.Count);

                // Each full-line time is searched in the resampled 100Hz time grid, so the index
                // lines up with the resampled heading. indexStartGuess carries over between calls,
                // so the times of full lines are expected to rise in order.
                var resampledTimes = newTimes.ToArray();
                foreach (var t in gpsTimeFilled)
                {
                    // A failed lookup aborts the whole read rather than skipping the position, so
                    // no point is returned without an index.
                    if (!CollectionSearches.FindClosestPointInSortedArray(resampledTimes, t, out int index, ref indexStartGuess))
                    {
                        errorMessage = "Could not find GPS time index.";
                        return false;
                    }

                    timeIndexes.Add(index);
                }

                // Positions, accuracies and time indexes all come from the same six-field lines,
                // so the two zips pair them line by line.
                gpsTrajectoryPoints = xyz.Zip(accuracy, (p, a) => new { p, a })
                    .Zip(timeIndexes, (pa, t) => new GpsTrajectoryPoint(pa.p, pa.a, t, 0.0)).ToList();

                return true;
            }
            catch (Exception ex)
            {
                // Parse failures, short lines and I/O errors all end here, with the exception
                // message appended.
                errorMessage = $"GPS trajectory file read error ({ex.Message}).";
                return false;
            }
        }

        /// <summary>
        /// Reads GPS data from a file
        /// </summary>
        /// <param name="filePath">Filename including path</param>
        /// <param name="processingOptions">The processing options</param>
        /// <param name="onProgressUpdate">Receives progress messages</param>
        /// <param name="gpsTrajectoryPoints">List of GPS trajectory points</param>
        /// <param name="errorMessage">Error message if there was an error</param>
        /// <returns>True if successful</returns>
        public bool ReadGpsData(string filePath, GpsProcessingOptions processingOptions, Action<string> onProgressUpdate, out IEnumerable<GpsTrajectoryPoint> gpsTrajectoryPoints, out string errorMessage)
        {
            // Passes checkOnly as false, so positions are also projected and returned.
            return ReadOrCheckGpsData(filePath, processingOptions, onProgressUpdate, false, out gpsTrajectoryPoints, out errorMessage);
        }

        /// <summary>
        /// Checks whether the format of a file is valid
        /// </summary>
        /// <param name="filePath">Filename including path</param>
        /// <param name="errorMessage">Error message if there was an error</param>
        /// <returns>True if format is valid</returns>
        public bool IsValidFormat(string filePath, out string errorMessage)
        {
            // Null options and a null progress callback work here: check mode skips the only code
            // that uses processingOptions, and the progress calls are null-conditional.
            return ReadOrCheckGpsData(filePath, null, null, true, out _, out errorMessage);
        }

        /// <summary>
        /// Detects the layout from the smallest and largest field counts and rejects any other
        /// count. It then parses every full line, but stores and projects only when not in check
        /// mode.
        /// </summary>
        private bool ReadOrCheckGpsData(string filePath, GpsProcessingOptions processingOptions, Action<string> onProgressUpdate, bool checkOnly, out IEnumerable<GpsTrajectoryPoint> gpsTrajectoryPoints, out string errorMessage)
        {
            IEnumerable<GeoXYZDataPoint> csPts;
            // These start at the six-field positions and are shifted below for five-field files.
            int indexOfLatitude = s_IndexOfLatitudeWithGyro;
            int indexOfLongitude = s_IndexOfLongitudeWithGyro;
            int indexOfAltitude = s_IndexOfAltitudeWithGyro;
            int indexOfAccuracy = s_IndexOfAccuracyWithGyro;
            gpsTrajectoryPoints = null;

            if (!FileUtilities.ValidateFileForReading(filePath, "GPS data file", out errorMessage))
                return false;

            try
            {
                onProgressUpdate?.Invoke("Loading GPS trajectory...");
                string[] file = File.ReadAllLines(filePath);

                if (file.Any(x => x == null))
                {
                    errorMessage = "GPS trajectory file data not in correct format.";
                    return false;
                }

                // Empty fields are dropped, so a blank line counts as zero fields and a trailing
                // comma adds none. The query is lazy, so each pass below splits the lines again.
                var parsedFile = file.Select(x => x.Split(new char[] { s_FileDelimiter }, StringSplitOptions.RemoveEmptyEntries));
                var elementCountPerLine = parsedFile.Select(x => x.Length);

                // On an empty file Min throws, and the catch turns that into a read error.
                var minElementsPerLine = elementCountPerLine.Min();
                var maxElementsPerLine = elementCountPerLine.Max();

                // Five element lines have no heading, so each field sits one position earlier
                if ((minElementsPerLine == 1 || (minElementsPerLine == maxElementsPerLine)) && maxElementsPerLine == 5)
                {
                    // Latitude moves to 1, longitude to 2, altitude to 3 and accuracy to 4. This
                    // layout is accepted when every line has five fields, or when the other lines
                    // have a single field.
                    --indexOfLatitude;
                    --indexOfLongitude;
                    --indexOfAltitude;
                    indexOfAccuracy--;
                }
                else if ((minElementsPerLine != s_ElementsPerShortLineWithGyro && minElementsPerLine != maxElementsPerLine) || maxElementsPerLine != s_ElementsPerFullFileLineWithGyro)
                {
                    // Reached unless the largest count is six and the smallest is two or six.
                    // Counts of 2 and 6 pass; 3 and 6, or 6 and 7, fail.
                    errorMessage = "GPS trajectory file data not in correct format.";
                    return false;
                }

                if (elementCountPerLine.Any(x => (x != minElementsPerLine) && (x != maxElementsPerLine)))
                {
                    // Min and max alone would let middle counts through, such as lines of 2, 4 and
                    // 6 fields. This check rejects them.
                    errorMessage = "GPS trajectory file data not in correct format.";
                    return false;
                }

                List<GeoLLADataPoint> gpsLlaData = null;
                List<double> accuracy = null;

                // The lists exist only when reading, so check mode allocates nothing for results.
                if (!checkOnly)
                {
                    gpsLlaData = new List<GeoLLADataPoint>();
                    accuracy = new List<double>();
                }

                foreach (var dataLine in parsedFile)
                {
                    // Only full lines carry a position. The shorter lines accepted above are
                    // skipped entirely, including their time.
                    if (dataLine.Length == maxElementsPerLine)
                    {
                        var lat = double.Parse(dataLine[indexOfLatitude], CultureInfo.InvariantCulture);
                        var lon = double.Parse(dataLine[indexOfLongitude], CultureInfo.InvariantCulture);
                        var alt = double.Parse(dataLine[indexOfAltitude], CultureInfo.InvariantCulture);
                        // Values are parsed even in check mode, so an unparseable number makes
                        // IsValidFormat fail through the catch.
                        var acc = double.Parse(dataLine[indexOfAccuracy], CultureInfo.InvariantCulture);

                        if (!checkOnly)
                        {
                            gpsLlaData.Add(new GeoLLADataPoint(lat, lon, alt));
                            accuracy.Add(acc);
                        }
                    }
                }

                if (!checkOnly)
                {
                    onProgressUpdate?.Invoke("Processing GPS trajectory...");

                    // Points are lat lon height
                    // Convert to DS3DPointSet
                    var asDSPointSet = new DotSpatial3DPointSet(gpsLlaData.ToArray());

                    if (!Projecting.ProjectFromLatLonAlt(
                        asDSPointSet,
                        processingOptions.CoordSystem,
                        processingOptions.CoordZone,
                        processingOptions.EpsgCode,
                        out csPts,
                        out errorMessage))
                        return false;

                    // Each point takes its accuracy by order and a time index of 0, since this
                    // path builds no time grid.
                    gpsTrajectoryPoints = csPts.Zip(accuracy, (x, y) => new GpsTrajectoryPoint(x, y, 0, 0.0)).ToList();
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"GPS trajectory file read error ({ex.Message}).";
                return false;
            }
        }
    }
}
