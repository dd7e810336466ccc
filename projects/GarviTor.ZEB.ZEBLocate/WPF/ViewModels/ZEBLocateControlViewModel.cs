/*
 * Runs GPS integration of a ZEB trajectory and point cloud, and plots the accuracy of a GPS
 * trajectory, using the file paths, calibration and options exposed by
 * ZEBLocateControlViewModelBase. DoProcessing checks the licence, initialises the integrator,
 * locks the UI and runs the integration on a background task. That task's continuation reports the
 * result, runs the optional post-processing action, shows a registration plot and unlocks the UI.
 * PlotGpsAccuracy reads trajectory data from the integrator, shows it colour-coded by error in a
 * modal window, and offers to adopt a threshold changed there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GarviTor.Licensing.Utilities;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.DragDrop;
using GarviTor.WPF.LiveCharts.ViewModels;
using GarviTor.WPF.LiveCharts.Views;
using GarviTor.WPF.MVVMComponents;
using GarviTor.ZEB.GPSIntegration.Calibration;
using GarviTor.ZEB.GPSIntegration;

namespace GarviTor.ZEB.ZEBLocate.WPF.ViewModels
{
    public class ZEBLocateControlViewModel : ZEBLocateControlViewModelBase, IFileDragDropTarget
    {
        #region Data

        /// <summary>
        /// Optional; when given, it runs after a successful integration and before the completion
        /// message.
        /// </summary>
        private readonly Action m_PostProcessingAction;
        private DialogueServices m_DialogueService = LocateDialogueServices.LocateDialogues;
        #endregion

        #region Constructors

        public ZEBLocateControlViewModel(string messageTitleText, FeatureLicenceHandler licenceHandler, 
            GpsSystemCalibrationInfo calibrationInfo, GpsProcessingOptions processingOptions, 
            GpsIntegrationBase gpsIntegrator, Action postProcessingAction = null)
            : base(messageTitleText, licenceHandler, calibrationInfo, processingOptions)
        {
            m_GpsIntegrator = gpsIntegrator;
            m_PostProcessingAction = postProcessingAction;
        }

        /// <summary>
        /// CanPlotGps depends on the GPS trajectory file, so its binding must be refreshed whenever
        /// files change.
        /// </summary>
        protected override void UpdateCanProcessOnFileChange()
        {
            base.UpdateCanProcessOnFileChange();
            NotifyPropertyChanged("CanPlotGps");
        }
        #endregion

        #region Properties

        public ICommand PlotGpsAccuracyCommand
        {
            get { return new Command(PlotGpsAccuracy); }
        }

        public bool CanPlotGps
        {
            // False while processing runs, because DoProcessing clears CanBrowse until the task
            // finishes.
            get { return File.Exists(GpsTrajFile) && CanBrowse; }
        }

        #endregion

        #region Private Methods

        private void PlotGpsAccuracy()
        {
            IEnumerable<double> lonValues;
            IEnumerable<double> latValues;
            IEnumerable<double> errorValues;
            string errorMessage;
            var gotData = m_GpsIntegrator.GetGPSTrajectoryData(GpsTrajFile, ProcessingOptions, out lonValues, out latValues, out errorValues, out errorMessage);
            if (gotData)
            {
                ProgressInfo = "";

                var plotWindow = new ColourCodedXYView();
                var viewModel = new ColourCodedXYViewModel();

                // The legend shows minimum, average and maximum error to one decimal; for example,
                // errors 0.4, 1.0 and 2.2 give "Min: 0.4", "Ave: 1.2" and "Max: 2.2".
                viewModel.PlotColouredXYScatter(lonValues, latValues, errorValues, 
                    m_GpsIntegrator.AccuracyColourCoding, GpsErrorThreshold, GpsErrorThresholdMax,
                    "GPS Trajectory Accuracy", "", "", new List<string>{ string.Format("Min: {0:0.0}", errorValues.Min()), string.Format("Ave: {0:0.0}", errorValues.Average()), string.Format("Max: {0:0.0}", errorValues.Max())});

                plotWindow.DataContext = viewModel;
                // The window is modal, so the comparison below sees the threshold the user left in
                // the plot.
                plotWindow.ShowDialog();
                if (viewModel.GpsErrorThreshold != GpsErrorThreshold)
                {
                    if (m_DialogueService.ShowYesNoDialogue(string.Format("Set GPS Accuracy Threshold to {0:0.0}?",
                         viewModel.GpsErrorThreshold), m_MessageTitleText))
                    {
                        GpsErrorThreshold = viewModel.GpsErrorThreshold;
                    }
                }
            }
            else
            {
                ProgressInfo = "";
                m_DialogueService.ShowInformationDialogue("Cannot plot trajectory: " + errorMessage, m_MessageTitleText,
                    DialogueServices.MessageType.Error);
            }
        }
        #endregion

        #region Protected Methods

        protected override void DoProcessing()
        {
            string errorMessage;
            
            // Check licence
            if (!m_LicenceHandler.IsLicenceValid(out errorMessage))
            {
                m_DialogueService.ShowInformationDialogue("Cannot process data without valid licence." +
                    Environment.NewLine + errorMessage, m_MessageTitleText, DialogueServices.MessageType.Warning);
                return;
            }

            // An invalid licence has already returned with nothing changed, so the integrator is
            // set up only for a licensed run.
            m_GpsIntegrator.Initialise(ZebTrajFile, GpsTrajFile, PointCloudFile, CurrentCalibration,
                ProcessingOptions, UpdateProgress, PointCloudFileOut);

            // The UI is locked before the task starts, and the continuation unlocks it on both
            // success and failure.
            SpinnerVisibility = Visibility.Visible;
            CanProcess = false;
            CanBrowse = false;
            NotifyPropertyChanged("CanPlotGps");
            ProgressInfo = "Integrating GPS...";
            // errorMessage is a captured local, so a message set by IntegrateGPS is visible in the
            // continuation. A thrown exception instead faults the task, and its base exception
            // message is reported.
            Task<bool>.Factory.StartNew(() => m_GpsIntegrator.IntegrateGPS(out errorMessage))
                .ContinueWith(t =>
                 {
                     SpinnerVisibility = Visibility.Hidden;
                     if(!t.IsFaulted && t.Result)
                     {
                         if (m_PostProcessingAction != null)
                         {
                             m_PostProcessingAction(); // Reload bits and bobs.
                         }
                         m_DialogueService.ShowInformationDialogue(
                             string.Format("GPS integration complete."), m_MessageTitleText,
                             DialogueServices.MessageType.Information);
                         // The graph window is created through the application dispatcher because
                         // WPF windows must be built on the UI thread, while this continuation may
                         // run on another thread.
                         Application.Current.Dispatcher.Invoke(() =>
                         {                        
                             var plotWindow = new GraphsView();
                             var viewModel = new GraphsViewModel();

                             // Plots the shifted GPS trajectory against the fine-aligned ZEB
                             // trajectory, with the RMS distance between them to three decimals.
                             viewModel.PlotXYScatter(new List<IEnumerable<double>>{m_GpsIntegrator.ShiftedGpsX, m_GpsIntegrator.FineAlignedZEBX}, 
                                 new List<IEnumerable<double>>{m_GpsIntegrator.ShiftedGpsY, m_GpsIntegrator.FineAlignedZEBY}, 
                                 "Trajectory Registration", new List<string>{ " GPS", " ZEB"}, 
                                 "", "", string.Format("RMS Error:\r\n{0:0.000}",
                                 m_GpsIntegrator.RmsDistanceBetweenTrajectories));

                             plotWindow.DataContext = viewModel;
                             plotWindow.Show();
                         });
                     }
                     else
                     {
                         m_DialogueService.ShowInformationDialogue("GPS integration failure: " + (t.IsFaulted ? t.Exception.GetBaseException().Message : errorMessage),
                             m_MessageTitleText, DialogueServices.MessageType.Error);
                     }
                     CanBrowse = true;
                     CanProcess = true;
                     NotifyPropertyChanged("CanPlotGps");
                     ProgressInfo = "";
                 });
        }
        #endregion
    }
}
