/*
 * Coordinates three mutually exclusive tabs (processing, calibration and options) for a licensed
 * application whose concrete subclass supplies the title, the version and the control view model.
 * Every tab change passes through guards. Leaving the calibration tab asks the calibration view
 * model whether its values are usable, then copies its CurrentCalibration into the control view
 * model. Leaving the options tab does the same for processing options. The calibration and options
 * view models are built here, but ZebLocateControlVM must be set by the subclass before any guard
 * that reaches it runs.
 */
using System.Windows;
using System.Windows.Input;
using GarviTor.Licensing.Utilities;
using GarviTor.WPF.MVVMComponents;

namespace GarviTor.ZEB.ZEBLocate.WPF.ViewModels
{
    public abstract class ZEBLocateAppsMainViewModel : ZEBLocateLicensedViewModel
    {
        #region Data

        /// <summary>
        /// Only one of the three flags is meant to be true, and every activate method sets all
        /// three together.
        /// </summary>
        private bool m_ProcessingTabActive;
        private bool m_CalibrationTabActive;
        private bool m_OptionsTabActive;
        #endregion
        #region Constructors

        public ZEBLocateAppsMainViewModel(ApplicationLicenceInfo applicationLicenceInfo, string messageTitleText) 
            : base(applicationLicenceInfo, messageTitleText)
        {
            // The processing tab starts selected, but the calibration view model built below can
            // switch to the calibration tab instead.
            ProcessingTabActive = true;
            CalibrationTabActive = false;
            OptionsTabActive = false;

            ZebLocateOptionsVM = new ZEBLocateOptionsViewModel(MessageTitleText);

            bool enforceCalibrationInput;
            // The out flag reports whether the stored calibration was missing or incomplete, so
            // the user must enter values before doing anything else.
            ZebLocateCalibrationVM = new ZEBLocateCalibrationViewModel(MessageTitleText, out enforceCalibrationInput);
            if (enforceCalibrationInput)
            {
                // OptionsTabActive was set false above, so the options guard passes without
                // touching ZebLocateControlVM, which this constructor never assigns.
                ActivateCalibrationTab();
            }
        }
        #endregion

        #region Properties

        public abstract string ApplicationTitle { get; }
        public abstract string VersionNumber { get; }

        /// <summary>
        /// Supplied by the subclass, it receives the calibration and the options when their tabs
        /// are left.
        /// </summary>
        public ZEBLocateControlViewModelBase ZebLocateControlVM { get; protected set; }
        public ZEBLocateCalibrationViewModel ZebLocateCalibrationVM { get; private set; }

        public ZEBLocateOptionsViewModel ZebLocateOptionsVM { get; private set; }

        /// <summary>
        /// A new Command is built on each read, and it always runs the guarded switch.
        /// </summary>
        public ICommand ActivateProcessingTabCommand
        {
            get { return new Command(ActivateProcessingTab); }
        }

        public ICommand ActivateCalibrationTabCommand
        {
            get { return new Command(ActivateCalibrationTab); }
        }

        public ICommand ActivateOptionsTabCommand
        {
            get { return new Command(ActivateOptionsTab); }
        }

        public bool ProcessingTabActive
        {
            get { return m_ProcessingTabActive; }
            set
            {
                m_ProcessingTabActive = value;
                NotifyPropertyChanged("ProcessingTabActive");
            }
        }

        public bool CalibrationTabActive
        {
            get { return m_CalibrationTabActive; }
            set
            {
                m_CalibrationTabActive = value;
                NotifyPropertyChanged("CalibrationTabActive");
            }
        }

        public bool OptionsTabActive
        {
            get { return m_OptionsTabActive; }
            set
            {
                m_OptionsTabActive = value;
                NotifyPropertyChanged("OptionsTabActive");
            }
        }

        /// <summary>
        /// Visible by default, and subclasses may override it to hide system options.
        /// </summary>
        public virtual Visibility SystemOptionsEnabled
        {
            get { return Visibility.Visible; }
        }
        #endregion

        #region Private Methods

        private void ActivateProcessingTab()
        {
            // Leaving for processing must pass both guards because either the calibration tab or
            // the options tab may be the one shown; the guard for an inactive tab returns true.
            if (CanSwitchFromCalibrationTab() && CanSwitchFromOptionsTab())
            {
                ProcessingTabActive = true;
                CalibrationTabActive = false;
                OptionsTabActive = false;
            }
        }

        private void ActivateCalibrationTab()
        {
            // Only the options guard is checked, so if the calibration tab is already active the
            // flags are simply set again.
            if (CanSwitchFromOptionsTab())
            {
                ProcessingTabActive = false;
                CalibrationTabActive = true;
                OptionsTabActive = false;
            }
        }

        private void ActivateOptionsTab()
        {
            if (CanSwitchFromCalibrationTab())
            {
                // This is tested before the flags change, because afterwards ProcessingTabActive
                // is always false.
                if (ProcessingTabActive)
                {
                    // If transferring from processing tab update Options with currently visible options
                    ZebLocateOptionsVM.UpdateOptionsToGUI();
                }
                ProcessingTabActive = false;
                CalibrationTabActive = false;
                OptionsTabActive = true;
            }
        }

        /// <summary>
        /// Returns true at once when the calibration tab isn't active. Otherwise a refusal from the
        /// calibration view model, possibly after it shows a dialogue, returns false and leaves the
        /// tab flags untouched.
        /// </summary>
        private bool CanSwitchFromCalibrationTab()
        {
            if (CalibrationTabActive)
            {
                if (ZebLocateCalibrationVM.CanSwitchViews())
                {
                    // Pass the calibration on before moving to the new tab
                    ZebLocateControlVM.CurrentCalibration = ZebLocateCalibrationVM.CurrentCalibration;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Mirrors the calibration guard for the options tab, and subclasses may override it to
        /// change what leaving options requires.
        /// </summary>
        protected virtual bool CanSwitchFromOptionsTab()
        {
            if (OptionsTabActive)
            {
                if (ZebLocateOptionsVM.CanSwitchViews())
                {
                    // Pass the options on before moving to the new tab
                    ZebLocateControlVM.ProcessingOptions = ZebLocateOptionsVM.CurrentOptions;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
