using GarviTor.Maths.DataProcessing;
using GarviTor.Revo.DataProcessing;
using GarviTor.Spatial;
using GarviTor.Utilities.DataProcessing;
using GarviTor.Utilities.Extensions;
using GarviTor.ZEB.GPSIntegration.Calibration;
using GarviTor.ZEB.GPSIntegration.DataStructures;
using GarviTor.ZEB.GPSIntegration.GPSTrajectoryHandlers;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarviTor.ZEB.GPSIntegration
{
    /// <summary>
    /// The "main" class of the GPS integration.  It e.g. holds models of the two input trajectory files, and operations
    /// on them, as well as some parameters input by the user via forms.
    /// </summary>
    public class GPSNoGyro : GpsIntegrationBase
    {
        #region Private fields
        /// <summary>
        /// Marks rejected GPS velocities. Genuine speed magnitudes are non-negative, so -1 cannot
        /// clash with real data.
        /// </summary>
        private const double s_BadGpsFlag = -1;

        // GPS
        private double[] m_GpsAccuracies;

        // ZEB
        private double[] m_ZebTimesAt1Hz;
        private double[] m_ZebVelocity;

        // GPS and ZEB
        private double[] m_UnfilteredGPSVelocity;
        private double[] m_TimeAlignedGPSVelocity;   // accommodates for duration mismatch if GPS started before ZEB
        private double[] m_TimeAlignedZEBVelocity;
        #endregion

        #region Public properties
        public override IEnumerable<double> TimeAlignedZEB { get => m_TimeAlignedZEBVelocity; protected set { } }
        public override IEnumerable<double> TimeAlignedGPS => m_TimeAlignedGPSVelocity;
        #endregion

        #region Public methods
        public GPSNoGyro() { }

        public GPSNoGyro(string zebTrajFilePath, string gpsTrajFilePath, string pointCloudFilePath,
            GpsSystemCalibrationInfo calibrationInfo, GpsProcessingOptions processingOptions, string outputFilePath, Action<string> onProgressUpdate)
            : base(zebTrajFilePath, gpsTrajFilePath, pointCloudFilePath, calibrationInfo, processingOptions, outputFilePath, onProgressUpdate) { }
        #endregion

        #region Protected methods 
        /// <summary>
        /// Load and store the GPS trajectory data from the specified file.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        protected override bool LoadGPSData(out string errorMessage)
        {
            var gpsTrajectoryFileHandler = GpsTrajectoryHandlerFactory.CreateGpsHandler(m_ProcessingOptions.GpsType);
            if (!gpsTrajectoryFileHandler.ReadGpsData(m_GpsTrajFilePath, m_ProcessingOptions, m_ProgressUpdate,
                out m_GpsTrajectoryPoints, out errorMessage))
            {
                return false;
            }

            AccuracyColourCoding = gpsTrajectoryFileHandler.AccuracyColourCoding;
            return true;
        }

        /// <summary>
        /// Align the ZEB and GPS trajectories.  This involves:
        /// 1. Computing rough shift and rotation mappings between the two trajectories using time-aligned velocity data (this saves 
        /// doing massive ICPs for every candidate time shift, as each trip iteration would be pretty compute intensive)...
        /// ( https://en.wikipedia.org/wiki/Iterative_closest_point )
        /// 2. Repeatedly: 
        ///     a. Performing a time shift on the ZEB trajectory with respect to the GPS trajectory.
        ///     b. Performing a rough shift and rotation between the trajectories to get close to the desired mapping.
        ///     c. A final set of ICPs to get the best match for the time shift.
        /// 3. Selecting the ICP results with the lowest error to the best match for the series of time shifts.            
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        protected override bool AlignTrajectories(out string errorMessage)
        {
            // Coarse positional alignment of ZEB and GPS trajectories
            m_ProgressUpdate?.Invoke("Initial time alignment...");
            if (!TimeAlignTrajectoryVelocities(out errorMessage))
            {
                return false;
            }
            // When time alignment is disabled, only the optional velocity outputs are produced and
            // no registration is done.
            if (!m_AnalysisOptions.DoTimeAlignment)
            {
                return true;
            }

            // Perform the time shifts and find the best overlay between the trajectories for each
            m_ProgressUpdate?.Invoke("Optimising time alignment...");
            if (!LoopTimeShiftAndAlign(out errorMessage))
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Derive the ZEB and GPS velocities at 1Hz and find the initial time alignment between them by cross-correlation.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private bool TimeAlignTrajectoryVelocities(out string errorMessage)
        {
            errorMessage = "";

            // Derive ZEB velocity
            m_ZebVelocity = null;
            if (m_AnalysisOptions.DoTimeAlignment || m_AnalysisOptions.WriteZEBVelocityOrDeltaHeading)
            {
                if (!GetZEBResampledVelocity(m_ZebTrajectoryPoints, out m_ZebVelocity, out errorMessage))
                {
                    return false;
                }
                WriteZEBVelocity();
            }

            // Derive GPS velocity
            if (m_AnalysisOptions.DoTimeAlignment || m_AnalysisOptions.WriteGPSVelocityOrGyroHeading)
            {
                if (!GetGPSDeltas(out errorMessage))
                {
                    return false;
                }

                m_UnfilteredGPSVelocity = null;
                if (m_AnalysisOptions.WriteGPSVelocityOrGyroHeading || m_AnalysisOptions.WriteTimeAlignment || m_AnalysisOptions.PlotTimeAlignment)
                {
                    // A copy of the velocities is kept before filtering overwrites bad samples
                    // with s_BadGpsFlag. The diagnostic outputs compare unfiltered and filtered
                    // values side by side.
                    m_UnfilteredGPSVelocity = new double[m_GpsVelocity.Length];
                    Array.Copy(m_GpsVelocity, m_UnfilteredGPSVelocity, m_GpsVelocity.Length);
                }

                // Accuracies are indexed one-to-one with m_GpsVelocity in the filter below. The
                // filter assumes the velocity array is no longer than the list of trajectory
                // points.
                m_GpsAccuracies = m_GpsTrajectoryPoints.Select(x => x.Accuracy).ToArray();
                FilterGpsVelocities();
                int removedPoints = m_GpsVelocity.Where(x => x == s_BadGpsFlag).Count();
                m_ProcessingInformation.AppendLine($"GPS Error Threshold = {m_ProcessingOptions.GpsErrorThreshold}");
                m_ProcessingInformation.AppendLine($"Number of GPS samples above acceptable threshold = " +
                    $"{removedPoints} (out of {m_GpsAccuracies.Length})");
                // After dropping flagged samples, one more is removed because the velocities come
                // from neighbouring positions. At least 60 good 1Hz samples (about 60s) must
                // remain. For example, with 200 fixes and 141 removed, 58 are left and processing
                // fails.
                if (m_GpsAccuracies.Length - removedPoints - 1 < 60)
                {
                    errorMessage = "Insufficient accurate GPS trajectory data to process. A minimum of 60s is required.";
                    return false;
                }

                WriteGPSVelocity();
            }

            if (!m_AnalysisOptions.DoTimeAlignment)
            {
                return true;
            }

            var zebIpLength = m_ZebVelocity.Length;
            var gpsIpLength = m_GpsVelocity.Length;

            // Cross correlation to time align GPS with ZEB and detect whether GPS starts before or after ZEB
            CrossCorrelation.SignalOrder firstSignalOrder = default;
            double timeDelayMatchPercent = 0;
            // The last argument, 59, is passed to the cross-correlation alongside the 60-sample
            // minimum checked above. m_GpsVelocity still contains -1 flags for bad fixes at this
            // point.
            if (!CrossCorrelation.FindGpsToRevoDelay(m_GpsVelocity, m_ZebVelocity, out m_TimeDelay, out firstSignalOrder,
                out timeDelayMatchPercent, out errorMessage, 59))
            {
                errorMessage = "Cannot time align trajectories: " + errorMessage;
                return false;
            }
            m_ProcessingInformation.AppendLine($"Initial 1Hz time alignment offset = {m_TimeDelay}s with percentage match = {timeDelayMatchPercent:0.0}");

            // Find the shorter duration (in samples) of the GPS and ZEB trajectories, based on the 1Hz time alignment.
            m_GpsStartedBeforeRevo = false;
            // The ZEB velocity is signal A and the GPS velocity is signal B. m_TimeDelay is
            // counted in 1Hz samples of whichever signal starts first, so that signal's usable
            // length shrinks by the delay before taking the minimum.
            switch (firstSignalOrder)
            {
                case CrossCorrelation.SignalOrder.RevoStartsFirst:
                    m_PointsInAlignedTrajectories = Math.Min(zebIpLength - m_TimeDelay, gpsIpLength);
                    break;
                case CrossCorrelation.SignalOrder.GPSStartsFirst:
                    m_PointsInAlignedTrajectories = Math.Min(zebIpLength, gpsIpLength - m_TimeDelay);
                    m_GpsStartedBeforeRevo = true;
                    break;
                case CrossCorrelation.SignalOrder.Same:
                    m_PointsInAlignedTrajectories = Math.Min(zebIpLength, gpsIpLength);
                    break;
                default:
                    errorMessage = "Internal error with time alignment.";
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compute the ZEB velocity from X, Y coordinates resampled at 1Hz.
        /// </summary>
        /// <param name="zebTrajectoryPoints"></param>
        /// <param name="zebVelocity"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private bool GetZEBResampledVelocity(RevoTrajectoryRPHPoint[] zebTrajectoryPoints, out double[] zebVelocity, out string errorMessage)
        {
            errorMessage = "";
            zebVelocity = null;

            // Resample the ZEB trajectory at 1Hz.
            IEnumerable<double> zebTimeStamps = zebTrajectoryPoints.Select(x => x.TimeStamp);
            // The 1Hz grid starts at the first ZEB timestamp and steps by 1.0. Its last value is
            // at most the final timestamp. For example, times from 10.4 to 13.9 give 10.4, 11.4,
            // 12.4, 13.4.
            m_ZebTimesAt1Hz = Generate.LinearRange(zebTimeStamps.Min(), 1.0, zebTimeStamps.Max());
            if (!Interpolation.LinearInterpolateXY(zebTimeStamps, zebTrajectoryPoints.Select(x => x.X), m_ZebTimesAt1Hz,
                out IEnumerable<double> zebX1Hz, out errorMessage))
            {
                errorMessage = "Cannot resample ZEB X data to align trajectories: " + errorMessage;
                return false;
            }
            if (!Interpolation.LinearInterpolateXY(zebTimeStamps, zebTrajectoryPoints.Select(x => x.Y), m_ZebTimesAt1Hz,
                out IEnumerable<double> zebY1Hz, out errorMessage))
            {
                errorMessage = "Cannot resample ZEB Y data to align trajectories: " + errorMessage;
                return false;
            }

            // Compute the velocity from the resampled ZEB X & Y coordinates at 1Hz.
            if (!TrajectoryMaths.DeltaXYs(zebX1Hz.ToArray(), zebY1Hz.ToArray(), out var zebDeltaX, out var zebDeltaY, out errorMessage))
            {
                errorMessage = "Cannot create ZEB delta XY data to time align trajectories: " + errorMessage;
                return false;
            }
            // The velocity is taken over one 1Hz step, so it is in position units per second and
            // has one fewer sample than the resampled positions.
            if (!TrajectoryMaths.VelocityFromDeltaXY(zebDeltaX, zebDeltaY, out zebVelocity, out errorMessage))
            {
                errorMessage = "Cannot calculate ZEB velocity to time align trajectories: " + errorMessage;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Filter out the GPS velocities that are not in the desired threshold.
        /// </summary>
        private void FilterGpsVelocities()
        {
            var gpsLength = m_GpsVelocity.Length;
            for (int i = 0; i < gpsLength; ++i)
            {
                // Any fix whose accuracy value is at or above the threshold is flagged, so a
                // threshold equal to the reported accuracy still rejects that fix.
                if (m_GpsAccuracies[i] >= m_ProcessingOptions.GpsErrorThreshold)
                {
                    m_GpsVelocity[i] = s_BadGpsFlag;

                    // Avoid possible bad interference by making the next position at 1Hz bad too. This can happen as the
                    // GPS velocity is derived using neighbouring points.
                    if (i < (gpsLength - 1))
                    {
                        m_GpsVelocity[i + 1] = s_BadGpsFlag;
                    }
                }
            }
        }

        /// <summary>
        /// Create aligned time trajectories quantised at 1Hz accommodating for samples starting before and after.
        /// finding the best rotation and translation required to map the ZEB trajectory onto the GPS trajectory using ICP.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private bool LoopTimeShiftAndAlign(out string errorMessage)
        {
            errorMessage = "";

            var zebTimeStamps = m_ZebTrajectoryPoints.Select(x => x.TimeStamp).ToArray();
            int currentIndex = 0;

            // Discard those GPS positions falling outside the desired accuracy threshold.
            var goodIndices = new List<int>();
            var gpsIpTrajectoryTemp = m_GpsTrajectoryPoints.ToArray();
            var gpsIpTrajectoryPointsTemp = new List<GpsTrajectoryPoint>();
            List<double> gpsRefinedDeltaXsList = new List<double>();
            List<double> gpsRefinedDeltaYsList = new List<double>();
            List<double> gpsRefinedVelocityList = new List<double>();
            List<double> gpsRefinedHeadingList = new List<double>();
            int goodIndicesIterFwrdShift = 0;
            // By default the GPS started after or with the ZEB, so the ZEB 1Hz index is advanced
            // by the delay.
            int goodIndicesIterBackShift = m_TimeDelay;  // at 1Hz!
            if (m_GpsStartedBeforeRevo)
            {
                // GPS started before ZEB
                goodIndicesIterFwrdShift = m_TimeDelay;
                goodIndicesIterBackShift = 0;
            }

            int maxShiftIterations = 100;

            int revoCount = m_ZebTrajectoryPoints.Length;
            for (int i = 0; i < m_PointsInAlignedTrajectories; ++i)
            {
                int iTemp1 = i + goodIndicesIterFwrdShift;
                // The GPS index runs m_TimeDelay samples ahead of the ZEB 1Hz index when GPS
                // started first; otherwise the ZEB index is the one advanced. Both are 1Hz sample
                // counts, so the lag is applied as an index offset.
                if (m_GpsVelocity[iTemp1] != s_BadGpsFlag)
                {
                    if (!CollectionSearches.FindClosestPointInSortedArray(zebTimeStamps, m_ZebTimesAt1Hz[i + goodIndicesIterBackShift], out int closestIndex, ref currentIndex))
                    {
                        errorMessage = "Could not find ZEB trajectory time index.";
                        return false;
                    }

                    // Only keep ZEB indices with at least maxShiftIterations samples on each side,
                    // so every shift i in [-100, 100) applied later stays inside
                    // m_ZebTrajectoryPoints. For example, with revoCount 5000 the kept indices lie
                    // in 100..4900.
                    if ((closestIndex - maxShiftIterations) >= 0 &&
                        (closestIndex + maxShiftIterations - 1) < revoCount)
                    {
                        goodIndices.Add(closestIndex);
                        gpsIpTrajectoryPointsTemp.Add(gpsIpTrajectoryTemp[iTemp1]);
                        gpsRefinedDeltaXsList.Add(m_GpsDeltaX[iTemp1]);
                        gpsRefinedDeltaYsList.Add(m_GpsDeltaY[iTemp1]);
                        gpsRefinedVelocityList.Add(m_GpsVelocity[iTemp1]);
                        gpsRefinedHeadingList.Add(m_GpsXYHeading[iTemp1]);
                    }
                }
            }

            // The list can be empty when every usable GPS sample was flagged, or when every match
            // fell too close to either end of the ZEB trajectory.
            if (goodIndices.Count < 1)
            {
                errorMessage = "All GPS points outside required accuracy.";
                return false;
            }

            // From here on, the GPS arrays hold only the kept samples, index-aligned with
            // goodIndices. Everything downstream relies on this pairing.
            m_GpsTrajectoryPoints = gpsIpTrajectoryPointsTemp;
            m_GpsDeltaX = gpsRefinedDeltaXsList.ToArray();
            m_GpsDeltaY = gpsRefinedDeltaYsList.ToArray();
            m_GpsVelocity = gpsRefinedVelocityList.ToArray();
            m_GpsXYHeading = gpsRefinedHeadingList.ToArray();

            double minICPMeanError = double.MaxValue;
            RevoTrajectoryRPHPoint[] bestTimeAlignedZEb = null;
            GeoXYZDataPoint[] bestRequiredGPSShift = null;
            GeoXYZDataPoint bestGPSZeroOffset = null;
            double bestCoarseRotationAngleDegrees = 0;
            Matrix<double> bestCoarseRotationMatrix = null;
            Matrix<double> bestFineRotationMatrix = null;
            GeoXYZDataPoint bestFineTranslation = null;
            ICPResults bestICPResults = null;

            bool bestTimeShiftFound = false;
            int optimiseLoopCount = 0;
            int iterFwrdLowerBound = -maxShiftIterations;
            int iterFwrdUpperBound = maxShiftIterations;
            int bestShiftIterCount = int.MinValue;

            do
            {
                for (int i = iterFwrdLowerBound; i < iterFwrdUpperBound; ++i)
                {
                    // The shift i is in raw ZEB trajectory samples, not seconds, so each candidate
                    // moves every matched ZEB point by the same number of samples against its
                    // fixed GPS partner.
                    var timeAlignIndices = goodIndices.Select(x => x + i).ToArray();
                    m_TimeAlignedZebTrajectory = timeAlignIndices.Select(x => m_ZebTrajectoryPoints[x]).ToArray();

                    if (!PerformCoarseAlignment(out errorMessage))
                    {
                        return false;
                    }

                    if (!CalculateShiftedGPSXY(out errorMessage))
                    {
                        return false;
                    }
                    if (!PerformFineRegistration(out errorMessage))
                    {
                        return false;
                    }

                    // The coarse-aligned ZEB XY is built as a 2 x N matrix so the fine 2D rotation
                    // applies to all points in one product. The translation is added afterwards.
                    Matrix<double> coarseICPTransformedZEB = Matrix<double>.Build.DenseOfRowArrays(m_CoarseAlignedZebTrajectoryX, m_CoarseAlignedZebTrajectoryY);
                    var fineICPTransformedZEB = m_FineRotationMatrix * coarseICPTransformedZEB;
                    var fineICPTransformedX = fineICPTransformedZEB.Row(0).Select(x => x + m_FineTranslation.X).ToArray();
                    var fineICPTransformedY = fineICPTransformedZEB.Row(1).Select(x => x + m_FineTranslation.Y).ToArray();

                    var icpMeanDistance = CalculateMeanDistance(fineICPTransformedX, fineICPTransformedY);

                    // Strict less-than keeps the earliest shift on ties, and it needs at least one
                    // finite mean distance. If every distance is NaN, the best values stay null.
                    if (icpMeanDistance < minICPMeanError)
                    {
                        bestShiftIterCount = i;
                        minICPMeanError = icpMeanDistance;
                        bestTimeAlignedZEb = m_TimeAlignedZebTrajectory;
                        bestRequiredGPSShift = m_RequiredGpsShift;
                        bestGPSZeroOffset = m_GpsZeroOffset;
                        bestCoarseRotationAngleDegrees = m_CoarseRotationAngleDegrees;
                        bestCoarseRotationMatrix = m_CoarseRotationMatrix;
                        bestFineRotationMatrix = m_FineRotationMatrix;
                        bestFineTranslation = m_FineTranslation;
                        bestICPResults = m_ICPResults;
                    }
                }

                // The window is widened at most once. After the second pass the loop always stops,
                // even if the best shift is still on the new edge.
                optimiseLoopCount += 1;

                // Failsafe to give an answer if no reasonable best value could be found.
                if (optimiseLoopCount > 1)
                {
                    bestTimeShiftFound = true;
                }
                else if (bestShiftIterCount == iterFwrdLowerBound)
                {
                    iterFwrdUpperBound = iterFwrdLowerBound;
                    iterFwrdLowerBound -= 100;
                    if ((iterFwrdLowerBound + goodIndices[0]) < 0)
                    {
                        iterFwrdLowerBound = -goodIndices[0];
                    }
                    // Clipping can make the window empty, for example when goodIndices[0] is
                    // exactly 100. In that case stop and keep the current best.
                    if (iterFwrdLowerBound >= iterFwrdUpperBound)
                    {
                        bestTimeShiftFound = true;
                    }
                }
                else if (bestShiftIterCount == (iterFwrdUpperBound - 1))
                {
                    iterFwrdLowerBound = iterFwrdUpperBound;
                    iterFwrdUpperBound += 100;
                    if ((iterFwrdUpperBound + goodIndices.Last()) >= revoCount)
                    {
                        iterFwrdUpperBound = revoCount - 1 - goodIndices.Last();
                    }
                    if (iterFwrdLowerBound >= iterFwrdUpperBound)
                    {
                        bestTimeShiftFound = true;
                    }
                }
                else
                {
                    bestTimeShiftFound = true;
                }
            } while (!bestTimeShiftFound);

            m_TimeAlignedZebTrajectory = bestTimeAlignedZEb;
            m_RequiredGpsShift = bestRequiredGPSShift;
            m_GpsZeroOffset = bestGPSZeroOffset;
            m_CoarseRotationAngleDegrees = bestCoarseRotationAngleDegrees;
            m_CoarseRotationMatrix = bestCoarseRotationMatrix;
            m_FineRotationMatrix = bestFineRotationMatrix;
            m_FineTranslation = bestFineTranslation;
            m_ICPResults = bestICPResults;

            // Prints the lag as m_TimeDelay + bestShiftIterCount / 100. For example, a delay of 12
            // and a best shift of -37 gives "11.63s". The shift moves the ZEB samples later, so it
            // shortens the lead when the GPS started first: a delay of 8 and a shift of 35 give 7.65s.
            var bestShiftSeconds = bestShiftIterCount * 1.0 / 100.0;
            string dataString = $"Final time alignment offset = {m_TimeDelay + (m_GpsStartedBeforeRevo ? -bestShiftSeconds : bestShiftSeconds)}s";
            if (m_GpsStartedBeforeRevo)
            {
                dataString += " GPS started before ZEB";
            }
            m_ProcessingInformation.AppendLine(dataString);
            LogGPSShift();
            LogCoarseAngle();
            LogICPOptions();
            LogFineMatrices();
            LogICPResults();

            if (m_AnalysisOptions.WriteTimeAlignment || m_AnalysisOptions.PlotTimeAlignment)
            {
                // The alignment process uses the trajectory with the fewest no. of points in it, so do the same for velocity to ensure sample counts match.
                int gpsTimeOffset = 0;
                if (m_GpsStartedBeforeRevo)
                {
                    gpsTimeOffset = m_TimeDelay;
                }
                // The unfiltered GPS velocity is used here so the diagnostics show every sample.
                // It is skipped by the delay only when GPS started first, matching the index shift
                // used in the alignment loop.
                m_TimeAlignedGPSVelocity = m_UnfilteredGPSVelocity.Skip(gpsTimeOffset).Take(m_PointsInAlignedTrajectories).ToArray();
                currentIndex = 0;
                // Locates the ZEB sample at the 1Hz time where the alignment window starts, so
                // that the best sample shift can be added to it.
                if (!CollectionSearches.FindClosestPointInSortedArray(zebTimeStamps, m_ZebTimesAt1Hz[goodIndicesIterBackShift], out var startTimeIndex, ref currentIndex))
                {
                    // A missing time index only disables these two outputs. The alignment result
                    // is still returned as a success.
                    m_AnalysisOptions.WriteTimeAlignment = false;
                    m_AnalysisOptions.PlotTimeAlignment = false;
                    m_ProcessingInformation.AppendLine("Could not find ZEB time information to create aligned ZEB velocity data.");
                }
                else
                {
                    // The shifted trajectory is resampled again, so its 1Hz grid starts at the
                    // shifted point's own timestamp.
                    GetZEBResampledVelocity(m_ZebTrajectoryPoints.Skip(startTimeIndex + bestShiftIterCount).ToArray(),
                        out var timeAlignedZebVelocity, out _);
                    m_TimeAlignedZEBVelocity = timeAlignedZebVelocity.Take(m_PointsInAlignedTrajectories).ToArray();
                    WriteTimeAlignedVelocities();
                }
            }

            WriteTimeAlignedZebXY();

            if (m_AnalysisOptions.WriteCoarseZEBXY || m_AnalysisOptions.WriteShiftedGPSXY || m_AnalysisOptions.WriteCoarseAlignment ||
                m_AnalysisOptions.WriteFullAlignment || m_AnalysisOptions.PlotCoarseAlignment || m_AnalysisOptions.PlotFullAlignment)
            {
                CalculateCoarseRegisteredTrajectory();
            }

            if (m_AnalysisOptions.WriteShiftedGPSXY || m_AnalysisOptions.WriteCoarseAlignment || m_AnalysisOptions.WriteFullAlignment ||
                m_AnalysisOptions.PlotCoarseAlignment || m_AnalysisOptions.PlotFullAlignment)
            {
                ShiftGPS();
                WriteShiftedGPSXY();
            }

            WriteCoarseZEBXY();
            WriteCoarseAlignment();

            return true;
        }
        #endregion

        #region Utilities for writing data
        private void WriteZEBVelocity()
        {
            if (m_AnalysisOptions.WriteZEBVelocityOrDeltaHeading)
            {
                using (StreamWriter fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "ZEB Velocity.csv")))
                {
                    fileWriter.WriteLine("ZEB Velocity");
                    m_ZebVelocity.Select(x => $"{x}").ToList().ForEach(x => fileWriter.WriteLine(x));
                }
            }
        }

        private void WriteGPSVelocity()
        {
            if (m_AnalysisOptions.WriteGPSVelocityOrGyroHeading)
            {
                using (StreamWriter fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "GPS Velocity.csv")))
                {
                    fileWriter.WriteLine("GPS Velocity,GPS Velocity Filtered");
                    // Flagged samples are written as empty cells, so the filtered column shows
                    // gaps instead of -1.
                    m_UnfilteredGPSVelocity.Zip(m_GpsVelocity, (x, y) => $"{x},{(y == s_BadGpsFlag ? "" : y.ToString())}").ToList().ForEach(x => fileWriter.WriteLine(x));
                }
            }
        }

        private void WriteTimeAlignedVelocities()
        {
            if (m_AnalysisOptions.WriteTimeAlignment)
            {
                using (StreamWriter fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "Time Aligned Trajectories.csv")))
                {
                    fileWriter.WriteLine("GPS Velocity,ZEB Velocity");
                    m_TimeAlignedGPSVelocity.Zip(m_TimeAlignedZEBVelocity, (x, y) => $"{x},{y}").ToList().ForEach(x => fileWriter.WriteLine(x));
                }
            }
        }
        #endregion
    }
}
