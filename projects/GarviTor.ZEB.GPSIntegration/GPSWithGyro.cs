/*
 * Aligns a ZEB trajectory with a GPS trajectory that includes gyro heading, first in time and
 * then, as options allow, coarsely and finely in space. LoadGPSData reads the GPS points and gyro
 * headings through the Catalyst handler. AlignTrajectories then runs the time alignment, which
 * turns the gyro heading into degrees and the ZEB heading into a 100 Hz heading-change series,
 * cross-correlates the two for an index delay and pairs each GPS point with a ZEB pose. The
 * heading arrays, the delay and the paired trajectory are shared fields, so alignment needs a
 * successful load first. Analysis options choose which steps run and which CSV files are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarviTor.Revo.DataProcessing;
using GarviTor.Utilities.DataProcessing;
using MathNet.Numerics;

using GarviTor.ZEB.GPSIntegration.Calibration;
using GarviTor.ZEB.GPSIntegration.DataStructures;
using GarviTor.ZEB.GPSIntegration.GPSTrajectoryHandlers;

namespace GarviTor.ZEB.GPSIntegration
{
    public class GPSWithGyro : GpsIntegrationBase
    {
        #region Constructors

        public GPSWithGyro()
            : base()
        {
        }

        public GPSWithGyro(string zebTrajFilePath,
                                    string gpsTrajFilePath,
                                    string pointCloudFilePath,
                                    GpsSystemCalibrationInfo calibrationInfo,
                                    GpsProcessingOptions processingOptions,
                                    string outputFilePath)
            : base(zebTrajFilePath,
                   gpsTrajFilePath,
                   pointCloudFilePath,
                   calibrationInfo,
                   processingOptions,
                   outputFilePath,
                   null)
        {
        }
        #endregion

        #region Class Variables

        /// <summary>
        /// Gyro heading in radians, filled by LoadGPSData and never empty once that call has
        /// succeeded.
        /// </summary>
        private List<double> m_GpsGyroHeading;
        /// <summary>
        /// Gyro heading in degrees with its sign flipped; set only when time alignment or the GPS
        /// heading export is enabled, so it may stay null.
        /// </summary>
        private double[] m_GpsHeadingDegs;
        /// <summary>
        /// ZEB heading change resampled at a 0.01 step and scaled by 100; set only when time
        /// alignment or the ZEB heading export is enabled, otherwise null.
        /// </summary>
        private double[] m_ZebHeadingDegs;
        #endregion

        #region Protected Abstract Functions Implementation

        protected override bool LoadGPSData(out string errorMessage)
        {
            var catalystTrajHandler = new CatalystGpsTrajectoryHandler();
            // ReadWithGyro fills both the heading list and the trajectory points; on failure its
            // error message is passed straight back.
            if (!catalystTrajHandler.ReadWithGyro(m_GpsTrajFilePath, 
                                                  m_ProcessingOptions,
                                                  m_ProgressUpdate, 
                                                 out m_GpsGyroHeading, 
                                                 out m_GpsTrajectoryPoints, 
                                                 out errorMessage))
            {
                return false;
            }
            
            // A successful read can still yield no headings, which would leave time alignment
            // nothing to correlate, so that is treated as failure.
            if (m_GpsGyroHeading == null || m_GpsGyroHeading.Count < 1)
            {
                errorMessage = "No GPS heading data to process.";
                return false;
            }

            AccuracyColourCoding = catalystTrajHandler.AccuracyColourCoding;
            return true;
        }

        protected override bool AlignTrajectories(out string errorMessage)
        {
            // Time alignment runs first because it sets m_TimeDelay, both heading arrays and
            // m_TimeAlignedZebTrajectory.
            if (!TimeAlignWithGyroHeading(out errorMessage))
            {
                return false;
            }

            m_ProgressUpdate?.Invoke("Performing coarse alignment...");

            if (m_AnalysisOptions.DoCoarseAlignment || 
                m_AnalysisOptions.WriteShiftedGPSXY || 
                m_AnalysisOptions.WriteCoarseAlignment || 
                m_AnalysisOptions.PlotCoarseAlignment)
            {
                // GPS deltas are computed whenever coarse alignment runs or any coarse or
                // shifted-GPS output is requested, even if coarse alignment itself is off.
                if (!GetGPSDeltas(out errorMessage))
                {
                    return false;
                }
            }


            // Uses m_TimeDelay and both heading arrays, which are set only when time alignment
            // ran; with time alignment off these may still be unset, so the block is skipped then.
            if ((m_AnalysisOptions.WriteTimeAlignment || m_AnalysisOptions.PlotTimeAlignment) &&
                m_GpsHeadingDegs != null && m_ZebHeadingDegs != null)
            {
                // Start and end reduce to Skip(m_TimeDelay).Take(length - 2): with a delay of 5
                // and 100 GPS headings, ZEB samples 5 to 102 are kept.
                var start = m_TimeDelay + 1;
                var end = m_GpsHeadingDegs.Length + m_TimeDelay;

                // The query is lazy, so TimeAlignedZEB reads m_ZebHeadingDegs again each time it
                // is enumerated.
                TimeAlignedZEB = m_ZebHeadingDegs
                                  .Skip(start - 1)
                                  .Take(end - start - 1);

                WriteTimeAlignedHeadings();
            }

            // Without coarse alignment nothing spatial is done; any requested deltas and
            // time-alignment output have already been produced above.
            if (!m_AnalysisOptions.DoCoarseAlignment)
            {
                return true;
            }

            //Perform the alignment (or error) in this method
            if (!PerformCoarseAlignment(out errorMessage))
            {
                return false;
            }

           // Logging and the coarse ZEB XY export run only after PerformCoarseAlignment has
           // succeeded.
           LogCoarseAngle();

            WriteCoarseZEBXY();

            //If required write and plot the coarse alignment XY positions
            if (m_AnalysisOptions.WriteCoarseAlignment || m_AnalysisOptions.PlotCoarseAlignment)
            {
                WriteCoarseAlignment();
            }

            //If required write and plot the shifted GPS positions
            if (m_AnalysisOptions.DoFineAlignment ||
                m_AnalysisOptions.WriteShiftedGPSXY ||
                m_AnalysisOptions.WriteCoarseAlignment ||
                m_AnalysisOptions.PlotCoarseAlignment)
            {
                // The GPS shift is calculated for fine alignment or for the shifted-GPS and coarse
                // outputs; WriteShiftedGPSXY below is called either way.
                if (!CalculateShiftedGPSXY(out errorMessage))
                {
                    return false;
                }

                LogGPSShift();
            }

            WriteShiftedGPSXY();

            // Fine registration is reached only after a successful coarse alignment, and its ICP
            // options, matrices and results are logged only if it succeeds too.
            if (!m_AnalysisOptions.DoFineAlignment)
            {
                return true;
            }

            m_ProgressUpdate?.Invoke("Performing fine registration...");

            if (!PerformFineRegistration(out errorMessage))
            {
                return false;
            }

            LogICPOptions();
            LogFineMatrices();
            LogICPResults();

            return true;
        }

        #endregion

        #region Class Functions

        private bool TimeAlignWithGyroHeading(out string errorMessage)
        {
            errorMessage = "";

            //Convert the GPS Gyro Heading from radians into degrees
            if (m_AnalysisOptions.DoTimeAlignment || m_AnalysisOptions.WriteGPSVelocityOrGyroHeading)
            {
                // Each radian value is negated before conversion, so 0.1 rad becomes about -5.73
                // degrees and the series has the opposite sign to the raw gyro values.
                m_GpsHeadingDegs = m_GpsGyroHeading.Select(x => Trig.RadianToDegree(-x)).ToArray();

                //Write out the GPS Heading data if required

                if (m_AnalysisOptions.WriteGPSVelocityOrGyroHeading)
                {
                    // CreateText overwrites any existing file; the file holds one value per line
                    // under a single header.
                    using (var fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "GPS Gyro Heading DegPS.csv")))
                    {
                        fileWriter.WriteLine("GPS Gyro Heading");
                        m_GpsHeadingDegs.Select(x => $"{x}").ToList().ForEach(x => fileWriter.WriteLine(x));
                    }
                }
            }

            //Convert the ZEB data into a heading change in degs/second
            if (m_AnalysisOptions.DoTimeAlignment || m_AnalysisOptions.WriteZEBVelocityOrDeltaHeading)
            {
                //Get the heading delta from the ZEB orientation
                if (!RevoTrajectoryRPHPoint.CreateDeltaHeading(m_ZebTrajectoryPoints.Select(x => x.Heading).ToArray(),
                                                              out var zebHeadingDelta,
                                                              out errorMessage))
                {
                    // The helper's message is wrapped so the caller sees which stage failed.
                    errorMessage = $"Cannot align trajectories: {errorMessage}";
                    return false;
                }

                //Resample down to 100Hz
                if (!Interpolation.ResampleOnFixedX(m_ZebTrajectoryPoints.Skip(1).Select(x => ((RevoTrajectoryPoint)x).TimeStamp), zebHeadingDelta, 0.01, out var resampledZebDelta, out errorMessage))
                {
                    errorMessage = $"Cannot resample ZEB data to align trajectories: {errorMessage}";
                    return false;
                }

                // Timestamps start at the second pose to line up with the heading deltas; with a
                // 0.01 step, multiplying each per-step change by 100 gives a rate, so 0.2 per step
                // becomes 20.
                m_ZebHeadingDegs = resampledZebDelta.Select(x => x * 100.0).ToArray();

                //Write out the ZEB data if required
                if (m_AnalysisOptions.WriteZEBVelocityOrDeltaHeading)
                {
                    using (var fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "ZEB Delta Heading DegsPS.csv")))
                    {
                        fileWriter.WriteLine("ZEB Delta Heading");
                        m_ZebHeadingDegs.Select(x => $"{x}").ToList().ForEach(x => fileWriter.WriteLine(x));
                    }
                }
            }

            // With time alignment off, any requested exports are done but m_TimeDelay and the
            // aligned ZEB trajectory are left unchanged.
            if (!m_AnalysisOptions.DoTimeAlignment)
            {
                return true;
            }

            //Search the ZEB heading for the best correlation between the two datasets
            if (!CrossCorrelation.FindDelay(m_GpsHeadingDegs, m_ZebHeadingDegs, out m_TimeDelay, out var percentage, out errorMessage, 1000))
            {
                // m_TimeDelay receives the index offset of the best correlation; a failed search
                // stops processing with the helper's message.
                return false;
            }

            try 
            {
                //Log the time alignment offset
                m_ProcessingInformation.AppendLine($"Time alignment offset = {m_TimeDelay} with percentage match = {percentage:0.0}");

                //GPS index i pairs with ZEB pose i + m_TimeDelay. A positive delay trims the ZEB poses
                //before the GPS starts; a negative one (GPS first) leaves out the GPS points before
                //the ZEB starts
                if (m_TimeDelay < 0)
                {
                    // With a delay of -2, GPS points with GpsIndex 0 and 1 are dropped, since they
                    // would pair with positions before the first ZEB pose.
                    m_GpsTrajectoryPoints = m_GpsTrajectoryPoints.Where(x => x.GpsIndex + m_TimeDelay >= 0).ToList();
                }
                // Skip with a negative count skips nothing, so a negative delay keeps the first
                // ZEB pose; pairing then uses GpsIndex plus min(delay, 0): delay 5 and GpsIndex 3
                // give pose 8, delay -2 and GpsIndex 3 give pose 1.
                var trimmedZebTrajectory = m_ZebTrajectoryPoints
                                          .Skip(m_TimeDelay)
                                          .Take(m_GpsHeadingDegs.Length - 1)
                                          .ToArray();

                //Find the ZEB positions corresponding to the GPS trajectory points
                m_TimeAlignedZebTrajectory = m_GpsTrajectoryPoints
                                           .Select(x => x.GpsIndex + Math.Min(m_TimeDelay, 0))
                                           .Select(x => trimmedZebTrajectory[x]).ToArray();

                // Fewer than two paired poses is rejected; an index beyond the trimmed array
                // throws instead and is reported by the catch below.
                if (m_TimeAlignedZebTrajectory == null || m_TimeAlignedZebTrajectory.Length < 2)
                {
                    errorMessage = "Insufficient aligned ZEB trajectory data to continue processing.";
                    return false;
                }

            }
            catch (Exception ex)
            {
                errorMessage = $"Exception attempting to align trajectories: {ex.Message}";
                return false;
            }

            // The time-aligned ZEB XY export is called only after a successful alignment.
            WriteTimeAlignedZebXY();

            return true;
        }

        private void WriteTimeAlignedHeadings()
        {
            if (m_AnalysisOptions.WriteTimeAlignment)
            {
                using (var fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "Time Aligned Trajectories.csv")))
                {
                    fileWriter.WriteLine("GPS Gyro Heading,ZEB Delta Heading");
                    // Zip stops at the shorter sequence, so with 100 GPS headings and 98 trimmed
                    // ZEB values 98 rows are written.
                    m_GpsHeadingDegs.Zip(TimeAlignedZEB, (x, y) => $"{x},{y}").ToList().ForEach(x => fileWriter.WriteLine(x));
                }
            }

            return;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Set by AlignTrajectories only when time-alignment output is requested and both heading
        /// arrays exist; otherwise it keeps its previous value.
        /// </summary>
        public override IEnumerable<double> TimeAlignedZEB { get; protected set; }

        /// <summary>
        /// Returns the degree array directly, which is null when it was never computed.
        /// </summary>
        public override IEnumerable<double> TimeAlignedGPS => m_GpsHeadingDegs;
        #endregion
    }
}
