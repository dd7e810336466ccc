/*
 * Turns an NMEA text log into projected trajectory points, each with an accuracy value.
 * ReadGpsData first runs IsValidFormat, then parses GGA sentences for position and HDOP,
 * optionally pairs them with GST sentences by timestamp, resamples to whole-second spacing when
 * needed, and projects to XYZ using the coordinate settings in GpsProcessingOptions. The
 * constructor flag decides whether GST data is required, where accuracy comes from, and which
 * colour bands AccuracyColourCoding returns. Failures are reported through the bool result and
 * errorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using GarviTor.DotSpatial.Utilities;
using GarviTor.DotSpatial.Utilities.NMEAUtilites;
using GarviTor.DotSpatial.Utilities.Projections;
using GarviTor.Spatial;
using GarviTor.Utilities.DataProcessing;
using GarviTor.WPF.LiveCharts.ViewModels;
using GarviTor.ZEB.GPSIntegration.DataStructures;

namespace GarviTor.ZEB.GPSIntegration.GPSTrajectoryHandlers
{
    public class NmeaGpsTrajectoryHandler : IGpsTrajectoryFileHandler
    {
        #region Constructors

        /// <summary>
        /// True makes GST sentences mandatory and uses their altitude standard deviation as
        /// accuracy; false uses the GGA HDOP instead.
        /// </summary>
        public NmeaGpsTrajectoryHandler(bool readGstData)
        {
            m_ReadGstData = readGstData;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Builds a new list on every get; each entry pairs a threshold with the label of the band
        /// it closes, and double.MaxValue catches everything above the last threshold.
        /// </summary>
        public List<PlotColourInformation> AccuracyColourCoding
        {
            get
            {
                // GST bands run to 10 and beyond, while the HDOP bands used without GST stop at 2.
                if (m_ReadGstData)
                {
                    return new List<PlotColourInformation>()
                    {
                        new PlotColourInformation(1.0, "\u2264 1", Brushes.LightGreen),
                        new PlotColourInformation(5.0, "1 - 5", Brushes.Yellow),
                        new PlotColourInformation(10.0, "5 - 10", Brushes.Orange),
                        new PlotColourInformation(double.MaxValue, "> 10", Brushes.Red)
                    };
                }
                else
                {
                    return new List<PlotColourInformation>()
                    {
                        new PlotColourInformation(1.0, "\u2264 1", Brushes.Green),
                        new PlotColourInformation(2.0, "1 - 2", Brushes.Yellow),
                        new PlotColourInformation(double.MaxValue, "> 2.0", Brushes.Red)
                    };
                }
            }
        }

        #endregion

        #region Member Variables

        /// <summary>
        /// Compared by exact equality with each gap between consecutive timestamps, so any gap not
        /// exactly 1.0, even 0.999, triggers resampling.
        /// </summary>
        private const double s_Required1HzTimeInterval = 1.0;

        private readonly bool m_ReadGstData;

        #endregion

        #region IGpsTrajectoryFileHandler Members

        /// <summary>
        /// Leaves gpsTrajectoryPoints null on every failure path; on success it holds a
        /// materialised list.
        /// </summary>
        public bool ReadGpsData(string filePath, GpsProcessingOptions processingOptions, Action<string> onProgressUpdate,
            out IEnumerable<GpsTrajectoryPoint> gpsTrajectoryPoints, out string errorMessage)
        {
            gpsTrajectoryPoints = null;
            // Any IsValidFormat failure is reported with this single generic message.
            if(!IsValidFormat(filePath, out errorMessage))
            {
                errorMessage = "GPS data file is not of the correct format.";
                return false;
            }

            try
            {
                onProgressUpdate?.Invoke("Loading GPS trajectory...");
                IEnumerable<string> fileLines = File.ReadAllLines(filePath).Where(x => x != null);
                if(fileLines == null || fileLines.Count() < 1)
                {
                    errorMessage = "No data in GPS data file.";
                    return false;
                }

                IEnumerable<string> ggaLines = fileLines.Where(x => NmeaSentences.HasGgaId(x));
                if(ggaLines == null || ggaLines.Count() < 1)
                {
                    errorMessage = "No GGA data in data file.";
                    return false;
                }

                bool addGeoidSeparation = processingOptions.AddGeoidSeparation;
                double additionalGeoidOffset = processingOptions.AdditionalGeoidOffset;
                // Discard any duplicate times...
                IEnumerable<Tuple<TimedGeoLLADataPoint, double>> positionHdopGgaData =
                    ggaLines.Select(x => NmeaSentences.PositionAndHdopFromGgaSentence(x, addGeoidSeparation, additionalGeoidOffset))
                            .Where(x => x != null);
                if(positionHdopGgaData == null || positionHdopGgaData.Count() < 1)
                {
                    errorMessage = "No valid GGA data in data file.";
                    return false;
                }
                // GroupBy keeps keys in order of first appearance, so the first GGA fix per
                // timestamp survives in file order; timestamps 10, 10, 11 leave the first 10 and
                // the 11.
                positionHdopGgaData = positionHdopGgaData.GroupBy(x => x.Item1.Timestamp).Select(x => x.First());

                IEnumerable<string> gstLines = null;
                List<TimedGeoLLADataPoint> standardDeviationsLlas = null;
                List<GeoLLADataPoint> geoLlas = new List<GeoLLADataPoint>();
                List<double> altitudeAccuracyData = new List<double>();
                List<double> times = new List<double>();
                if(m_ReadGstData)
                {
                    gstLines = fileLines.Where(x => NmeaSentences.HasGstId(x));
                    if(gstLines == null || gstLines.Count() < 1)
                    {
                        errorMessage = "No GST data in data file.";
                        return false;
                    }

                    standardDeviationsLlas =
                        gstLines.Select(x => NmeaSentences.StandardDeviationsFromGstSentence(x)).Where(x => x != null).ToList();
                    if(standardDeviationsLlas == null || standardDeviationsLlas.Count() < 1)
                    {
                        errorMessage = "No valid GST data in data file.";
                        return false;
                    }

                    List<double> gstTimes = standardDeviationsLlas.Select(x => x.Timestamp).ToList();
                    foreach (Tuple<TimedGeoLLADataPoint, double> data in positionHdopGgaData)
                    {
                        // Uses exact double equality and takes the first GST record with that
                        // time; GGA fixes without a GST partner are dropped, so geoLlas,
                        // altitudeAccuracyData and times stay index-aligned.
                        int index = gstTimes.IndexOf(data.Item1.Timestamp);
                        if(index >= 0)
                        {
                            geoLlas.Add(data.Item1.LLA);
                            altitudeAccuracyData.Add(standardDeviationsLlas[index].LLA.Altitude); // UP only...
                            times.Add(data.Item1.Timestamp);
                        }
                    }
                
                    if(geoLlas.Count() < 1)
                    {
                        errorMessage = "No GST data matching the GGA data.";
                        return false;
                    }
                }
                else
                {
                    // Simulate the GST data...
                    altitudeAccuracyData = positionHdopGgaData.Select(x => x.Item2).ToList(); // HDOP data as altitude accuracy...
                    // All three lists come from the same deduplicated sequence in the same order,
                    // so they stay index-aligned as in the GST branch.
                    geoLlas = positionHdopGgaData.Select(x => x.Item1.LLA).ToList();
                    times = positionHdopGgaData.Select(x => x.Item1.Timestamp).ToList();
                }

                // Now resample track data to 1 Hz...
                onProgressUpdate?.Invoke("Processing GPS trajectory...");
                // Pairs each time with its successor to get the gaps; a single point has no gaps
                // and is not resampled. Times 0, 1, 3 give gaps 1 and 2, so resampling runs.
                if(times.Zip(times.Skip(1), (i, iPlus1) => iPlus1 - i).Any(x => x != s_Required1HzTimeInterval))
                {
                    // Not 1 Hz, so resample the latitude, longitude and altitude 1 Hz data...
                    double[] newTimes = MathNet.Numerics.Generate.LinearRange(times.Min(), 1.0, times.Max());
                    // newTimes runs from the earliest to the latest timestamp in steps of 1.0, so
                    // times 0, 1, 3 become 0, 1, 2, 3, and each series is linearly interpolated
                    // onto that grid; the times list itself is not updated.
                    if(!Interpolation.LinearInterpolateXY(times, geoLlas.Select(x => x.Latitude), newTimes,
                                                          out IEnumerable<double> newLatitudes, out errorMessage))
                    {
                        errorMessage = $"Cannot resample GPS latitude data: {errorMessage}";
                        return false;
                    }

                    if(!Interpolation.LinearInterpolateXY(times, geoLlas.Select(x => x.Longitude), newTimes,
                                                          out IEnumerable<double> newLongitudes, out errorMessage))
                    {
                        errorMessage = $"Cannot resample GPS longitude data: {errorMessage}";
                        return false;
                    }

                    if(!Interpolation.LinearInterpolateXY(times, geoLlas.Select(x => x.Altitude), newTimes,
                                                          out IEnumerable<double> newAltitudes, out errorMessage))
                    {
                        errorMessage = $"Cannot resample GPS altitude data: {errorMessage}";
                        return false;
                    }

                    // Accuracy is interpolated the same way, so a resampled point's accuracy lies
                    // between those of its two neighbouring fixes.
                    if(!Interpolation.LinearInterpolateXY(times, altitudeAccuracyData, newTimes,
                                                          out IEnumerable<double> newAltitudeAccuracies, out errorMessage))
                    {
                        errorMessage = $"Cannot resample GPS accuracy data: {errorMessage}";
                        return false;
                    }
                    
                    altitudeAccuracyData = newAltitudeAccuracies.ToList();
                    // The nested Zip recombines the interpolated series into latitude, longitude,
                    // altitude points and stops at the shortest series.
                    geoLlas = newLatitudes.Zip(newLongitudes.Zip(newAltitudes, (l, a) => new {l, a}),
                                               (l, la) => new GeoLLADataPoint(l, la.l, la.a)).ToList();
                }

                // On failure the projection's own errorMessage is returned unchanged.
                if(!Projecting.ProjectFromLatLonAlt(new DotSpatial3DPointSet(geoLlas.ToArray()), processingOptions.CoordSystem, processingOptions.CoordZone,
                                                     processingOptions.EpsgCode, out IEnumerable<GeoXYZDataPoint> xyzs, out errorMessage))
                {
                    return false;
                }

                // Zip pairs projected points with accuracies by position, truncating to the
                // shorter sequence; every point gets GpsIndex 0 and the default Time of 0.
                gpsTrajectoryPoints = xyzs.Zip(altitudeAccuracyData, (x, y) => new GpsTrajectoryPoint(x, y, 0)).ToList();
                return true;
            }
            catch(Exception ex)
            {
                // Exceptions from reading, parsing, interpolating or projecting end up here as a
                // false result with the exception text.
                errorMessage = $"GPS trajectory file read error ({ex.Message}).";
                return false;
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: path given, file exists, GGA
        /// sentences present, then GST sentences only when GST is required.
        /// </summary>
        public bool IsValidFormat(string filePath, out string errorMessage)
        {
            errorMessage = string.Empty;
            if(string.IsNullOrEmpty(filePath))
            {
                errorMessage = "No GPS trajectory file specified.";
                return false;
            }

            if(!File.Exists(filePath))
            {
                errorMessage = "Specified GPS trajectory file does not exist.";
                return false;
            }

            if(!NmeaSentences.HasGgaData(filePath))
            {
                errorMessage = "No GGA data in GPS file.";
                return false;
            }

            if(m_ReadGstData && !NmeaSentences.HasGstData(filePath))
            {
                errorMessage = "No GST data in GPS file.";
                return false;
            }

            return true;
        }

        #endregion
    }
}
