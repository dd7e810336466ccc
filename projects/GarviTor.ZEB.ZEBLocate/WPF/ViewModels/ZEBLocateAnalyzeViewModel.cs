/*
 * Backs the GPS analysis panel by exposing the analysis options as bindable properties. It keeps
 * the time, coarse and fine alignment flags consistent with each other and with the chosen
 * integration method. It also works out which output and plot choices are enabled, from those
 * flags and from which input files exist on disk. When processing starts, it checks the licence,
 * builds a gyro or non-gyro integrator from the options and runs the integration on a background
 * task. It then reports the result and opens any requested plot or parameter windows. All option
 * state lives in one GpsAnalysisOptions instance, which is also passed to the integrator.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GarviTor.General.Extensions;
using GarviTor.Licensing.Utilities;
using GarviTor.Spatial.ICP;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.DragDrop;
using GarviTor.WPF.LiveCharts.ViewModels;
using GarviTor.WPF.LiveCharts.Views;
using GarviTor.WPF.Views;
using GarviTor.WPF.Windows.ViewModels;
using GarviTor.ZEB.GPSIntegration;
using GarviTor.ZEB.GPSIntegration.Calibration;

namespace GarviTor.ZEB.ZEBLocate.WPF.ViewModels
{
    public class ZEBLocateAnalyzeViewModel: ZEBLocateControlViewModelBase, IFileDragDropTarget
    {
        /// <summary>
        /// Shared service from LocateDialogueServices, so messages here use the same button style
        /// as the rest of the tool.
        /// </summary>
        private DialogueServices m_DialogueService = LocateDialogueServices.LocateDialogues;

        /// <summary>
        /// Single store for every option shown in this panel; the bound properties read and write
        /// it directly, and it is passed to the integrator in DoProcessing.
        /// </summary>
        private GpsAnalysisOptions m_AnalysisOptions;
        /// <summary>
        /// ICP settings supplied at construction or replaced by the owner; only DoProcessing reads
        /// them.
        /// </summary>
        public ICPOptions CurrentIcpOptions { private get; set; }

        /// <summary>
        /// Binds the integration method by its description text rather than by enum value, so this
        /// value and the entries in IntegrationMethods match as strings.
        /// </summary>
        public string SelectedIntegrationMethod
        {
            get {
                return m_AnalysisOptions.GPSIntegrationMethod.Description();
            }
            set {
                // Passed by ref so that EnumValueFromDescription can fill it from the chosen
                // description.
                var newChoice = new GpsAnalysisOptions.IntegrationType();
                value.EnumValueFromDescription(ref newChoice);
                m_AnalysisOptions.GPSIntegrationMethod = newChoice;
                // GPS values might change if gyro is not selected
                NotifyPropertyChanged("SelectedIntegrationMethod");
                // The heading-or-velocity labels and the separate-alignment flag depend on the
                // method, so they are refreshed along with it.
                NotifyPropertyChanged("SeparateAlignments");
                NotifyPropertyChanged("GPSVelocityOrHeading");
                NotifyPropertyChanged("ZEBVelocityOrHeading");
                // Multiple alignment if main method chosen
                if (newChoice == GpsAnalysisOptions.IntegrationType.WithoutGyro) {
                    if (DoTimeAlignment) {
                        if (!DoCoarseAlignment) {
                            DoCoarseAlignment = true;
                        }

                        if (!DoFineAlignment) {
                            DoFineAlignment = true;
                        }
                    }
                }

                NotifySelectorEnablers();
            }
        }

        /// <summary>
        /// Descriptions of every integration type, in enum order, for the method picker.
        /// </summary>
        public IEnumerable<string> IntegrationMethods { get; private set; }

        /// <summary>
        /// True only for the gyro method, the one mode where the stages can be chosen one by one.
        /// </summary>
        public bool SeparateAlignments
        {
            get { return m_AnalysisOptions.GPSIntegrationMethod == GpsAnalysisOptions.IntegrationType.WithGyro; }
        }

        public bool DoTimeAlignment
        {
            get { return m_AnalysisOptions.DoTimeAlignment; }

            // The stored value is written before any cascade, so re-entrant setters see the new
            // state and stop. For example, in non-gyro mode, turning coarse on while time is off
            // calls this setter. It sets coarse again, which does nothing more because time is
            // already true, and then turns fine on, leaving all three stages on.
            set {
                m_AnalysisOptions.DoTimeAlignment = value;
                NotifyPropertyChanged("DoTimeAlignment");

                // If using included gyro, then time-align only has options out
                if (m_AnalysisOptions.GPSIntegrationMethod == GpsAnalysisOptions.IntegrationType.WithGyro) {
                    // With the gyro, clearing time alignment clears coarse, whose setter then
                    // clears fine; turning time alignment on leaves the other stages as they were.
                    if (!value) {
                        if (DoCoarseAlignment) {
                            DoCoarseAlignment = false;
                        }
                        NotifySelectorEnablers();
                    } else {
                        NotifySelectorEnablers();
                    }
                } else {
                    // Otherwise, match all alignments with the main option
                    DoCoarseAlignment = value;
                    // When value is false the coarse setter has already cleared fine; when true,
                    // fine's own check passes because coarse was just set.
                    DoFineAlignment = value;
                    NotifySelectorEnablers();
                }
                // Of the alignment flags only this one feeds CanProcess, so the check runs here
                // and not in the coarse or fine setters.
                UpdateCanProcess();
            }
        }

        public bool DoCoarseAlignment
        {
            get { return m_AnalysisOptions.DoCoarseAlignment; }

            set {
                // Coarse needs time alignment beneath it and fine needs coarse, so turning coarse
                // on pulls time on and turning it off pulls fine off.
                m_AnalysisOptions.DoCoarseAlignment = value;
                NotifyPropertyChanged("DoCoarseAlignment");
                if (value) {
                    if (!DoTimeAlignment) {
                        DoTimeAlignment = true;
                    }
                } else if (DoFineAlignment) {
                    DoFineAlignment = false;
                }
                NotifySelectorEnablers();
            }
        }

        public bool DoFineAlignment
        {
            get { return m_AnalysisOptions.DoFineAlignment; }

            set {
                // Fine needs coarse, which in turn pulls time on, so ticking fine alone from
                // all-off ends with every stage on in either mode; clearing fine touches nothing
                // else.
                m_AnalysisOptions.DoFineAlignment = value;
                NotifyPropertyChanged("DoFineAlignment");
                if (value && !DoCoarseAlignment) {
                    DoCoarseAlignment = true;
                }
                NotifySelectorEnablers();
            }
        }

        /// <summary>
        /// Label for the GPS-side output, which is a heading with the gyro and a velocity
        /// otherwise; WriteGPSGyroHeading writes whichever of the two applies.
        /// </summary>
        public string GPSVelocityOrHeading
        {
            get {
                switch (m_AnalysisOptions.GPSIntegrationMethod) {
                    case GpsAnalysisOptions.IntegrationType.WithGyro:
                        return "GPS gyro heading";
                    default:
                        return "GPS velocity";
                }
            }
        }

        public string ZEBVelocityOrHeading
        {
            get {
                switch (m_AnalysisOptions.GPSIntegrationMethod) {
                    case GpsAnalysisOptions.IntegrationType.WithGyro:
                        return "ZEB delta heading";
                    default:
                        return "ZEB velocity";
                }
            }
        }

        public bool WriteGPSGyroHeading
        {
            get { return m_AnalysisOptions.WriteGPSVelocityOrGyroHeading; }

            set {
                // Either per-trajectory output can by itself make processing possible, so each
                // change to it rechecks CanProcess.
                m_AnalysisOptions.WriteGPSVelocityOrGyroHeading = value;
                NotifyPropertyChanged("WriteGPSGyroHeading");
                UpdateCanProcess();
            }
        }

        public bool WriteZEBDeltaHeading
        {
            get { return m_AnalysisOptions.WriteZEBVelocityOrDeltaHeading; }

            set {
                m_AnalysisOptions.WriteZEBVelocityOrDeltaHeading = value;
                NotifyPropertyChanged("WriteZEBDeltaHeading");
                UpdateCanProcess();
            }
        }

        public bool WriteShiftedGPSXY
        {
            get { return m_AnalysisOptions.WriteShiftedGPSXY; }

            set {
                m_AnalysisOptions.WriteShiftedGPSXY = value;
                NotifyPropertyChanged("WriteShiftedGPSXY");
            }
        }

        public bool WriteTimeAlignedZEBXY
        {
            get { return m_AnalysisOptions.WriteTimeAlignedZEBXY; }

            set {
                m_AnalysisOptions.WriteTimeAlignedZEBXY = value;
                NotifyPropertyChanged("WriteTimeAlignedZEBXY");
            }
        }

        public bool WriteCoarseZEBXY
        {
            get { return m_AnalysisOptions.WriteCoarseZEBXY; }

            set {
                m_AnalysisOptions.WriteCoarseZEBXY = value;
                NotifyPropertyChanged("WriteCoarseZEBXY");
            }
        }

        public bool WriteFineZEBXY
        {
            get { return m_AnalysisOptions.WriteFineZEBXY; }

            set {
                m_AnalysisOptions.WriteFineZEBXY = value;
                NotifyPropertyChanged("WriteFineZEBXY");
            }
        }

        public bool WriteRegisteredPointCloud
        {
            get { return m_AnalysisOptions.WriteRegisteredPointCloud; }

            set {
                m_AnalysisOptions.WriteRegisteredPointCloud = value;
                NotifyPropertyChanged("WriteRegisteredPointCloud");
            }
        }

        public bool WriteProcessingParameters
        {
            get { return m_AnalysisOptions.WriteProcessingParameters; }

            set {
                m_AnalysisOptions.WriteProcessingParameters = value;
                NotifyPropertyChanged("WriteProcessingParameters");
            }
        }


        public bool WriteTimeAlignment
        {
            get { return m_AnalysisOptions.WriteTimeAlignment; }

            set {
                m_AnalysisOptions.WriteTimeAlignment = value;
                NotifyPropertyChanged("WriteTimeAlignment");
            }
        }

        public bool WriteCoarseAlignment
        {
            get { return m_AnalysisOptions.WriteCoarseAlignment; }

            set {
                m_AnalysisOptions.WriteCoarseAlignment = value;
                NotifyPropertyChanged("WriteCoarseAlignment");
            }
        }

        public bool WriteFullAlignment
        {
            get { return m_AnalysisOptions.WriteFullAlignment; }

            set {
                m_AnalysisOptions.WriteFullAlignment = value;
                NotifyPropertyChanged("WriteFullAlignment");
            }
        }

        public bool PlotTimeAlignment
        {
            get { return m_AnalysisOptions.PlotTimeAlignment; }

            set {
                m_AnalysisOptions.PlotTimeAlignment = value;
                NotifyPropertyChanged("PlotTimeAlignment");
            }
        }

        public bool PlotCoarseAlignment
        {
            get { return m_AnalysisOptions.PlotCoarseAlignment; }

            set {
                m_AnalysisOptions.PlotCoarseAlignment = value;
                NotifyPropertyChanged("PlotCoarseAlignment");
            }
        }

        public bool PlotFullAlignment
        {
            get { return m_AnalysisOptions.PlotFullAlignment; }

            set {
                m_AnalysisOptions.PlotFullAlignment = value;
                NotifyPropertyChanged("PlotFullAlignment");
            }
        }

        public bool DisplayParameters
        {
            get { return m_AnalysisOptions.DisplayParameters; }

            set {
                m_AnalysisOptions.DisplayParameters = value;
                NotifyPropertyChanged("DisplayParameters");
            }
        }

        /// <summary>
        /// The Enabled flags have no backing field. File-based flags query the disk on each read
        /// and stage flags follow the alignment options, so the view only sees changes after
        /// NotifySelectorEnablers or UpdateCanProcessOnFileChange raises them.
        /// </summary>
        public bool WriteGPSGyroHeadingEnabled
        {
            get { return File.Exists(GpsTrajFile); }
        }

        public bool WriteZEBDeltaHeadingEnabled
        {
            get { return File.Exists(ZebTrajFile); }
        }

        public bool WriteShiftedGPSXYEnabled
        {
            get { return DoTimeAlignment; }
        }

        public bool WriteTimeAlignedZEBXYEnabled
        {
            get { return DoTimeAlignment; }
        }

        public bool WriteCoarseZEBXYEnabled
        {
            get { return DoCoarseAlignment; }
        }

        public bool WriteFineZEBXYEnabled
        {
            get { return DoFineAlignment; }
        }

        public bool WriteRegisteredPointCloudEnabled
        {
            // The registered cloud needs both the fine stage and an existing point cloud file.
            get { return DoFineAlignment && File.Exists(PointCloudFile); }
        }

        public bool WriteProcessingParametersEnabled
        {
            get { return DoTimeAlignment; }
        }

        public bool WriteTimeAlignmentEnabled
        {
            get { return DoTimeAlignment; }
        }

        public bool WriteCoarseAlignmentEnabled
        {
            get { return DoCoarseAlignment; }
        }

        public bool WriteFullAlignmentEnabled
        {
            get { return DoFineAlignment; }
        }

        public bool PlotTimeAlignmentEnabled
        {
            get { return DoTimeAlignment; }
        }

        public bool PlotCoarseAlignmentEnabled
        {
            get { return DoCoarseAlignment; }
        }

        public bool PlotFullAlignmentEnabled
        {
            get { return DoFineAlignment; }
        }

        public bool DisplayParametersEnabled
        {
            get { return DoTimeAlignment; }
        }

        /// <summary>
        /// Any alignment needs both trajectory files present on disk.
        /// </summary>
        public bool AlignmentEnabled
        {
            get { return File.Exists(ZebTrajFile) && File.Exists(GpsTrajFile); }
        }

        public ZEBLocateAnalyzeViewModel(string messageTitleText, FeatureLicenceHandler licenceHandler,
            GpsSystemCalibrationInfo calibrationInfo, GpsProcessingOptions processingOptions, ICPOptions icpOptions) : base(messageTitleText, licenceHandler, calibrationInfo,
            processingOptions)
        {
            CurrentIcpOptions = icpOptions;
            // Select is lazy, so each enumeration of IntegrationMethods recomputes the
            // descriptions from the enum values.
            IntegrationMethods =
                ((GpsAnalysisOptions.IntegrationType[]) GpsAnalysisOptions.IntegrationType.GetValues(
                    typeof(GpsAnalysisOptions.IntegrationType))).Select((o) => o.Description());
            // Options begin at their type's defaults, which the bound properties then show.
            m_AnalysisOptions = new GpsAnalysisOptions();
        }

        /// <summary>
        /// Raises change notices for every computed Enabled flag except AlignmentEnabled, which is
        /// raised only when files change.
        /// </summary>
        private void NotifySelectorEnablers()
        {
            NotifyPropertyChanged("WriteGPSGyroHeadingEnabled");
            NotifyPropertyChanged("WriteZEBDeltaHeadingEnabled");
            NotifyPropertyChanged("WriteShiftedGPSXYEnabled");
            NotifyPropertyChanged("WriteTimeAlignedZEBXYEnabled");
            NotifyPropertyChanged("WriteCoarseZEBXYEnabled");
            NotifyPropertyChanged("WriteFineZEBXYEnabled");
            NotifyPropertyChanged("WriteRegisteredPointCloudEnabled");
            NotifyPropertyChanged("WriteProcessingParametersEnabled");
            NotifyPropertyChanged("WriteTimeAlignmentEnabled");
            NotifyPropertyChanged("WriteCoarseAlignmentEnabled");
            NotifyPropertyChanged("WriteFullAlignmentEnabled");
            NotifyPropertyChanged("PlotTimeAlignmentEnabled");
            NotifyPropertyChanged("PlotCoarseAlignmentEnabled");
            NotifyPropertyChanged("PlotFullAlignmentEnabled");
            NotifyPropertyChanged("DisplayParametersEnabled");
        }

        /// <summary>
        /// A file change can alter every file-based flag, so CanProcess, the alignment switch and
        /// all selector enablers are refreshed together.
        /// </summary>
        protected override void UpdateCanProcessOnFileChange()
        {
            UpdateCanProcess();
            NotifyPropertyChanged("AlignmentEnabled");
            NotifySelectorEnablers();
        }

        /// <summary>
        /// Processing is allowed when at least one output can be produced: time alignment with both
        /// files present, or either heading/velocity write whose own file exists. For example, a
        /// GPS file alone with WriteGPSGyroHeading on gives true, while both files with every
        /// option off gives false.
        /// </summary>
        private void UpdateCanProcess()
        {
            if ((AlignmentEnabled && DoTimeAlignment) ||
                (File.Exists(GpsTrajFile) && WriteGPSGyroHeading) ||
                (File.Exists(ZebTrajFile) && WriteZEBDeltaHeading)) {
                CanProcess = true;
            } else {
                CanProcess = false;
            }
        }

        protected override void DoProcessing()
        {
            string errorMessage;
            // A failed licence check shows the returned reason and stops before any integrator or
            // UI state is touched.
            if (!m_LicenceHandler.IsLicenceValid(out errorMessage)) {
                m_DialogueService.ShowInformationDialogue(
                     "Cannot process data without valid licence." + System.Environment.NewLine + errorMessage,
                     m_MessageTitleText, DialogueServices.MessageType.Exclamation);
                return;
            }

            // A new integrator is built on each run, so the plots below always read this run's
            // results.
            switch (m_AnalysisOptions.GPSIntegrationMethod) {
                case GpsAnalysisOptions.IntegrationType.WithGyro:
                    m_GpsIntegrator = new GPSWithGyro();
                    break;
                default:
                    m_GpsIntegrator = new GPSNoGyro();
                    break;
            }

            // Initialise runs on the calling thread before the task starts, so an exception here
            // propagates before the busy state is set.
            m_GpsIntegrator.Initialise(ZebTrajFile, GpsTrajFile, PointCloudFile, CurrentCalibration, ProcessingOptions,
                m_AnalysisOptions, CurrentIcpOptions, UpdateProgress, PointCloudFileOut);

            // Busy state: the spinner is shown and browsing and processing are blocked until the
            // continuation restores them.
            SpinnerVisibility = Visibility.Visible;
            CanProcess = false;
            CanBrowse = false;
            ProgressInfo = "Processing...";

            // Processing
            Task<bool>.Factory.StartNew(() => m_GpsIntegrator.IntegrateGPS(out errorMessage))
                .ContinueWith((t) => {
                    // The continuation runs after success or failure; errorMessage is the captured
                    // local that IntegrateGPS filled through its out parameter.
                    SpinnerVisibility = Visibility.Hidden;
                    CanBrowse = true;
                    CanProcess = true;
                    ProgressInfo = "";
                    // IsFaulted is tested first because reading Result on a faulted task would
                    // throw instead of returning.
                    if (!t.IsFaulted && t.Result) {
                        m_DialogueService.ShowInformationDialogue(
                                    $"Processing complete.",
                                    m_MessageTitleText, DialogueServices.MessageType.Information);
                    } else {
                        m_DialogueService.ShowInformationDialogue(
                            "Processing failure: " + (t.IsFaulted ? t.Exception.GetBaseException().Message : errorMessage),
                            m_MessageTitleText, DialogueServices.MessageType.Error);
                        // On failure the method ends here and no plot or parameter window opens.
                        return;
                    }

                    // Return to control allowed
                    CanBrowse = true;
                    CanProcess = true;
                    ProgressInfo = "";

                    // Any plots given?
                    if (m_AnalysisOptions.PlotTimeAlignment && m_GpsIntegrator.TimeAlignedZEB != null) {
                        // Windows are created through the application dispatcher because the
                        // continuation may run off the UI thread, and WPF windows must be built on
                        // it. This plot is skipped when TimeAlignedZEB is null.
                        Application.Current.Dispatcher.Invoke(() => {
                            var w = new GraphsView();
                            var vm = new GraphsViewModel();
                            vm.PlotYLines(new List<IEnumerable<double>> {
                                    m_GpsIntegrator.TimeAlignedGPS,
                                    m_GpsIntegrator.TimeAlignedZEB
                                }, "Time Alignment", new List<string> {"GPS", "ZEB"});
                            w.DataContext = vm;
                            w.Show();
                        });
                    }
                    // Overlays GPS, the time-aligned ZEB track and the coarse result as three XY
                    // series, paired by position in the X and Y lists.
                    if (m_AnalysisOptions.PlotCoarseAlignment) {
                        Application.Current.Dispatcher.Invoke(() => {
                            var w = new GraphsView();
                            var vm = new GraphsViewModel();
                            vm.PlotXYScatter(new List<IEnumerable<double>> {
                                    m_GpsIntegrator.ShiftedGpsX,
                                    m_GpsIntegrator.TimeAlignedZebX,
                                    m_GpsIntegrator.CoarseAlignedZebX,
                                }, new List<IEnumerable<double>> {
                                    m_GpsIntegrator.ShiftedGpsY,
                                    m_GpsIntegrator.TimeAlignedZebY,
                                    m_GpsIntegrator.CoarseAlignedZebY
                                }, "Coarse Alignment", new List<string> {"GPS", "Original", "Coarse"});
                            w.DataContext = vm;
                            w.Show();
                        });
                    }
                    // Compares GPS with the coarse and fine ZEB tracks, using the same X/Y list
                    // pairing.
                    if (m_AnalysisOptions.PlotFullAlignment) {
                        Application.Current.Dispatcher.Invoke(() => {
                            var w = new GraphsView();
                            var vm = new GraphsViewModel();
                            vm.PlotXYScatter(new List<IEnumerable<double>> {
                                    m_GpsIntegrator.ShiftedGpsX,
                                    m_GpsIntegrator.CoarseAlignedZebX,
                                    m_GpsIntegrator.FineAlignedZEBX,
                                }, new List<IEnumerable<double>> {
                                    m_GpsIntegrator.ShiftedGpsY,
                                    m_GpsIntegrator.CoarseAlignedZebY,
                                    m_GpsIntegrator.FineAlignedZEBY
                                }, "Trajectory Alignment", new List<string> {"GPS", "Coarse", "Fine"});
                            w.DataContext = vm;
                            w.Show();
                        });
                    }

                    // Shows the integrator's ProcessingInformation text in its own window.
                    if (m_AnalysisOptions.DisplayParameters) {
                        Application.Current.Dispatcher.Invoke(() => {
                            var w = new TextBoxView();
                            var vm = new TextBoxViewModel("Process Parameters", m_GpsIntegrator.ProcessingInformation);
                            w.DataContext = vm;
                            w.Show();
                        });
                    }
                });
        }
    }
}
