/*
 * Holds three view models for the ZEB Locate screens. The base control model collects a ZEB
 * trajectory, a GPS trajectory, and an optional point cloud input and output path. These arrive
 * through browse dialogs, clear commands or a file drop, and every path change recomputes
 * CanProcess. It shares one GpsProcessingOptions object, where a change of GPS type rechecks the
 * chosen GPS file and the threshold, and it leaves the processing itself to subclasses through
 * DoProcessing. The ICP options model edits a clone of the last used options, saves by storing and
 * re-cloning them, and asks before a view switch throws away unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GarviTor.General.Extensions;
using GarviTor.Licensing;
using GarviTor.Licensing.Utilities;
using GarviTor.Revo.DataProcessing;
using GarviTor.Spatial.ICP;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.DragDrop;
using GarviTor.WPF.MVVMComponents;
using GarviTor.ZEB.GPSIntegration;
using GarviTor.ZEB.GPSIntegration.Calibration;
using GarviTor.ZEB.GPSIntegration.GPSTrajectoryHandlers;

namespace GarviTor.ZEB.ZEBLocate.WPF.ViewModels
{
    /// <summary>
    /// Implements IFileDragDropTarget, so files dropped on the view arrive at OnFileDrop.
    /// Subclasses supply the work in DoProcessing and may override the CanProcess rule.
    /// </summary>
    public class ZEBLocateControlViewModelBase : ViewModel, IFileDragDropTarget
    {
        private Visibility m_SpinnerVisibility = Visibility.Hidden;
        private string m_ProgressInfo = "";
        /// <summary>
        /// The ZEB and plain GPS trajectory extensions are both ".txt". A dropped trajectory is
        /// therefore told apart by its content in ValidateFileDrop, not by its extension.
        /// </summary>
        private const string s_TxtTrajectoryFileExtension = ".txt";
        private const string s_ZebTrajectoryFileExtension = ".txt";
        private const string s_GpsTrimbleTrajectoryFileExtension = ".csv";
        /// <summary>
        /// Protected so that subclasses can match the LAS and LAZ extensions as well.
        /// </summary>
        protected const string s_PointCloudLasFileExtension = ".las";
        protected const string s_PointCloudLazFileExtension = ".laz";
        private string m_ZebTrajFile;
        private string m_GpsTrajFile;
        private string m_PointCloudFile;
        private string m_PointCloudFileOut;

        /// <summary>
        /// One dialog is shared by the three browse commands, so each browse method sets DefaultExt
        /// and Filter again before showing it.
        /// </summary>
        private readonly System.Windows.Forms.OpenFileDialog m_OpenFileDialogue = new System.Windows.Forms.OpenFileDialog();
        private readonly DialogueServices m_DialogueService = LocateDialogueServices.LocateDialogues;

        /// <summary>
        /// Each read of a command property returns a new Command instance.
        /// </summary>
        public ICommand BrowseForZebTrajFileCommand { get { return new Command(BrowseForZebTrajFile); } }
        public ICommand BrowseForGpsTrajFileCommand { get { return new Command(BrowseForGpsTrajFile); } }
        public ICommand BrowseForPointCloudFileCommand { get { return new Command(BrowseForPointCloud); } }

        public ICommand ClearZebTrajFileCommand { get { return new Command(ClearZebTrajFile); } }
        public ICommand ClearGpsTrajFileCommand { get { return new Command(ClearGpsTrajFile); } }
        public ICommand ClearPointCloudFileCommand { get { return new Command(ClearPointCloudFile); } }

        public ICommand SetPointCloudFileOutCommand { get { return new Command(SetPointCloudFileOut); } }

        public ICommand ProcessCommand { get { return new Command(DoProcessing); } }
        /// <summary>
        /// ProcessCommand calls this hook, which does nothing unless a subclass overrides it.
        /// </summary>
        protected virtual void DoProcessing() { }

        /// <summary>
        /// Public setter with a protected getter: outside code can supply a calibration but only
        /// this class and subclasses can read it.
        /// </summary>
        public GpsSystemCalibrationInfo CurrentCalibration { protected get; set; }
        protected GpsProcessingOptions m_ProcessingOptions;
        public GpsProcessingOptions ProcessingOptions
        {
            get { return m_ProcessingOptions; }
            set
            {
                // The first assignment, made from the constructor while the field is still null,
                // stores the value without checks. Later assignments dereference the new value, so
                // it must not be null.
                if (m_ProcessingOptions == null) { m_ProcessingOptions = value; }
                else
                {
                    // Remembers the old GPS type so that the checks below run only when the type
                    // really changes.
                    var oldGpsType = m_ProcessingOptions.GpsType;
                    m_ProcessingOptions = value;
                    if (m_ProcessingOptions.GpsType != oldGpsType)
                    {
                        // File selection and thresholds will be invalid
                        string errorMessage;
                        // Rechecks a selected GPS file with the handler for the new type. A file
                        // that fails is cleared through the setter, which also recomputes
                        // CanProcess. The handler's error text is not used.
                        if (!string.IsNullOrEmpty(GpsTrajFile) &&
                            !GpsTrajectoryHandlerFactory.CreateGpsHandler(m_ProcessingOptions.GpsType).IsValidFormat(GpsTrajFile, out errorMessage))
                        {
                            GpsTrajFile = "";
                        }
                        // When the new type makes the stored threshold invalid, the user is told
                        // and the threshold goes back to the type's default. The GpsErrorThreshold
                        // setter then stores the options.
                        if (!m_ProcessingOptions.ThresholdValid)
                        {
                            m_DialogueService.ShowInformationDialogue("GPS Accuracy Threshold now invalid - will be set to default.",
                                                                      m_MessageTitleText);
                            GpsErrorThreshold = m_ProcessingOptions.DefaultGpsThreshold;
                        }
                        // The upper limit shown in the view follows the new GPS type even when the
                        // threshold stayed valid.
                        GpsErrorThresholdMax = m_ProcessingOptions.GpsThresholdMax;
                    }
                }
            }
        }

        public Visibility SpinnerVisibility
        {
            get { return m_SpinnerVisibility; }
            set
            {
                m_SpinnerVisibility = value;
                NotifyPropertyChanged("SpinnerVisibility");
            }
        }
        public string ProgressInfo
        {
            get { return m_ProgressInfo; }
            set
            {
                m_ProgressInfo = value;
                NotifyPropertyChanged("ProgressInfo");
            }
        }
        /// <summary>
        /// The setter is private, so the trajectory path changes only through the browse, clear and
        /// drop paths in this class, and each change refreshes CanProcess.
        /// </summary>
        public string ZebTrajFile
        {
            get { return m_ZebTrajFile; }
            private set
            {
                m_ZebTrajFile = value;
                UpdateCanProcessOnFileChange();
                NotifyPropertyChanged("ZebTrajFile");
            }
        }

        public string GpsTrajFile
        {
            get { return m_GpsTrajFile; }
            private set
            {
                m_GpsTrajFile = value;
                UpdateCanProcessOnFileChange();
                NotifyPropertyChanged("GpsTrajFile");
            }
        }

        public string PointCloudFile
        {
            get { return m_PointCloudFile; }
            private set
            {
                m_PointCloudFile = value;
                UpdateCanProcessOnFileChange();
                NotifyPropertyChanged("PointCloudFile");
            }
        }

        /// <summary>
        /// Reads and writes straight through to the shared processing options. The options are
        /// stored and a notification is raised only when the value differs: setting 2.0 when it is
        /// already 2.0 does nothing.
        /// </summary>
        public double GpsErrorThreshold
        {
            get { return m_ProcessingOptions.GpsErrorThreshold; }
            set
            {
                if (m_ProcessingOptions.GpsErrorThreshold != value)
                {
                    m_ProcessingOptions.GpsErrorThreshold = value;
                    m_ProcessingOptions.StoreOptions();
                    NotifyPropertyChanged("GpsErrorThreshold");
                }
            }
        }

        private double m_GpsErrorThresholdMax;
        public double GpsErrorThresholdMax
        {
            get { return m_GpsErrorThresholdMax; }
            set
            {
                m_GpsErrorThresholdMax = value;
                NotifyPropertyChanged("GpsErrorThresholdMax");
            }
        }

        public string PointCloudFileOut
        {
            get { return m_PointCloudFileOut; }
            private set
            {
                m_PointCloudFileOut = value;
                UpdateCanProcessOnFileChange();
                NotifyPropertyChanged("PointCloudFileOut");
            }
        }

        private bool m_CanBrowse;
        /// <summary>
        /// Set to true by the constructor; nothing in this class clears it, so subclasses can use
        /// it to lock the browse controls.
        /// </summary>
        public bool CanBrowse
        {
            get { return m_CanBrowse; }
            set
            {
                m_CanBrowse = value;
                NotifyPropertyChanged("CanBrowse");
            }
        }

        private bool m_CanProcess;

        public bool CanProcess
        {
            get { return m_CanProcess; }
            set
            {
                m_CanProcess = value;
                NotifyPropertyChanged("CanProcess");
            }
        }

        protected readonly string m_MessageTitleText;
        protected FeatureLicenceHandler m_LicenceHandler;
        protected GpsIntegrationBase m_GpsIntegrator;

        /// <summary>
        /// Order matters here. ProcessingOptions must be set before GpsErrorThresholdMax reads
        /// m_ProcessingOptions. Because the first assignment skips the GPS type checks, the maximum
        /// is copied here explicitly. CanProcess starts false because no files are chosen yet.
        /// </summary>
        public ZEBLocateControlViewModelBase(string messageTitleText,
                                             FeatureLicenceHandler licenceHandler,
                                             GpsSystemCalibrationInfo calibrationInfo,
                                             GpsProcessingOptions processingOptions)
        {
            m_MessageTitleText = messageTitleText;
            m_LicenceHandler = licenceHandler;

            CurrentCalibration = calibrationInfo;
            ProcessingOptions = processingOptions;
            GpsErrorThresholdMax = m_ProcessingOptions.GpsThresholdMax;

            CanBrowse = true;
            CanProcess = false;
        }

        /// <summary>
        /// Both trajectories must exist on disk. With no point cloud chosen that is enough. Once a
        /// point cloud is chosen, it must also exist and an output path must be set; the output is
        /// only checked for being non-empty, since it is a save target. Example: both trajectories
        /// exist and "a.las" exists, but no output is set, so the result is false. File.Exists
        /// returns false for null or empty paths, so cleared paths count as missing.
        /// </summary>
        protected virtual void UpdateCanProcessOnFileChange()
        {
            if (string.IsNullOrEmpty(PointCloudFile))
            {
                // No point cloud files - can process if both trajectories selected
                CanProcess = System.IO.File.Exists(m_ZebTrajFile) && System.IO.File.Exists(m_GpsTrajFile);
            }
            else
            {
                // All files must be selected, including PointCloudFileOut
                CanProcess = System.IO.File.Exists(m_ZebTrajFile) && System.IO.File.Exists(m_GpsTrajFile) &&
                            System.IO.File.Exists(m_PointCloudFile) && !string.IsNullOrEmpty(m_PointCloudFileOut);
            }
        }

        private void BrowseForZebTrajFile()
        {
            // Substring(1) turns ".txt" into "txt", the form DefaultExt expects.
            m_OpenFileDialogue.DefaultExt = s_ZebTrajectoryFileExtension.Substring(1); // Drop first char
            m_OpenFileDialogue.Filter = String.Format("TXT Files (*{0})|*{0}|All Files (*.*)|*.*", s_ZebTrajectoryFileExtension);

            // Cancelling the dialog leaves the current path as it was.
            if (m_OpenFileDialogue.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                ZebTrajFile = m_OpenFileDialogue.FileName;
        }

        private void BrowseForGpsTrajFile()
        {
            m_OpenFileDialogue.DefaultExt = s_TxtTrajectoryFileExtension.Substring(1); // Drop first char
            // The filter lists TXT first, then Trimble-style CSV, then all files.
            m_OpenFileDialogue.Filter = String.Format("TXT Files (*{0})|*{0}|CSV Files (*{1})|*{1}|All Files (*.*)|*.*",
                                                        s_TxtTrajectoryFileExtension,
                                                        s_GpsTrimbleTrajectoryFileExtension);

            if (m_OpenFileDialogue.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                GpsTrajFile = m_OpenFileDialogue.FileName;
        }

        private void BrowseForPointCloud()
        {
            m_OpenFileDialogue.DefaultExt = s_PointCloudLasFileExtension.Substring(1); // Drop first char
            m_OpenFileDialogue.Filter = string.Format("LAS Files (*{0})|*{0}|LAZ Files (*{1})|*{1}|All Files (*.*)|*.*", s_PointCloudLasFileExtension,
                                                      s_PointCloudLazFileExtension);

            if (m_OpenFileDialogue.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                PointCloudFile = m_OpenFileDialogue.FileName;
        }

        /// <summary>
        /// Clearing sets an empty string rather than null. That still counts as missing in
        /// UpdateCanProcessOnFileChange and the SetPointCloudFileOut directory choice.
        /// </summary>
        private void ClearZebTrajFile()
        {
            ZebTrajFile = "";
        }

        private void ClearGpsTrajFile()
        {
            GpsTrajFile = "";
        }

        private void ClearPointCloudFile()
        {
            PointCloudFile = "";
        }

        /// <summary>
        /// Opens a save dialog for the output cloud. The output type comes from the chosen
        /// extension and is stored in the processing options.
        /// </summary>
        private void SetPointCloudFileOut()
        {
            var saveFileDialog = new System.Windows.Forms.SaveFileDialog
                                 {
                                     Filter = string.Format("LAZ Files (*{0})|*{0}|LAS Files (*{1})|*{1}", s_PointCloudLazFileExtension,
                                                            s_PointCloudLasFileExtension),
                                     OverwritePrompt = true
                                 };
            // FilterIndex is 1-based and follows the filter order: LAZ is 1 and LAS is 2. Any
            // other cloud type keeps the dialog's default index.
            if (ProcessingOptions.CloudFileType == PointCloudFileType.LAS) { saveFileDialog.FilterIndex = 2; }
            else if (ProcessingOptions.CloudFileType == PointCloudFileType.LAZ) { saveFileDialog.FilterIndex = 1; }
            // The starting folder is taken from the first path that is set, in the order point
            // cloud, then ZEB trajectory, then GPS trajectory.
            if (string.IsNullOrEmpty(saveFileDialog.InitialDirectory))
            {
                if (!string.IsNullOrEmpty(PointCloudFile)) { saveFileDialog.InitialDirectory = Path.GetDirectoryName(PointCloudFile); }
                else if (!string.IsNullOrEmpty(ZebTrajFile)) { saveFileDialog.InitialDirectory = Path.GetDirectoryName(ZebTrajFile); }
                else if (!string.IsNullOrEmpty(GpsTrajFile)) { saveFileDialog.InitialDirectory = Path.GetDirectoryName(GpsTrajFile); }
            }

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PointCloudFileOut = saveFileDialog.FileName;
                // The string comparison is ordinal and case-sensitive, so only an exact ".las"
                // gives LAS. Anything else, ".LAS" included, gives LAZ. The choice is then stored
                // so the next dialog starts on the same type.
                if (Path.GetExtension(PointCloudFileOut) == s_PointCloudLasFileExtension) { ProcessingOptions.CloudFileType = PointCloudFileType.LAS; }
                else { ProcessingOptions.CloudFileType = PointCloudFileType.LAZ; }
                ProcessingOptions.StoreOptions();
            }
        }

        /// <summary>
        /// Lets subclasses report progress through the bound ProgressInfo property.
        /// </summary>
        protected void UpdateProgress(string progress)
        {
            ProgressInfo = progress;
        }

        /// <summary>
        /// The whole drop is checked before anything changes, so a drop with one bad file leaves
        /// every path as it was. After that, only the kinds found in the drop overwrite their
        /// paths: dropping just a GPS file keeps the current ZEB trajectory and point cloud.
        /// </summary>
        public void OnFileDrop(object sender, string[] filePaths)
        {
            string zebTrajFilePath, gpsTrajFilePath, pointCloudFilePath, errorMessage;
            if (!ValidateFileDrop(filePaths, out zebTrajFilePath, out gpsTrajFilePath, out pointCloudFilePath, out errorMessage))
            {
                m_DialogueService.ShowInformationDialogue(errorMessage, m_MessageTitleText, DialogueServices.MessageType.Warning);
                return;
            }

            // Valid - update file paths
            if (!string.IsNullOrEmpty(pointCloudFilePath)) { PointCloudFile = pointCloudFilePath; }
            if (!string.IsNullOrEmpty(zebTrajFilePath)) { ZebTrajFile = zebTrajFilePath; }
            if (!string.IsNullOrEmpty(gpsTrajFilePath)) { GpsTrajFile = gpsTrajFilePath; }
        }

        /// <summary>
        /// Sorts each dropped file into one of three kinds. A LAS or LAZ extension means point
        /// cloud; otherwise a valid ZEB trajectory; otherwise a valid GPS file for the current GPS
        /// type; anything else fails. The check order matters, because a file that passes both
        /// trajectory checks counts as ZEB. Example: "a.laz", a ZEB "t.txt" and a valid "g.csv"
        /// fill all three outputs, while two ".las" files fail as multiple point clouds. An empty
        /// array returns true with all outputs empty.
        /// </summary>
        public bool ValidateFileDrop(string[] filePaths, out string newZebTrajFile, out string newGpsTrajFile, out string newPointCloudFile, out string errorMessage)
        {
            newZebTrajFile = "";
            newGpsTrajFile = "";
            newPointCloudFile = "";
            errorMessage = "";

            // Check we have a selection of valid files before updating the control
            if (filePaths.Length > 3)
            {
                errorMessage = "Trying to drop too many files.";
                return false;
            }

            foreach (var filePath in filePaths)
            {
                var fileExt = Path.GetExtension(filePath);
                // The handler depends on the current GpsType, so the same file can be accepted or
                // rejected depending on the selected GPS system.
                var gpsTrajHandler = GpsTrajectoryHandlerFactory.CreateGpsHandler(ProcessingOptions.GpsType);
                // The extension match is case-sensitive, so "x.LAS" is not taken as a cloud and
                // goes on to the trajectory content checks.
                if ((fileExt == s_PointCloudLasFileExtension 
                        ||fileExt ==  s_PointCloudLazFileExtension))
                {
                    if (!string.IsNullOrEmpty(newPointCloudFile))
                    {
                        errorMessage = "Multiple point cloud files selected.";
                        return false;
                    }
                    newPointCloudFile = filePath;
                    continue;
                }

                string formatError;
                if (RevoTrajectoryPoint.IsAValidTrajectoryFile(filePath, out formatError))
                {
                    if (!string.IsNullOrEmpty(newZebTrajFile))
                    {
                        errorMessage = "Multiple ZEB trajectory files selected.";
                        return false;
                    }
                    newZebTrajFile = filePath;
                    continue;
                }

                if (gpsTrajHandler.IsValidFormat(filePath, out formatError))
                {
                    if (!string.IsNullOrEmpty(newGpsTrajFile))
                    {
                        errorMessage = "Multiple GPS trajectory files selected.";
                        return false;
                    }
                    newGpsTrajFile = filePath;
                    continue;
                }

                errorMessage = String.Format("Invalid file {0}.", Path.GetFileName(filePath));
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The bound properties edit a working copy, m_EditingIcpOptions, while CurrentOptions keeps
    /// the last saved state. Comparing the two is how unsaved changes are detected.
    /// </summary>
    public class ZEBLocateICPOptionsViewModel : ViewModel
    {
        public ICommand SaveOptionsCommand { get { return new Command(SaveOptions); } }
        private readonly DialogueServices m_DialogueService = LocateDialogueServices.LocateDialogues;

        public ICPOptions CurrentOptions { get; private set; }
        private ICPOptions m_EditingIcpOptions;
        private readonly string m_MessageTitleText;

        public int MaxIterations
        {
            get { return m_EditingIcpOptions.MaxIterations; }
            set
            {
                m_EditingIcpOptions.MaxIterations = value;
                NotifyPropertyChanged("MaxIterations");
            }

        }

        public double FitnessEpsilon
        {
            get { return m_EditingIcpOptions.FitnessEpsilon; }
            set
            {
                m_EditingIcpOptions.FitnessEpsilon = value;
                NotifyPropertyChanged("FitnessEpsilon");
            }
        }

        /// <summary>
        /// Exposes the options' TranslationEpsilon under the name TransformationEpsilon, which is
        /// the name the view binds to and the notification uses.
        /// </summary>
        public double TransformationEpsilon
        {
            get { return m_EditingIcpOptions.TranslationEpsilon; }
            set
            {
                m_EditingIcpOptions.TranslationEpsilon = value;
                NotifyPropertyChanged("TransformationEpsilon");
            }
        }

        public double RotationEpsilon
        {
            get { return m_EditingIcpOptions.RotationEpsilon; }
            set
            {
                m_EditingIcpOptions.RotationEpsilon = value;
                NotifyPropertyChanged("RotationEpsilon");
            }
        }

        public double MaxCorrespondenceDistance
        {
            get { return m_EditingIcpOptions.MaxCorrespondenceDistance; }
            set
            {
                m_EditingIcpOptions.MaxCorrespondenceDistance = value;
                NotifyPropertyChanged("MaxCorrespondenceDistance");
            }
        }

        /// <summary>
        /// The estimation type appears in the view as its description text. The local starts as
        /// SVD and is passed by ref for the lookup to overwrite.
        /// </summary>
        public string SelectedEstimationMethod
        {
            get { return (m_EditingIcpOptions.TransformationEstimation).Description(); }
            set
            {
                EstimationType est = EstimationType.SVD;
                value.EnumValueFromDescription(ref est);
                m_EditingIcpOptions.TransformationEstimation = est;
                NotifyPropertyChanged("SelectedEstimationMethod");
            }
        }

        public IEnumerable<string> EstimationMethods { get; private set; }

        public ZEBLocateICPOptionsViewModel(string messageTitleText)
        {
            m_MessageTitleText = messageTitleText;
            // Lists the description text of every EstimationType value, in enum order. Select is
            // deferred, so the list is rebuilt each time it is enumerated.
            EstimationMethods = ((EstimationType[])Enum.GetValues(typeof(EstimationType)))
                                .Select(o => o.Description());
            // A temporary ICPOptions is used only to load the last used options. The working copy
            // is then a clone, so edits never touch CurrentOptions until they are saved.
            m_EditingIcpOptions = new ICPOptions(messageTitleText);
            CurrentOptions = m_EditingIcpOptions.GetLastUsedICPOptions();
            m_EditingIcpOptions = (ICPOptions)CurrentOptions.Clone();
        }

        /// <summary>
        /// Returns true when nothing has changed, or when the user agrees to discard; discarding
        /// restores the working copy from CurrentOptions. If the user declines, it returns false
        /// and the edits stay.
        /// </summary>
        public bool CanSwitchViews()
        {
            if (!CurrentOptions.Equals(m_EditingIcpOptions))
            {
                if (m_DialogueService.ShowYesNoDialogue("Changes have not been saved - discard?", m_MessageTitleText))
                {
                    UpdateStitcherOptionsToGUI();
                    return true;
                }
            }
            else
            { return true; }
            return false;
        }

        /// <summary>
        /// Stores the working copy and then keeps a clone of it as CurrentOptions, so later edits
        /// show up as unsaved again.
        /// </summary>
        private void SaveOptions()
        {
            m_EditingIcpOptions.StoreICPOptions();
            CurrentOptions = (ICPOptions)m_EditingIcpOptions.Clone();
        }

        /// <summary>
        /// Replaces the working copy with a fresh clone and raises a notification for every bound
        /// property, so the view reloads the saved values.
        /// </summary>
        private void UpdateStitcherOptionsToGUI()
        {
            m_EditingIcpOptions = (ICPOptions)CurrentOptions.Clone();
            NotifyPropertyChanged("SelectedEstimationMethod");
            NotifyPropertyChanged("MaxIterations");
            NotifyPropertyChanged("FitnessEpsilon");
            NotifyPropertyChanged("TransformationEpsilon");
            NotifyPropertyChanged("RotationEpsilon");
            NotifyPropertyChanged("MaxCorrespondenceDistance");
        }
    }

    /// <summary>
    /// Passes ZEBLocateWPFInfo.MessageButtonStyle to the licensed base, so licence messages use
    /// this application's button style.
    /// </summary>
    public abstract class ZEBLocateLicensedViewModel : Licensing.Utilities.LicensedViewModel
    {
        public ZEBLocateLicensedViewModel(ApplicationLicenceInfo applicationLicenceInfo, string messageTitleText) :
            base(applicationLicenceInfo, messageTitleText, ZEBLocateWPFInfo.MessageButtonStyle) { }
    }
}
