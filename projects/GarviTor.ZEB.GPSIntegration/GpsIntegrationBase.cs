/*
 * Registers a ZEB trajectory and its point cloud to a GPS trajectory in stages that share state
 * through the fields below. IntegrateGPS loads the trajectories as the analysis options require,
 * then hands off to the derived class's AlignTrajectories. That step relies on the protected
 * helpers in a fixed order: GetGPSDeltas, then PerformCoarseAlignment, then CalculateShiftedGPSXY,
 * then PerformFineRegistration. Each helper reads arrays the one before it filled. Once aligned,
 * the cloud is rotated, shifted and scaled in place and written as LAZ.
 * WriteTransformedTrajectoryToFiles reuses the same transforms to write NMEA, gs-traj or text
 * trajectories. Optional CSV and summary files go to a timestamped analysis folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GarviTor.DotSpatial.Utilities.NMEAUtilites;
using GarviTor.DotSpatial.Utilities.Projections;
using GarviTor.General.Extensions;
using GarviTor.Maths.Quaternions;
using GarviTor.Revo.DataProcessing;
using GarviTor.Spatial;
using GarviTor.Spatial.ICP;
using GarviTor.Spatial.LASZ;
using GarviTor.Spatial.PCL;
using GarviTor.Spatial.LeverArms;
using GarviTor.Utilities.DataProcessing;
using GarviTor.WPF.LiveCharts.ViewModels;
using GarviTor.ZEB.GPSIntegration.Calibration;
using GarviTor.ZEB.GPSIntegration.DataStructures;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using Newtonsoft.Json;
using laszip.net;

namespace GarviTor.ZEB.GPSIntegration
{
    /// <summary>
    /// Derived classes supply GPS loading, time alignment and the TimeAlignedZEB/TimeAlignedGPS
    /// sequences; everything else operates on the fields they leave filled.
    /// </summary>
    public abstract class GpsIntegrationBase 
    {
        #region Constants / Fields

        /// <summary>
        /// GPS samples with velocity at or below this value are skipped both when averaging the
        /// coarse angle and when averaging the Z offset.
        /// </summary>
        private const double s_VelocityThreshold = 0.5; /* m/s */
        /// <summary>
        /// Used as the cloud output name only when Initialise gets a cloud path but no output path;
        /// the file then lands beside the input cloud.
        /// </summary>
        private const string s_OutputFileName = "Registered_PointCloud.laz";
        private const string s_NMEATransformedTrajectoryFileName = "Transformed_Trajectory.NMA";        
        private const string s_TxtZEBTransformedTrajectoryFileName = "Transformed_Trajectory.txt";
        private const string s_GSTrajZEBTransformedTrajectoryFileName = "Transformed_Trajectory.gs-traj";
        /// <summary>
        /// Neither sampling rate is read in this file; they are available to derived classes.
        /// </summary>
        protected const double s_ZebSamplingRate = 100D;
        protected const double s_GpsSamplingRate = 1D;
        /// <summary>
        /// Applied to the point counts of both the ZEB and GPS trajectories; the error text reports
        /// it in seconds.
        /// </summary>
        protected const int s_MinimumPointsInTrajectory = 60; // one minute

        private string m_ZebTrajFilePath;
        private string m_PointCloudFilePath;

        /// <summary>
        /// Supplies the lever arm used by CalculateShiftedGPSXY to move GPS positions to the ZEB
        /// reference point.
        /// </summary>
        private GpsSystemCalibrationInfo m_CalibrationInfo;
        
        /// <summary>
        /// Log lines appended by the Log* methods and IntegrateGPS; written to the summary file by
        /// WriteProcessingInfoIfRequiredAndQuit and exposed through ProcessingInformation.
        /// </summary>
        protected StringBuilder m_ProcessingInformation = new StringBuilder();

        /// <summary>
        /// Reset to a default instance by the first Initialise overload and replaced only by the
        /// second overload.
        /// </summary>
        private ICPOptions m_IcpOptions;

        protected string m_GpsTrajFilePath;
        protected string m_OutputFolder;
        protected GpsProcessingOptions m_ProcessingOptions;
        protected GpsAnalysisOptions m_AnalysisOptions;
        protected Action<string> m_ProgressUpdate;

        //cloud
        private List<PointCloudPoint> m_CloudDataPoints;
        /// <summary>
        /// Read together with the cloud points and written back unchanged alongside the transformed
        /// points.
        /// </summary>
        private laszip_header m_PointCloudHeader;

        // registration
        
        // // GPS
        protected double[] m_GpsDeltaX;
        /// <summary>
        /// GPS step arrays filled together by GetGPSDeltas; they are indexed in parallel with the
        /// GPS points and with the time-aligned ZEB points.
        /// </summary>
        protected double[] m_GpsDeltaY;
        protected double[] m_GpsXYHeading;
        protected double[] m_GpsVelocity;
        /// <summary>
        /// Held as IEnumerable, so each Count() call enumerates it again.
        /// </summary>
        protected IEnumerable<GpsTrajectoryPoint> m_GpsTrajectoryPoints;
        protected int m_TimeDelay;
        protected bool m_GpsStartedBeforeRevo;
        protected int m_PointsInAlignedTrajectories;

        // // ZEB
        protected RevoTrajectoryRPHPoint[] m_ZebTrajectoryPoints;
        /// <summary>
        /// ZEB points matched one-to-one with GPS samples by the derived class.
        /// CalculateShiftedGPSXY indexes it with the GPS index, so it must hold at least as many
        /// points as the GPS trajectory.
        /// </summary>
        protected RevoTrajectoryRPHPoint[] m_TimeAlignedZebTrajectory;

        // // Coarse Alignment
        protected double m_CoarseRotationAngleDegrees;
        /// <summary>
        /// Counter-clockwise 2x2 rotation by m_CoarseRotationAngleDegrees, built in
        /// PerformCoarseAlignment.
        /// </summary>
        protected Matrix<double> m_CoarseRotationMatrix;
        /// <summary>
        /// A 2xN matrix: row 0 holds rotated X and row 1 rotated Y. It is rebuilt whenever
        /// CalculateCoarseRegisteredTrajectory runs.
        /// </summary>
        private Matrix<double> m_CoarseAlignedZebTrajectory;
        /// <summary>
        /// Copies of the two rows of m_CoarseAlignedZebTrajectory, used as the reference for the
        /// GPS zero shift and as the ICP input.
        /// </summary>
        protected double[] m_CoarseAlignedZebTrajectoryX, m_CoarseAlignedZebTrajectoryY;

        // // Fine Alignment
        protected ICPResults m_ICPResults;
        /// <summary>
        /// Upper-left 2x2 block of the 4x4 ICP transformation; it is applied after the coarse
        /// rotation.
        /// </summary>
        protected Matrix<double> m_FineRotationMatrix;
        /// <summary>
        /// X and Y from column 3 of the ICP transformation; Z is always 0, so ICP never moves
        /// anything vertically.
        /// </summary>
        protected GeoXYZDataPoint m_FineTranslation;
        private GeoXYZDataPoint[] m_FineRegisteredCloud;

        // // GPS
        protected GeoXYZDataPoint[] m_RequiredGpsShift;
        /// <summary>
        /// Offset that places the first corrected GPS point on the first coarse ZEB point. It is
        /// subtracted from GPS and later added back to the ZEB data to return to GPS coordinates.
        /// </summary>
        protected GeoXYZDataPoint m_GpsZeroOffset;        
        /// <summary>
        /// Lever-arm-corrected GPS X/Y minus m_GpsZeroOffset; these are the targets for ICP and for
        /// the distance statistics.
        /// </summary>
        protected double[] m_ShiftedGpsXValues, m_ShiftedGpsYValues;
        /// <summary>
        /// Mean vertical difference between the corrected GPS and the ZEB Z, added to every
        /// transformed Z.
        /// </summary>
        private double m_GpsZOffset;

        // // Fine Alignment
        private double[] m_FineAlignedZEBX;
        /// <summary>
        /// Cleared by Initialise and recomputed by CalculateFineRegisteredTrajectory each time a
        /// fine-aligned property is read.
        /// </summary>
        private double[] m_FineAlignedZEBY;

        /// <summary>
        /// Set only when IntegrateGPS finds analysis files are requested; otherwise it stays null,
        /// and the summary writer checks for that.
        /// </summary>
        protected string m_AnalysisFolder;
        protected double m_RmsDistanceBetweenTrajectories;

        /// <summary>
        /// JSON payload written by WriteProcessingInformationToFile.
        /// </summary>
        private class ProcessingStatistics
        {
            /// <summary>
            /// The getter rounds to three decimals, so the serialized value is rounded; for
            /// example, 0.12378 is written as 0.124.
            /// </summary>
            [JsonProperty(PropertyName = "alignedTrajectoriesRmsDistance")]
            public double AlignedTrajectoriesRmsDistance
            {
                get { return Math.Round(m_AlignedTrajectoriesRmsDistance, 3); }
                set { m_AlignedTrajectoriesRmsDistance = value; }
            }
            private double m_AlignedTrajectoriesRmsDistance;
        }

        #endregion

        #region Methods / Functions

        /// <summary>
        /// Leaves every field unset; Initialise must be called before IntegrateGPS, which reads
        /// m_AnalysisOptions immediately.
        /// </summary>
        public GpsIntegrationBase()
        {
        }

        /// <summary>
        /// The constructor takes outputFilePath before onProgressUpdate, while this Initialise
        /// overload takes them in the opposite order.
        /// </summary>
        public GpsIntegrationBase(string zebTrajFilePath, string gpsTrajFilePath, string pointCloudFilePath, GpsSystemCalibrationInfo calibrationInfo, GpsProcessingOptions processingOptions,
            string outputFilePath, Action<string> onProgressUpdate = null)
        {
            Initialise(zebTrajFilePath, gpsTrajFilePath, pointCloudFilePath, calibrationInfo, processingOptions, onProgressUpdate, outputFilePath);
        }

        /// <summary>
        /// Stores the inputs and resets the fine arrays, ICP options and analysis options to
        /// defaults. It then resolves the output location, but only when a cloud path is given.
        /// m_ProcessingInformation is not cleared here, so log lines accumulate across repeated
        /// runs on the same instance.
        /// </summary>
        public void Initialise(string zebTrajFilePath, string gpsTrajFilePath, string pointCloudFilePath, GpsSystemCalibrationInfo calibrationInfo, 
                GpsProcessingOptions processingOptions, Action<string> onProgressUpdate, string outputFilePath)
        {
            m_ZebTrajFilePath = zebTrajFilePath;
            m_GpsTrajFilePath = gpsTrajFilePath;
            m_PointCloudFilePath = pointCloudFilePath;
            m_CalibrationInfo = calibrationInfo;
            m_ProcessingOptions = processingOptions;
            m_ProgressUpdate = onProgressUpdate;
            m_FineAlignedZEBX = null;
            m_FineAlignedZEBY = null;
            m_IcpOptions = new ICPOptions("");
            m_AnalysisOptions = GpsAnalysisOptions.CreateDefaultProcessing();

            // Set before the branch below, which may replace it with a default path or an empty
            // string.
            OutputFilePath = outputFilePath;

            // An explicit output path decides the folder. Otherwise the cloud's own folder plus
            // s_OutputFileName is used. Path exceptions are swallowed, which can leave
            // m_OutputFolder unset.
            if(!string.IsNullOrEmpty(m_PointCloudFilePath))
            {
                if (!string.IsNullOrEmpty(OutputFilePath))
                {
                    try
                    {
                        m_OutputFolder = Path.GetDirectoryName(OutputFilePath);
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        m_OutputFolder = Path.GetDirectoryName(m_PointCloudFilePath);
                        OutputFilePath = Path.Combine(m_OutputFolder, s_OutputFileName);
                    }
                    catch { }
                }

                // A null or invalid m_OutputFolder makes CreateDirectory throw; the exception is
                // swallowed here, and the failure surfaces later when the LAZ file is written.
                try
                {
                    Directory.CreateDirectory(m_OutputFolder);
                }
                catch { }
            }
            else
            {
                // Without a cloud there is no LAZ output; m_OutputFolder keeps any earlier value,
                // which WriteTransformedTrajectoryToFiles may still use.
                OutputFilePath = "";
            }
        }

        /// <summary>
        /// Calls the other overload first, because it resets the ICP and analysis options to
        /// defaults; the caller's options are assigned afterwards so they are not overwritten.
        /// </summary>
        public void Initialise(string zebTrajFilePath, string gpsTrajFilePath, string pointCloudFilePath, GpsSystemCalibrationInfo calibrationInfo,
            GpsProcessingOptions processingOptions, GpsAnalysisOptions analysisOptions, ICPOptions icpOptions, Action<string> onProgressUpdate, string outputFilePath)
        {
            Initialise(zebTrajFilePath, gpsTrajFilePath, pointCloudFilePath, calibrationInfo, processingOptions, onProgressUpdate, outputFilePath);
            m_IcpOptions = icpOptions;
            m_AnalysisOptions = analysisOptions;
        }

        /// <summary>
        /// Runs the whole pipeline and returns false at the first failing step with errorMessage
        /// set. Every exit goes through WriteProcessingInfoIfRequiredAndQuit, so the summary file,
        /// when requested, records either the log or the error.
        /// </summary>
        public bool IntegrateGPS(out string errorMessage)
        {
            // check the files are valid
            errorMessage = "";
            bool zebTrajectoryAvailable = !string.IsNullOrEmpty(m_ZebTrajFilePath) && File.Exists(m_ZebTrajFilePath);
            bool gpsTrajectoryAvailable = !string.IsNullOrEmpty(m_GpsTrajFilePath) && File.Exists(m_GpsTrajFilePath);

            if (!zebTrajectoryAvailable && !gpsTrajectoryAvailable)
            {
                errorMessage = "No valid ZEB or GPS trajectory file selected.";
                return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
            }

            // The analysis folder and the logged folder name come from the ZEB trajectory's folder
            // when that file exists, and from the GPS file's folder otherwise.
            string folderName = zebTrajectoryAvailable ? Path.GetDirectoryName(m_ZebTrajFilePath) : Path.GetDirectoryName(m_GpsTrajFilePath);

            if (m_AnalysisOptions.AnyAnalysisFilesToWrite)
            {
                // The folder name is "Analysis_" followed by a two-digit year, month and day, an
                // underscore, then hours, minutes and seconds, so each run gets its own folder.
                m_AnalysisFolder = Path.Combine(folderName, $"Analysis_{DateTime.Now:yyMMdd_HHmmss}");
                Directory.CreateDirectory(m_AnalysisFolder);
            }           

            // This check comes after the analysis folder is created, so an invalid cloud path can
            // still be recorded in the summary file.
            if (!string.IsNullOrEmpty(m_PointCloudFilePath) && !File.Exists(m_PointCloudFilePath))
            {
                errorMessage = "Invalid point cloud file selected.";
                return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
            }

            // log processing folder name
            string shortFolderName;
            // The path is split on the separator and its first segment dropped; the last three
            // segments are kept with a "..." prefix. For example, C:\a\b\c\d gives blocks a,b,c,d
            // and logs "...\b\c\d", while C:\a\b logs "\a\b".
            string[] blocks = folderName.Split(Path.DirectorySeparatorChar).Skip(1).ToArray();
            if (blocks.Length <= 3)
            {
                shortFolderName = @"\" + string.Join(@"\", blocks);
            }
            else
            {
                shortFolderName = @"...\" + string.Join(@"\", blocks.Skip(blocks.Length - 3));
            }            
            m_ProcessingInformation.AppendLine($"Data folder = {shortFolderName}");            

            // trajectories
            if (m_AnalysisOptions.DoTimeAlignment || m_AnalysisOptions.WriteZEBVelocityOrDeltaHeading)
            {
                m_ProgressUpdate?.Invoke("Loading ZEB trajectory...");

                // Loaded only when time alignment or ZEB velocity/heading output is requested; the
                // later steps assume m_ZebTrajectoryPoints is filled whenever they run.
                if (!RevoTrajectoryRPHPoint.CreateFromFileForHorizon(m_ZebTrajFilePath, true, out m_ZebTrajectoryPoints, out errorMessage))
                {
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }

                if (m_ZebTrajectoryPoints == null || m_ZebTrajectoryPoints.Length < 1)
                {
                    errorMessage = "No ZEB trajectory data to process.";
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }

                if (m_ZebTrajectoryPoints.Length < s_MinimumPointsInTrajectory)
                {
                    errorMessage = $"Insufficient ZEB trajectory data to process. A minimum of {s_MinimumPointsInTrajectory}s is required.";
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }
            }

            if (m_AnalysisOptions.DoTimeAlignment || m_AnalysisOptions.WriteGPSVelocityOrGyroHeading)
            {
                if (!LoadGPSData(out errorMessage))
                {
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }

                // LoadGPSData returning true is not enough; the derived class must also have
                // filled m_GpsTrajectoryPoints with at least s_MinimumPointsInTrajectory points.
                if (m_GpsTrajectoryPoints == null || m_GpsTrajectoryPoints.Count() < 1)
                {
                    errorMessage = "No GPS trajectory data to process.";
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }

                if (m_GpsTrajectoryPoints.Count() < s_MinimumPointsInTrajectory)
                {
                    errorMessage = $"Insufficient GPS trajectory data to process. A minimum of {s_MinimumPointsInTrajectory}s is required.";
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }
            }

            // align  trajectories            
            if (!AlignTrajectories(out errorMessage))
            {
                return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
            }

            // The fine trajectory is computed only for outputs that need it. WriteFullAlignment
            // checks its own flag, and PlotFullAlignment only triggers the calculation here.
            if (m_AnalysisOptions.WriteFineZEBXY || m_AnalysisOptions.WriteFullAlignment || m_AnalysisOptions.PlotFullAlignment)
            {
                CalculateFineRegisteredTrajectory();

                if (m_AnalysisOptions.WriteFineZEBXY)
                {
                    using (StreamWriter fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "Fine ZEB XY.csv")))
                    {
                        fileWriter.WriteLine("Fine ZEB X,Fine ZEB Y");
                        // Zip stops at the shorter of the two arrays; both come from the same 2xN
                        // matrix, so they have equal length.
                        m_FineAlignedZEBX.Zip(m_FineAlignedZEBY, (x, y) => $"{ x },{ y }").ToList().ForEach(x =>
                        {
                            fileWriter.WriteLine(x);
                        });
                    }
                }

                WriteFullAlignment();                
            }            

            // The Z offset is computed before the cloud is read because AlignCloudData adds it to
            // every point; it needs m_RequiredGpsShift and m_GpsVelocity from alignment.
            if (!string.IsNullOrEmpty(m_PointCloudFilePath) && File.Exists(m_PointCloudFilePath) && m_AnalysisOptions.WriteRegisteredPointCloud)
            {
                //cloud
                if (!CalculateGpsZOffset(out errorMessage))
                {
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }

                LogZOffset();

                m_ProgressUpdate?.Invoke("Loading point cloud...");
                
                // Reads every point into memory; AlignCloudData then overwrites their coordinates
                // in place.
                if (!LASZFileReadWrite.ReadLASZFile(m_PointCloudFilePath, out m_CloudDataPoints, out m_PointCloudHeader, out errorMessage))
                {
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }

                if (m_CloudDataPoints == null || m_CloudDataPoints.Count < 1)
                {
                    errorMessage = "No point cloud data to process.";
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }

                m_ProgressUpdate?.Invoke("Aligning cloud data...");
                if(!AlignCloudData(out errorMessage))
                {
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }

                m_ProgressUpdate?.Invoke("Writing registered cloud...");
                // Writes the transformed points with the original header to OutputFilePath, as
                // resolved in Initialise.
                if (!LASZFileReadWrite.WriteLASZFile(OutputFilePath, m_CloudDataPoints, m_PointCloudHeader, out errorMessage))
                {
                    return WriteProcessingInfoIfRequiredAndQuit(errorMessage);
                }
            }

            // Success path: the summary is written with no error text, and the method returns
            // true.
            return WriteProcessingInfoIfRequiredAndQuit();
        }

        /// <summary>
        /// Loads only the GPS data, for callers that want the raw track. It overwrites
        /// m_GpsTrajFilePath and m_ProcessingOptions as a side effect. The returned sequences are
        /// deferred Select projections, evaluated each time they are enumerated.
        /// </summary>
        public bool GetGPSTrajectoryData(string gpsTrajFile, GpsProcessingOptions processingOptions,
            out IEnumerable<double> gpsTrajectoryX, out IEnumerable<double> gpsTrajectoryY, 
            out IEnumerable<double> gpsTrajectoryAccuracy, out string errorMessage)
        {
            gpsTrajectoryX = null;
            gpsTrajectoryY = null;            
            gpsTrajectoryAccuracy = null;

            m_GpsTrajFilePath = gpsTrajFile;
            m_ProcessingOptions = processingOptions;

            if (!LoadGPSData(out errorMessage))
            {
                return false;
            }

            gpsTrajectoryX = m_GpsTrajectoryPoints.Select(x => x.XYZ.X);
            gpsTrajectoryY = m_GpsTrajectoryPoints.Select(x => x.XYZ.Y);
            gpsTrajectoryAccuracy = m_GpsTrajectoryPoints.Select(x => x.Accuracy);

            return true;
        }

        /// <summary>
        /// Must run before PerformCoarseAlignment and CalculateGpsZOffset, which read m_GpsDeltaX,
        /// m_GpsDeltaY and m_GpsVelocity.
        /// </summary>
        protected bool GetGPSDeltas(out string errorMessage)
        {
            // get gps X,Y deltas
            if (!TrajectoryMaths.DeltaXYsHeadingAndVelocity(m_GpsTrajectoryPoints.Select(x => x.XYZ.X).ToArray(),
                m_GpsTrajectoryPoints.Select(x => x.XYZ.Y).ToArray(), out m_GpsDeltaX, out m_GpsDeltaY, out m_GpsXYHeading, out m_GpsVelocity, out errorMessage))
            {
                errorMessage = "Cannot create GPS delta XY data to time align trajectories: " + errorMessage;
                return false;
            }

            return true;
        }

        /// <summary>
        /// IntegrateGPS calls this after loading, whatever options are set. Later steps read the
        /// coarse and fine matrices, m_FineTranslation, m_RequiredGpsShift, m_GpsZeroOffset and
        /// m_TimeAlignedZebTrajectory, so it must leave them set.
        /// </summary>
        protected abstract bool AlignTrajectories(out string errorMessage);

        /// <summary>
        /// Must fill m_GpsTrajectoryPoints; IntegrateGPS and GetGPSTrajectoryData read it directly
        /// after this returns true.
        /// </summary>
        protected abstract bool LoadGPSData(out string errorMessage);

        /// <summary>
        /// Finds the one horizontal rotation that best turns ZEB motion directions onto GPS motion
        /// directions. It compares step vectors of the two time-aligned tracks sample by sample,
        /// averages the angles, then rotates the whole ZEB trajectory by the result.
        /// </summary>
        protected bool PerformCoarseAlignment(out string errorMessage)
        {
            errorMessage = "";

            //convert revo file to velocities and get the deltas
            double[] deltaZebTrajX = m_TimeAlignedZebTrajectory.Select(x => x.X).ToArray();
            double[] deltaZebTrajY = m_TimeAlignedZebTrajectory.Select(x => x.Y).ToArray();

            double[] revoDX, revoDY;
            if (!TrajectoryMaths.DeltaXYs(deltaZebTrajX, deltaZebTrajY, out revoDX, out revoDY, out errorMessage))
            {
                errorMessage = "Error processing ZEB trajectory for coarse alignment: " + errorMessage;
                return false;
            }

            // The loop runs over the GPS deltas and indexes the ZEB deltas with the same i, so the
            // time-aligned ZEB trajectory must have at least as many points as the GPS trajectory.
            int pointCount = m_GpsDeltaX.Length;            

            //work out the angle
            List<double> anglesBetween = new List<double>();

            for (int i = 0; i < pointCount; i++)
            {
                // Slow or stationary samples have short step vectors whose direction says little
                // about heading, so they are left out of the average.
                if (m_GpsVelocity[i] <= s_VelocityThreshold)
                {
                    continue;
                }

                // V is the cross product and U the dot product of the GPS step g and the ZEB step
                // z, so atan2(V, U) is the signed angle from g to z. For example, g=(1,0) and
                // z=(0,1) give V=1, U=0, an angle of 90°, stored as -90°.
                double smoothedV = (m_GpsDeltaX[i] * revoDY[i]) - (m_GpsDeltaY[i] * revoDX[i]);
                double smoothedU = (m_GpsDeltaX[i] * revoDX[i]) + (m_GpsDeltaY[i] * revoDY[i]);

                // The angle is negated so it rotates ZEB onto GPS. With -90° the matrix below is
                // [[0,1],[-1,0]], which maps ZEB step (0,1) to (1,0), the GPS direction.
                anglesBetween.Add(-((double)Trig.RadianToDegree(Math.Atan2(smoothedV, smoothedU))));
            }

            if (anglesBetween.Count == 0)
            {
                errorMessage = "No GPS data above velocity threshold.";
                return false;
            }                        
            
            // The angles are averaged within ±180°, so values such as 179° and -179° are handled
            // by this helper rather than by a plain arithmetic mean.
            if (!Angles.AverageAnglesInPlusMinus180(anglesBetween, out m_CoarseRotationAngleDegrees, out errorMessage))
            {
                errorMessage = "Error calculating coarse alignment: " + errorMessage;
                return false;
            }

            double angleRadians = Trig.DegreeToRadian(m_CoarseRotationAngleDegrees);
            double cosValue = Trig.Cos(angleRadians);
            double sinValue = Trig.Sin(angleRadians);

            // Standard counter-clockwise rotation for column vectors; the same matrix is later
            // applied to the full trajectory and to the cloud.
            m_CoarseRotationMatrix = Matrix<double>.Build.DenseOfArray(new double[,]
                {
                    {cosValue, -sinValue},
                    {sinValue, cosValue}
                });

            // Fills m_CoarseAlignedZebTrajectoryX/Y, which ShiftGPS and PerformFineRegistration
            // need next.
            CalculateCoarseRegisteredTrajectory();

            return true;
        }

        /// <summary>
        /// Moves each GPS fix to the ZEB reference point. The lever arm, with X and Y negated, is
        /// rotated by the orientation of the matching time-aligned ZEB sample. The results are then
        /// zero-shifted onto the coarse ZEB start. PerformCoarseAlignment must already have run,
        /// because ShiftGPS reads the coarse arrays.
        /// </summary>
        protected bool CalculateShiftedGPSXY(out string errorMessage)
        {
            //get required gps offsets from the trajectory
            GeoXYZDataPoint leverArms = new GeoXYZDataPoint(-m_CalibrationInfo.LeverArmX.Value, -m_CalibrationInfo.LeverArmY.Value, m_CalibrationInfo.LeverArmZ.Value);

            int index = 0;
            // GPS points and time-aligned ZEB samples are paired purely by index.
            m_RequiredGpsShift = new GeoXYZDataPoint[m_GpsTrajectoryPoints.Count()];
            foreach (var gpsTrajPoint in m_GpsTrajectoryPoints)
            {
                // transform the lever arms by the matching RPH
                System.Numerics.Quaternion zebQuaternion = new System.Numerics.Quaternion((float)m_TimeAlignedZebTrajectory[index].QX,
                    (float)m_TimeAlignedZebTrajectory[index].QY, (float)m_TimeAlignedZebTrajectory[index].QZ, (float)m_TimeAlignedZebTrajectory[index].QW);
                // Each ZEB orientation is combined with RevoTrajectoryRPHPoint.HorizonRotation
                // before it rotates the lever arm. The quaternion components are narrowed to float
                // here.
                zebQuaternion *= RevoTrajectoryRPHPoint.HorizonRotation;

                GeoXYZDataPoint rotatedAndScaledLeverArm;
                // Any failure stops the loop, leaving m_RequiredGpsShift partly filled and
                // ShiftGPS not run.
                if (!QuaternionLeverArms.RotateAndApplyLeverArms(gpsTrajPoint.XYZ, leverArms, zebQuaternion, out rotatedAndScaledLeverArm,
                    out errorMessage))
                {
                    return false;
                }

                m_RequiredGpsShift[index] = rotatedAndScaledLeverArm;
                index++;
            }

            // Recomputes m_GpsZeroOffset and the shifted arrays from the new m_RequiredGpsShift.
            ShiftGPS();

            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Subtracting the offset puts shifted GPS point 0 exactly on coarse ZEB point 0. For
        /// example, GPS (500100, 200050) and ZEB (2, -1) give an offset of (500098, 200051), and
        /// GPS point 0 becomes (2, -1). The offset's Z is 0, so heights are untouched.
        /// </summary>
        protected void ShiftGPS()
        {
            m_GpsZeroOffset = new GeoXYZDataPoint(m_RequiredGpsShift[0].X - m_CoarseAlignedZebTrajectoryX[0], m_RequiredGpsShift[0].Y - m_CoarseAlignedZebTrajectoryY[0], 0d);
            
            // Needs at least one entry in m_RequiredGpsShift and in the coarse ZEB arrays, because
            // the offset reads index 0.
            m_ShiftedGpsXValues = m_RequiredGpsShift.Select(x => x.X - m_GpsZeroOffset.X).ToArray();
            m_ShiftedGpsYValues = m_RequiredGpsShift.Select(x => x.Y - m_GpsZeroOffset.Y).ToArray();
        }

        /// <summary>
        /// Runs 2D ICP between the shifted GPS track and the coarse ZEB track. It keeps only the
        /// horizontal rotation and translation of the returned 4x4 matrix. Exceptions from the
        /// native wrapper become an error message instead of propagating.
        /// </summary>
        protected bool PerformFineRegistration(out string errorMessage)
        {
            errorMessage = "";

            try
            {
                if (!Spatial.PCL.DllWrapper.ICP2D(m_ShiftedGpsXValues, m_ShiftedGpsYValues, m_CoarseAlignedZebTrajectoryX, m_CoarseAlignedZebTrajectoryY,
                    m_IcpOptions, out m_ICPResults))
                {
                    errorMessage = "ICP fine registration did not converge.";
                    return false;
                }

                Matrix<double> transformation = m_ICPResults.Transformation;
                // Takes the upper-left 2x2 block as the fine rotation; the third row and column,
                // which hold Z, are not used for positions.
                m_FineRotationMatrix = Matrix<double>.Build.DenseOfArray(new double[,]
                    {
                        {transformation[0, 0], transformation[0, 1]},
                        {transformation[1, 0], transformation[1, 1]}
                    });

                // The translation lives in column 3 of the homogeneous matrix; its Z entry is
                // dropped.
                m_FineTranslation = new GeoXYZDataPoint(transformation[0, 3], transformation[1, 3], 0d);
            }
            catch (Exception ex)
            {
                errorMessage = "Exception when attempting ICP fine registration: " + ex.Message;
                return false;
            }
          
            return true;
        }

        /// <summary>
        /// Averages GPS-corrected Z minus ZEB Z over moving samples only. For example, two moving
        /// samples with differences 1.2 and 1.4 give an offset of 1.3. The loop bound is the
        /// time-aligned ZEB length while the GPS arrays are indexed, so those arrays must be at
        /// least as long.
        /// </summary>
        private bool CalculateGpsZOffset(out string errorMessage)
        {
            errorMessage = "";

            //move the gps to zero            
            double[] requiredGpsShiftZs = m_RequiredGpsShift.Select(x => x.Z).ToArray();
            double[] zebTrajZs = m_TimeAlignedZebTrajectory.Select(x => x.Z).ToArray();

            int pointCount = zebTrajZs.Length;

            //work out the offset
            int previousCount = 0;
            double sum = 0;

            // Velocity is derived from deltas with a leading zero, so entry i describes the step
            // ending at point i (as PerformCoarseAlignment pairs them), and point 0 never moves.
            for (int i = 1; i < pointCount; i++)
            {
                if (m_GpsVelocity[i] <= s_VelocityThreshold)
                {
                    continue;
                }
                previousCount++;

                sum += (requiredGpsShiftZs[i] - zebTrajZs[i]);
            }

            if (previousCount == 0)
            {
                errorMessage = "No GPS data above velocity threshold.";
                return false;
            }

            // previousCount is at least 1 here, so the division is defined.
            m_GpsZOffset = sum / previousCount;

            return true;
        }

        /// <summary>
        /// Applies the trajectory's full transform to every cloud point in place. The order is
        /// coarse rotation, fine rotation, fine translation, GPS zero offset, then metre scaling.
        /// For example, with a 90° coarse angle, identity fine rotation, translation (0.5, 0),
        /// offset (100, 200) and a scalar of 1, point (1, 0) becomes (100.5, 201).
        /// </summary>
        private bool AlignCloudData(out string errorMessage)
        {
            // first convert to metres
            double metresToSystemScalar;
            // Gives the factor from metres to the units of the chosen coordinate system; every
            // output coordinate is multiplied by it after the metre-based offsets are added.
            if (!Projecting.GetConversionFromMetres(m_ProcessingOptions.CoordSystem, m_ProcessingOptions.CoordZone, m_ProcessingOptions.EpsgCode, out metresToSystemScalar, out errorMessage))
            {
                errorMessage = "Cannot transform cloud data: " + errorMessage;
                return false;
            }

            int pointCount = m_CloudDataPoints.Count();
            
            // The matrix entries are copied out once so the per-point loop does plain arithmetic.
            double r00 = m_CoarseRotationMatrix[0, 0];
            double r01 = m_CoarseRotationMatrix[0, 1];
            double r10 = m_CoarseRotationMatrix[1, 0];
            double r11 = m_CoarseRotationMatrix[1, 1];

            double r00New = m_FineRotationMatrix[0, 0];
            double r01New = m_FineRotationMatrix[0, 1];
            double r10New = m_FineRotationMatrix[1, 0];
            double r11New = m_FineRotationMatrix[1, 1];


            for (int i = 0; i < pointCount; i++)
            {
                double originalCloudX = m_CloudDataPoints[i].X;
                double originalCloudY = m_CloudDataPoints[i].Y;

                // coarse rotation
                double firstX = r00 * originalCloudX + r01 * originalCloudY ;
                double firstY = r10 * originalCloudX + r11 * originalCloudY ;

                // fine rotation
                double newX = r00New * firstX + r01New * firstY;
                double newY = r10New * firstX + r11New * firstY;

                // translation
                m_CloudDataPoints[i].X = (newX + m_FineTranslation.X + m_GpsZeroOffset.X) * metresToSystemScalar;
                // The GPS zero offset is added back here, returning the points from the
                // start-aligned frame to real GPS coordinates.
                m_CloudDataPoints[i].Y = (newY + m_FineTranslation.Y + m_GpsZeroOffset.Y) * metresToSystemScalar;
                // Z gets only the mean vertical offset; neither rotation changes height.
                m_CloudDataPoints[i].Z = (m_CloudDataPoints[i].Z + m_GpsZOffset) * metresToSystemScalar;
            }

            return true;
        }

        /// <summary>
        /// Rotates the time-aligned ZEB X/Y about the origin using the current coarse matrix; no
        /// translation is added. Several properties call this on every read, so it must stay free
        /// of side effects other than these fields.
        /// </summary>
        protected void CalculateCoarseRegisteredTrajectory()
        {
            // x' = Ax + b
            m_CoarseAlignedZebTrajectory = m_CoarseRotationMatrix * Matrix<double>.Build.DenseOfRowArrays(new double[][]
            {
                m_TimeAlignedZebTrajectory.Select(x => x.X).ToArray(),
                m_TimeAlignedZebTrajectory.Select(x => x.Y).ToArray()
            });

            // Row 0 is X and row 1 is Y, following the row order of the matrix built above.
            m_CoarseAlignedZebTrajectoryX = m_CoarseAlignedZebTrajectory.Row(0).ToArray();
            m_CoarseAlignedZebTrajectoryY = m_CoarseAlignedZebTrajectory.Row(1).ToArray();
        }

        /// <summary>
        /// Produces the ZEB track in the shifted-GPS frame: coarse rotation, then fine rotation,
        /// then fine translation, without the GPS zero offset.
        /// </summary>
        private void CalculateFineRegisteredTrajectory()
        {
            // Rebuilt first so the fine step always uses the current coarse matrix and
            // time-aligned trajectory.
            CalculateCoarseRegisteredTrajectory();

            // x' = Ax + b
            var calc = m_FineRotationMatrix * m_CoarseAlignedZebTrajectory;
            
            // The translation is added after the rotation, matching how AlignCloudData transforms
            // cloud points.
            m_FineAlignedZEBX = calc.Row(0).Select(x => x + m_FineTranslation.X).ToArray();
            m_FineAlignedZEBY = calc.Row(1).Select(x => x + m_FineTranslation.Y).ToArray();
        }

        /// <summary>
        /// Pairs points by position and returns lazy Euclidean distances; Zip stops at the shortest
        /// input, so extra points in either trajectory are ignored.
        /// </summary>
        private IEnumerable<double> DistancesBetweenTrajectories(IEnumerable<double> trajectory1Xs, IEnumerable<double> trajectory1Ys, IEnumerable<double> trajectory2Xs, IEnumerable<double> trajectory2Ys)
        {
            IEnumerable<double> dXs = trajectory1Xs.Zip(trajectory2Xs, (x, y) => x - y);
            IEnumerable<double> dYs = trajectory1Ys.Zip(trajectory2Ys, (x, y) => x - y);
            // For example, a difference of (3, 4) gives a distance of 5.
            return dXs.Zip(dYs, (x, y) => Math.Sqrt(x * x + y * y));
        }
        
        /// <summary>
        /// Compares against the stored shifted GPS arrays without recomputing them, unlike the
        /// ShiftedGpsX/Y properties.
        /// </summary>
        protected double CalculateMeanDistance(IEnumerable<double> fineAlignedTrajectoryXs, IEnumerable<double> fineAlignedTrajectoryYs)
        {
            return Statistics.Mean(DistancesBetweenTrajectories(fineAlignedTrajectoryXs, fineAlignedTrajectoryYs, m_ShiftedGpsXValues, m_ShiftedGpsYValues));
        }

        /// <summary>
        /// Root of the mean squared point distance. For example, distances 3 and 4 give squares 9
        /// and 16, a mean of 12.5 and an RMS of about 3.536.
        /// </summary>
        protected double CalculateRmsDistance(IEnumerable<double> fineAlignedTrajectoryXs, IEnumerable<double> fineAlignedTrajectoryYs, IEnumerable<double> shiftedGpsXValue, IEnumerable<double> shiftedGpsYValue)
        {
            return Math.Sqrt(Statistics.Mean(DistancesBetweenTrajectories(fineAlignedTrajectoryXs, fineAlignedTrajectoryYs, shiftedGpsXValue, shiftedGpsYValue).Select(x => x * x)));
        }

        protected void LogGPSShift()
        {   
            m_ProcessingInformation.AppendLine($"GPS X shift = {m_GpsZeroOffset.X:0.000}; GPS Y Shift = {m_GpsZeroOffset.Y:0.000}");
        }

        protected void LogCoarseAngle()
        {
            m_ProcessingInformation.AppendLine($"Coarse rotation angle = {m_CoarseRotationAngleDegrees:0.0}");
        }

        protected void LogICPOptions()
        {
            m_ProcessingInformation.AppendLine($"ICP Options: Max Euclidean Error = {m_IcpOptions.FitnessEpsilon}");
            m_ProcessingInformation.AppendLine($"             Max Translation Epsilon = {m_IcpOptions.TranslationEpsilon}");
            m_ProcessingInformation.AppendLine($"             Max Rotation Epsilon = {m_IcpOptions.RotationEpsilon}");
            m_ProcessingInformation.AppendLine($"             Max Separation = {m_IcpOptions.MaxCorrespondenceDistance}");
            m_ProcessingInformation.AppendLine($"             Max Iterations = {m_IcpOptions.MaxIterations}");
            m_ProcessingInformation.AppendLine($"             Transformation Method = {m_IcpOptions.TransformationEstimation.Description()}");
        }

        protected void LogFineMatrices()
        {
            // The " 0.00000;-0.00000" format puts a space in place of the minus sign for positive
            // values, so the two matrix rows stay in aligned columns.
            m_ProcessingInformation.AppendLine($"Fine Rotation Matrix: {m_FineRotationMatrix[0, 0]: 0.00000;-0.00000} {m_FineRotationMatrix[0, 1]: 0.00000;-0.00000}");
            m_ProcessingInformation.AppendLine($"                      {m_FineRotationMatrix[1, 0]: 0.00000;-0.00000} {m_FineRotationMatrix[1, 1]: 0.00000;-0.00000}");
            m_ProcessingInformation.AppendLine($"Fine Translation: {m_FineTranslation.X: 0.00000;-0.00000} {m_FineTranslation.Y: 0.00000;-0.00000}");
        }

        protected void LogICPResults()
        {
            // log ICP results
            m_ProcessingInformation.AppendLine($"ICP Results: Fit Error = {m_ICPResults.FitnessScore:0.000000}");
            m_ProcessingInformation.AppendLine($"             Iterations = {m_ICPResults.Iterations}");
            m_ProcessingInformation.AppendLine($"             Correspondences = {m_ICPResults.Correspondences}");
        }

        protected void LogZOffset()
        {            
            m_ProcessingInformation.AppendLine($"Z Offset = {m_GpsZOffset:0.0}");
        }

        /// <summary>
        /// Every IntegrateGPS exit returns this method's value: true only when errorMessage is null
        /// or empty. Each call recreates the summary file, so the last call decides its content.
        /// </summary>
        protected bool WriteProcessingInfoIfRequiredAndQuit(string errorMessage = null)
        {
            // The summary needs m_AnalysisFolder, which is not set yet when neither trajectory
            // exists; the error is then only returned.
            if (m_AnalysisOptions.WriteProcessingParameters && m_AnalysisFolder != null)
            {
                // The summary file is written only if there is content or an error.
                if (m_ProcessingInformation.Length > 0 || !string.IsNullOrEmpty(errorMessage))
                {
                    // File.CreateText overwrites any earlier summary in the same analysis folder.
                    using (StreamWriter fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "Processing Parameter Summary.txt")))
                    {
                        if (m_ProcessingInformation.Length > 0)
                        {
                            fileWriter.Write(m_ProcessingInformation);
                        }

                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            fileWriter.WriteLine("Exited on error: " + errorMessage);
                        }
                    }
                }
            }

            return string.IsNullOrEmpty(errorMessage);
        }

        /// <summary>
        /// Each CSV writer below checks its own option flag and writes into m_AnalysisFolder, which
        /// must have been created for that flag to be usable.
        /// </summary>
        protected void WriteTimeAlignedZebXY()
        {
            if (m_AnalysisOptions.WriteTimeAlignedZEBXY)
            {
                using (StreamWriter fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "Time Aligned ZEB XY.csv")))
                {
                    fileWriter.WriteLine("ZEB X,ZEB Y");
                    m_TimeAlignedZebTrajectory.Select(x => x.X).Zip(m_TimeAlignedZebTrajectory.Select(x => x.Y), (x, y) => $"{ x },{ y }").ToList().ForEach(x =>
                     {
                         fileWriter.WriteLine(x);
                     });
                }
            }
        }

        protected void WriteShiftedGPSXY()
        {
            if (m_AnalysisOptions.WriteShiftedGPSXY)
            {
                using (StreamWriter fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "Shifted GPS XY.csv")))
                {
                    fileWriter.WriteLine("Shifted GPS X,Shifted GPS Y");
                    m_ShiftedGpsXValues.Zip(m_ShiftedGpsYValues, (x, y) => $"{ x },{ y }").ToList().ForEach(x =>
                    {
                        fileWriter.WriteLine(x);
                    });
                }
            }
        }

        protected void WriteCoarseZEBXY()
        {
            if (m_AnalysisOptions.WriteCoarseZEBXY)
            {
                using (StreamWriter fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "Coarse ZEB XY.csv")))
                {
                    fileWriter.WriteLine("Coarse ZEB X,Coarse ZEB Y");
                    m_CoarseAlignedZebTrajectoryX.Zip(m_CoarseAlignedZebTrajectoryY, (x, y) => $"{ x },{ y }").ToList().ForEach(x =>
                    {
                        fileWriter.WriteLine(x);
                    });
                }
            }
        }

        protected void WriteCoarseAlignment()
        {
            if (m_AnalysisOptions.WriteCoarseAlignment)
            {
                using (StreamWriter fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "Coarse Aligned Trajectories.csv")))
                {
                    fileWriter.WriteLine("Shifted GPS X,Shifted GPS Y,Original ZEB X,Original ZEB Y,Coarse ZEB X,Coarse ZEB Y");

                    // The row count comes from the shifted GPS array; the ZEB arrays are indexed
                    // with the same i, so they must be at least as long.
                    int rowCount = m_ShiftedGpsXValues.Length;

                    var originalZebXs = m_TimeAlignedZebTrajectory.Select(x => x.X).ToArray();
                    var originalZebYs = m_TimeAlignedZebTrajectory.Select(x => x.Y).ToArray();

                    for (int i = 0; i < rowCount; i++)
                    {
                        fileWriter.WriteLine(
                            $"{m_ShiftedGpsXValues[i]},{m_ShiftedGpsYValues[i]},{originalZebXs[i]},{originalZebYs[i]},{m_CoarseAlignedZebTrajectoryX[i]},{m_CoarseAlignedZebTrajectoryY[i]}"
                            );
                    }
                }
            }
        }

        /// <summary>
        /// Needs m_FineAlignedZEBX/Y filled first; IntegrateGPS calls
        /// CalculateFineRegisteredTrajectory immediately before this.
        /// </summary>
        protected void WriteFullAlignment()
        {
            if (m_AnalysisOptions.WriteFullAlignment)
            {
                using (StreamWriter fileWriter = File.CreateText(Path.Combine(m_AnalysisFolder, "Full Trajectory Alignment.csv")))
                {
                    fileWriter.WriteLine("Shifted GPS X,Shifted GPS Y,Coarse ZEB X,Coarse ZEB Y,Fine ZEB X,Fine ZEB Y");

                    int rowCount = m_ShiftedGpsXValues.Length;
                    for (int i = 0; i < rowCount; i++)
                    {
                        fileWriter.WriteLine(
                            $"{m_ShiftedGpsXValues[i]},{m_ShiftedGpsYValues[i]},{m_CoarseAlignedZebTrajectoryX[i]},{m_CoarseAlignedZebTrajectoryY[i]},{m_FineAlignedZEBX[i]},{m_FineAlignedZEBY[i]}"
                            );
                    }
                }
            }
        }

        /// <summary>
        /// Writes the aligned ZEB trajectory in two forms. The time-aligned samples go out as NMEA
        /// GGA sentences via a lat/lon/alt projection. The full ZEB trajectory goes out in its own
        /// input format with transformed positions and orientations. Alignment must have run first,
        /// because the Z offset, matrices and ICP results are all read here.
        /// </summary>
        public bool WriteTransformedTrajectoryToFiles(out string errorMessage)
        {
            errorMessage = "";

            // output folder
            string outputFolder = m_OutputFolder;
            // Falls back to the ZEB trajectory's folder when Initialise resolved no output folder,
            // which happens when no cloud was given.
            if (string.IsNullOrEmpty(outputFolder) && !string.IsNullOrEmpty(m_ZebTrajFilePath))
            {
                try
                {
                    outputFolder = Path.GetDirectoryName(m_ZebTrajFilePath);
                }
                catch { }
            }

            if (string.IsNullOrEmpty(outputFolder))
            {
                errorMessage = "Cannot determine output folder.";
                return false;
            }

            try
            {
                Directory.CreateDirectory(outputFolder);
            }
            catch
            {
                errorMessage = "Cannot create output folder.";
                return false;
            }

            // calculate the z offset
            if (!CalculateGpsZOffset(out errorMessage))
            {
                // The Z offset is recomputed here rather than reused, so this method does not
                // depend on IntegrateGPS having processed a cloud.
                return false;
            }

            // first convert to metres
            double metresToSystemScalar;
            // Same metre conversion as AlignCloudData, so the trajectory and the cloud end up in
            // the same units.
            if (!Projecting.GetConversionFromMetres(m_ProcessingOptions.CoordSystem, m_ProcessingOptions.CoordZone, m_ProcessingOptions.EpsgCode, out metresToSystemScalar, out errorMessage))
            {
                errorMessage = "Cannot transform trajectory data: " + errorMessage;
                return false;
            }            

            // FineAlignedZEBX already includes the fine translation, so only the zero offset is
            // added here. Each access to that property recomputes the fine trajectory.
            var finalAlignedXs = FineAlignedZEBX.Select(x => (x + m_GpsZeroOffset.X) * metresToSystemScalar);
            var finalAlignedYs = FineAlignedZEBY.Select(x => (x + m_GpsZeroOffset.Y) * metresToSystemScalar);

            IEnumerable<GeoLLADataPoint> llaData;
            // Z, X and Y sequences are zipped into points, so the shortest sequence sets how many
            // points are projected.
            if (!Projecting.ProjectToLatLonAlt(m_TimeAlignedZebTrajectory
                .Select(x => (x.Z + m_GpsZOffset)*metresToSystemScalar)
                .Zip(finalAlignedXs.Zip(finalAlignedYs, (x, y) => new { x, y }),
                (z, xy) => new GeoXYZDataPoint(xy.x, xy.y, z)),
                m_ProcessingOptions.CoordSystem, m_ProcessingOptions.CoordZone, m_ProcessingOptions.EpsgCode, 
                out llaData, out errorMessage))
            {
                errorMessage = "Cannot project aligned trajectory to LLA: " + errorMessage;
                return false;
            }

            List<string> transformedTrajectoryAsNMEA;
            // One GGA sentence per projected point, stamped with the matching time-aligned ZEB
            // timestamp.
            if (!NmeaSentences.CreateGPGGAFromLLAT(llaData.ToList(), m_TimeAlignedZebTrajectory.Select(x => x.TimeStamp).ToList(), 
                out transformedTrajectoryAsNMEA, out errorMessage))
            {
                return false;
            }

            using (StreamWriter fileWriter = File.CreateText(Path.Combine(outputFolder, s_NMEATransformedTrajectoryFileName)))
            {
                transformedTrajectoryAsNMEA.ForEach(x => fileWriter.WriteLine(x));
            }

            // From here on the full ZEB trajectory is used, not the time-aligned subset, so every
            // input sample gets a transformed position.
            Matrix<double> originalZEBTrajectory = Matrix<double>.Build.DenseOfRowArrays(new double[][]
            {
                m_ZebTrajectoryPoints.Select(x => x.X).ToArray(),
                m_ZebTrajectoryPoints.Select(x => x.Y).ToArray()
            });

            // Unlike the fine-aligned properties, the raw matrix product carries no translation;
            // it is added explicitly below.
            Matrix<double> coarseTransformationOnly = m_CoarseRotationMatrix * originalZEBTrajectory;

            Matrix<double> coarseAndFineTransformation = m_FineRotationMatrix * coarseTransformationOnly;

            // The sum of fine translation and zero offset reproduces the cloud transform in
            // AlignCloudData. For example, a rotated X of 2.0, translation 0.5 and offset 100 give
            // 102.5 metres before scaling.
            double[] transformedTrajectoryXs =
                    coarseAndFineTransformation.Row(0).Select(x => (x + m_FineTranslation.X + m_GpsZeroOffset.X) * metresToSystemScalar).ToArray();
            double[] transformedTrajectoryYs =
                coarseAndFineTransformation.Row(1).Select(x => (x + m_FineTranslation.Y + m_GpsZeroOffset.Y) * metresToSystemScalar).ToArray();
            // Heights use the same mean offset as the cloud.
            double[] transformedTrajectoryZs = m_ZebTrajectoryPoints.Select(x => (x.Z + m_GpsZOffset) * metresToSystemScalar).ToArray();

            // Also create a transformed trajectory in the same format as the original one
            // Find the aggregate quaternion

            System.Numerics.Quaternion coarseTransformation = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitZ, (float)Trig.DegreeToRadian(m_CoarseRotationAngleDegrees));

            // The ICP matrix rotates column vectors, while Matrix4x4 rotates row vectors, so each
            // Matrix4x4 row is filled from an ICP column (the transpose, translation in row 4).
            // CreateFromRotationMatrix uses only the rotation part. The fine rotation is applied
            // after the coarse one, matching the position transform order.
            System.Numerics.Quaternion fineTransformation =
                System.Numerics.Quaternion.CreateFromRotationMatrix(new System.Numerics.Matrix4x4(
                    (float)m_ICPResults.Transformation[0, 0], (float)m_ICPResults.Transformation[1, 0], (float)m_ICPResults.Transformation[2, 0], (float)m_ICPResults.Transformation[3, 0],
                    (float)m_ICPResults.Transformation[0, 1], (float)m_ICPResults.Transformation[1, 1], (float)m_ICPResults.Transformation[2, 1], (float)m_ICPResults.Transformation[3, 1],
                    (float)m_ICPResults.Transformation[0, 2], (float)m_ICPResults.Transformation[1, 2], (float)m_ICPResults.Transformation[2, 2], (float)m_ICPResults.Transformation[3, 2],
                    (float)m_ICPResults.Transformation[0, 3], (float)m_ICPResults.Transformation[1, 3], (float)m_ICPResults.Transformation[2, 3], (float)m_ICPResults.Transformation[3, 3]))
                * coarseTransformation;


            // Sizes the output lists; the gs-traj branch also relies on the file's data lines
            // matching this count and order.
            int pointCount = m_ZebTrajectoryPoints.Count();

            // The output format follows the input: gs-traj is tested first, then the text format.
            // If neither matches, the method returns false with the message from the last check.
            if (GSTrajTrajectoryPoint.IsAValidTrajectoryFile(m_ZebTrajFilePath, out errorMessage))
            {
                // gstraj
                var outputFile = Path.Combine(outputFolder, s_GSTrajZEBTransformedTrajectoryFileName);
                
                List<GSTrajTrajectoryPoint> trajectoryPoints = new List<GSTrajTrajectoryPoint>(pointCount);

                // The output path is checked before the input is re-read, so nothing is parsed
                // when the path is unusable.
                if (!RevoTrajectoryPoint.ValidateTrajectoryOutputPath(outputFile, out errorMessage))
                {
                    return false;
                }

                int index = 0;

                try
                {
                    // The source file is re-read, skipping its first line, to keep per-point
                    // colours. Its i-th data line is paired with the i-th transformed position. A
                    // mismatch in count raises an index exception, which the catch below reports.
                    foreach (string line in File.ReadLines(m_ZebTrajFilePath).Skip(1))
                    {
                        // get the quaternion
                        var trajPoint = new GSTrajTrajectoryPoint(line, 0);
                        // The orientation comes from the re-read line rather than from
                        // m_ZebTrajectoryPoints.
                        System.Numerics.Quaternion zebQuaternion = new System.Numerics.Quaternion((float)trajPoint.QX,
                            (float)trajPoint.QY, (float)trajPoint.QZ, (float)trajPoint.QW);

                        // apply the transformations
                        System.Numerics.Quaternion applyTransformation = fineTransformation * zebQuaternion;

                        // normalize quaternions and convert to axis/angle and RPH
                        float norm = (float)Math.Sqrt(applyTransformation.X * applyTransformation.X + applyTransformation.Y * applyTransformation.Y +
                            applyTransformation.Z * applyTransformation.Z);
                        // The quaternion's vector part divided by its length is the unit rotation
                        // axis, stored alongside the orientation.
                        var vector = new System.Numerics.Vector3(applyTransformation.X / norm, applyTransformation.Y / norm, applyTransformation.Z / norm);

                        double r, p, h;
                        // The roll, pitch and heading obtained here are multiplied by π/180 below,
                        // converting them from degrees to radians for the file.
                        QuaternionConversions.RPHFromQuaternions(applyTransformation, out r, out p, out h);

                        // add the point
                        trajectoryPoints.Add(new GSTrajTrajectoryPoint(trajPoint.TimeStamp,
                            transformedTrajectoryXs[index], transformedTrajectoryYs[index], transformedTrajectoryZs[index],
                            applyTransformation.W, applyTransformation.X,
                            applyTransformation.Y, applyTransformation.Z, trajPoint.Red, trajPoint.Green, trajPoint.Blue,
                            vector.X, vector.Y, vector.Z, r * (Math.PI / 180d),
                            p * (Math.PI / 180d), h * (Math.PI / 180d)));

                        index++;
                    }

                }
                catch (Exception ex)
                {
                    // Any parsing or indexing exception in the loop is reported with its message,
                    // and no file is written.
                    errorMessage = $"gs-traj trajectory file error ({ex.Message})";
                    return false;
                }

                // write the file
                if (!GSTrajTrajectoryPoint.WriteToFile(outputFile, trajectoryPoints, out errorMessage))
                {
                    return false;
                }
            }
            else if (RevoTrajectoryPoint.IsAValidTrajectoryFile(m_ZebTrajFilePath, out errorMessage))
            {
                // t file
                var outputFile = Path.Combine(outputFolder, s_TxtZEBTransformedTrajectoryFileName);
                // The text format carries only time, position and quaternion, so the in-memory
                // points are used and the file is not re-read.
                List<RevoTrajectoryPoint> trajectoryPoints = new List<RevoTrajectoryPoint>(pointCount);
                for (int i = 0; i < pointCount; i++)
                {
                    // get the quaternion
                    System.Numerics.Quaternion zebQuaternion = new System.Numerics.Quaternion((float)m_ZebTrajectoryPoints[i].QX,
                        (float)m_ZebTrajectoryPoints[i].QY, (float)m_ZebTrajectoryPoints[i].QZ, (float)m_ZebTrajectoryPoints[i].QW);

                    // apply the transformations
                    System.Numerics.Quaternion applyTransformation = fineTransformation * zebQuaternion;

                    // add the point
                    trajectoryPoints.Add(new RevoTrajectoryPoint(m_ZebTrajectoryPoints[i].TimeStamp,
                        transformedTrajectoryXs[i], transformedTrajectoryYs[i], transformedTrajectoryZs[i], applyTransformation.W, applyTransformation.X,
                        applyTransformation.Y, applyTransformation.Z));
                }

                // write the file
                if (!RevoTrajectoryPoint.WriteToFile(outputFile, trajectoryPoints, out errorMessage))
                {
                    return false;
                }

            }
            else
            {
                // errorMessage holds whatever RevoTrajectoryPoint.IsAValidTrajectoryFile returned,
                // and nothing is written.
                return false;
            }


            return true;
        }

        /// <summary>
        /// Serializes the RMS distance between the fine-aligned ZEB track and the shifted GPS track
        /// as JSON. Reading RmsDistanceBetweenTrajectories recomputes both tracks, so alignment
        /// must already be complete.
        /// </summary>
        public bool WriteProcessingInformationToFile(string filePath, out string errorMessage)
        {
            errorMessage = "";
            // The resulting JSON looks like {"alignedTrajectoriesRmsDistance": 0.124}, rounded by
            // the property getter.
            var statistics = new ProcessingStatistics()
            {
                AlignedTrajectoriesRmsDistance = RmsDistanceBetweenTrajectories
            };
            try
            {
                using (StreamWriter file = File.CreateText(filePath))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    serializer.Serialize(file, statistics);
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error attempting to write processing statistics: " + ex.Message;
                return false;
            }

            return true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Supplied by the derived class, which decides what values represent the time-aligned ZEB
        /// data.
        /// </summary>
        public abstract IEnumerable<double> TimeAlignedZEB { get; protected set; }

        /// <summary>
        /// Supplied by the derived class as the GPS counterpart of TimeAlignedZEB.
        /// </summary>
        public abstract IEnumerable<double> TimeAlignedGPS { get; }

        public IEnumerable<double> TimeAlignedZebX
        {
            get
            {
                return m_TimeAlignedZebTrajectory.Select(x => x.X);
            }
        }

        public IEnumerable<double> TimeAlignedZebY
        {
            get
            {
                return m_TimeAlignedZebTrajectory.Select(x => x.Y);
            }
        }

        /// <summary>
        /// Recomputes the coarse trajectory on every read, overwriting the coarse fields, so it
        /// always reflects the current rotation matrix.
        /// </summary>
        public IEnumerable<double> CoarseAlignedZebX
        {
            get
            {                               
                CalculateCoarseRegisteredTrajectory();

                return m_CoarseAlignedZebTrajectoryX;
            }
        }

        public IEnumerable<double> CoarseAlignedZebY
        {
            get
            {
                CalculateCoarseRegisteredTrajectory();

                return m_CoarseAlignedZebTrajectoryY;
            }
        }

        public string ProcessingInformation
        {
            get { return m_ProcessingInformation.ToString(); }
        }

        /// <summary>
        /// Each read rebuilds the fine trajectory and re-runs ShiftGPS through the properties it
        /// uses, updating those fields as a side effect.
        /// </summary>
        public double RmsDistanceBetweenTrajectories
        {
            get
            {
                return CalculateRmsDistance(FineAlignedZEBX, FineAlignedZEBY, ShiftedGpsX, ShiftedGpsY);
            }
        }

        public string OutputFilePath { set; get; }

        /// <summary>
        /// Recomputes the coarse trajectory and then the zero shift, because ShiftGPS anchors on
        /// coarse ZEB point 0.
        /// </summary>
        public IEnumerable<double> ShiftedGpsX
        {
            get
            {
                CalculateCoarseRegisteredTrajectory();
                ShiftGPS();

                return m_ShiftedGpsXValues;
            }
        }

        public IEnumerable<double> ShiftedGpsY
        {
            get
            {
                CalculateCoarseRegisteredTrajectory();
                ShiftGPS();

                return m_ShiftedGpsYValues;
            }
        }

        /// <summary>
        /// Each read recomputes coarse, then fine, so repeated reads rebuild the matrices each
        /// time.
        /// </summary>
        public IEnumerable<double> FineAlignedZEBX
        {
            get
            {
                CalculateFineRegisteredTrajectory();

                return m_FineAlignedZEBX;
            }
        }

        public IEnumerable<double> FineAlignedZEBY
        {
            get
            {
                CalculateFineRegisteredTrajectory();

                return m_FineAlignedZEBY;
            }
        }

        /// <summary>
        /// Set only by derived classes.
        /// </summary>
        public List<PlotColourInformation> AccuracyColourCoding { get; protected set; }

        #endregion
    }
}
