/*
 * Lets the user view, edit, load and save the lever-arm values of a GPS system calibration. It
 * keeps two objects: CurrentCalibration, the calibration in use, and m_EditingCalibrationInfo, a
 * copy that the bound LeverArm properties edit. Saving copies the edits back into
 * CurrentCalibration, and loading rebuilds the working copy from CurrentCalibration. In normal
 * mode the constructor loads the last used calibration, falls back to factory defaults, and may
 * prompt the user to copy a defaults file or enter values, reporting through an out flag whether
 * input is required. In FileMaker mode the view model only edits a blank calibration and writes it
 * to a file chosen in a save dialogue.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using WForms = System.Windows.Forms;
using GarviTor.Utilities.FileHandling;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;
using GarviTor.ZEB.GPSIntegration.Calibration;

namespace GarviTor.ZEB.ZEBLocate.WPF.ViewModels
{
    public class ZEBLocateCalibrationViewModel : ViewModel
    {
        #region Data

        /// <summary>
        /// Working copy bound to the LeverArm properties; CanSwitchViews compares it with
        /// CurrentCalibration to detect unsaved edits.
        /// </summary>
        private GpsSystemCalibrationInfo m_EditingCalibrationInfo;
        /// <summary>
        /// The factory-file load and the open-calibration command share this one dialogue, so an
        /// InitialDirectory set to a USB drive stays in effect for later opens.
        /// </summary>
        private WForms.OpenFileDialog m_OpenFileDialogue = new WForms.OpenFileDialog();
        /// <summary>
        /// Only created in FileMaker mode, and SaveFileMakerFile, its only user, runs only in that
        /// mode.
        /// </summary>
        private WForms.SaveFileDialog m_SaveFileDialogue;
        private DialogueServices m_DialogueService = LocateDialogueServices.LocateDialogues;
        private string m_MessageTitleText;
        /// <summary>
        /// Set when no usable defaults exist and the user must enter them. The next save then
        /// stores the factory defaults instead of asking for a name, and NotDefiningDefault exposes
        /// the inverse of this flag.
        /// </summary>
        private bool m_DefiningDefaults;
        private string m_CurrentCalibrationName;
        private List<string> m_AvailableCalibrations;
        #endregion

        #region Constructors

        public ZEBLocateCalibrationViewModel(string messageTitleText, out bool enforceCalibrationInput)
        {
            m_MessageTitleText = messageTitleText;
            // FileMakerMode must be set before InitialiseFileDialogues, which reads it to decide
            // whether to build the save dialogue.
            FileMakerMode = false;
            
            InitialiseFileDialogues();

            GpsSystemCalibrationInfo.LoadStatus lastLoadedStatus;
            GpsSystemCalibrationInfo.LoadStatus defaultsLoadedStatus;
            string lastLoadedName;
            CurrentCalibration =
                GpsSystemCalibrationInfo.GetCurrentCalibrationInfo(m_MessageTitleText,
                    out lastLoadedStatus, out defaultsLoadedStatus, out lastLoadedName);
            m_CurrentCalibrationName = lastLoadedName;
            // CheckCalibrationLoad may replace CurrentCalibration with freshly copied factory
            // defaults, so the working copy is taken only afterwards.
            CheckCalibrationLoad(lastLoadedStatus, defaultsLoadedStatus, out enforceCalibrationInput);

            AvailableCalibrations = GpsSystemCalibrationInfo.AvailableCalibrations(m_MessageTitleText);
            // A separate copy rather than the same instance, so edits stay apart from
            // CurrentCalibration until saved.
            m_EditingCalibrationInfo = new GpsSystemCalibrationInfo(CurrentCalibration);
        }

        /// <summary>
        /// For the FileMaker, just allow entry and saving of a new calibration.
        /// </summary>
        public ZEBLocateCalibrationViewModel(string messageTitleText)
        {
            m_MessageTitleText = messageTitleText;
            FileMakerMode = true;
            InitialiseFileDialogues();

            // In this mode CurrentCalibration and AvailableCalibrations are left unset, and only
            // the working copy is used.
            m_EditingCalibrationInfo = new GpsSystemCalibrationInfo();
        }

        private void InitialiseFileDialogues()
        {
            m_OpenFileDialogue.Filter = "XML Files (*.xml)|*.xml";
            m_OpenFileDialogue.DefaultExt = "xml";
            if (FileMakerMode)
            {
                m_SaveFileDialogue = new WForms.SaveFileDialog
                                     {
                                         Filter = m_OpenFileDialogue.Filter, 
                                         DefaultExt = m_OpenFileDialogue.DefaultExt, 
                                         FileName = "Factory Defaults.xml", 
                                         OverwritePrompt = true
                                     };
            }
        }

        private void CheckCalibrationLoad(GpsSystemCalibrationInfo.LoadStatus lastLoadedStatus, 
            GpsSystemCalibrationInfo.LoadStatus defaultLoadedStatus, out bool enforceCalibrationInput)
        {
            // Starts false, so a fully loaded last calibration, or fully loaded defaults, require
            // no input.
            enforceCalibrationInput = false;

            // The good case - all parameters defined
            if (lastLoadedStatus == GpsSystemCalibrationInfo.LoadStatus.FullyLoaded)
            {
                return;
            }
            // A partly loaded last calibration is kept for completion, and the defaults status is
            // not consulted.
            if (lastLoadedStatus == GpsSystemCalibrationInfo.LoadStatus.PartlyLoaded)
            {
                 m_DialogueService.ShowInformationDialogue(
                            "Last used calibration not fully loaded." + Environment.NewLine +
                            "Please enter calibration information.",
                            m_MessageTitleText, DialogueServices.MessageType.Information);
                 enforceCalibrationInput = true;
                 return;
            }

            // Stays empty for any other status, and the defaults messages below are then shown
            // without a prefix.
            string prefixMessage = "";
            switch (lastLoadedStatus)
            {
                case GpsSystemCalibrationInfo.LoadStatus.DoesntExist:
                    prefixMessage = "Previous calibration not found";
                    break;

                case GpsSystemCalibrationInfo.LoadStatus.DidntLoad:
                    prefixMessage = "Previous calibration wouldn't load";
                    break;
            }


            // Prompt for defaults, or additional parameters if calibrbation loaded but some parameters undefined
            switch (defaultLoadedStatus)
            {
                // When the defaults loaded fully, no case matches and enforceCalibrationInput
                // stays false.
                case GpsSystemCalibrationInfo.LoadStatus.DoesntExist:
                    {
                        string message = string.IsNullOrEmpty(prefixMessage) ? "Factory defaults don't exist - copy file?" :
                            string.Format("{0} and factory defaults don't exist - copy file?", prefixMessage);
                        RequestDefaultsLoadOrEntry(message, out enforceCalibrationInput);
                        break;
                    }
                case GpsSystemCalibrationInfo.LoadStatus.DidntLoad:
                    {
                        // Example: a last status of DoesntExist combined with this case gives
                        // "Previous calibration not found and factory defaults wouldn't load -
                        // copy file?".
                        string message = string.IsNullOrEmpty(prefixMessage) ? "Factory defaults wouldn't load - copy file?" :
                                     string.Format("{0} and factory defaults wouldn't load - copy file?", prefixMessage);
                        RequestDefaultsLoadOrEntry(message, out enforceCalibrationInput);
                        break;
                    }
                case GpsSystemCalibrationInfo.LoadStatus.PartlyLoaded:
                    {
                        // We have some defaults loaded, just request additional parameters
                        m_DialogueService.ShowInformationDialogue("Factory defaults loaded but some data missing." +
                            Environment.NewLine + "Please enter calibration information.",
                            m_MessageTitleText, DialogueServices.MessageType.Information);
                        enforceCalibrationInput = true;
                        // The user must now define defaults, so the next save stores them as the
                        // factory defaults.
                        m_DefiningDefaults = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// Declining the copy prompt, cancelling the file dialogue or a failed copy all fall
        /// through to the final message and force input while defining defaults.
        /// </summary>
        private void RequestDefaultsLoadOrEntry(string message, out bool enforceCalibrationInput)
        {
            enforceCalibrationInput = false;
            // Stays empty unless CopyFactoryFile reports an error, so declining the prompt shows
            // just "Factory defaults not loaded.".
            string errorMessage = "";
            if (m_DialogueService.ShowYesNoDialogue(message, m_MessageTitleText)) 
            {
                if (LoadFactoryFile(out errorMessage))
                {
                    // LoadFactoryFile has already made the copied defaults the current
                    // calibration, but an incomplete file still needs its missing values entered.
                    if (!CurrentCalibration.IsFullyDefined)
                    {
                        // We have some defaults loaded, just request additional parameters
                        m_DialogueService.ShowInformationDialogue("Factory defaults loaded but some data missing." +
                                                                  Environment.NewLine +
                                                                  "Please enter calibration information.",
                            m_MessageTitleText, DialogueServices.MessageType.Information);
                        enforceCalibrationInput = true;
                        m_DefiningDefaults = true;
                    }
                    // Successfully loaded defaults, all good.
                    return;
                }
            }
            
            // We haven't loaded defaults - display failure message and prompt for parameter entry
            m_DialogueService.ShowInformationDialogue("Factory defaults not loaded" + 
                (string.IsNullOrEmpty(errorMessage) ? "": " (" + errorMessage + ")") + "."
                + Environment.NewLine + "Please enter calibration information.",
                m_MessageTitleText, DialogueServices.MessageType.Information);
            enforceCalibrationInput = true;
            m_DefiningDefaults = true;
        }

        /// <summary>
        /// Select factory file, starting on the first USB drive if there is one.
        /// </summary>
        private bool LoadFactoryFile(out string errorMessage)
        {
            errorMessage = "";
            // Only the first USB device found is used as the starting folder; with none, the
            // dialogue keeps whatever folder it had.
            List<string> usbDeviceList = DriveInformation.GetUsbDevices();
            if (usbDeviceList.Count > 0)
            {
                m_OpenFileDialogue.InitialDirectory = usbDeviceList[0];
            }
            var result = m_OpenFileDialogue.ShowDialog();
            if (result == WForms.DialogResult.OK)
            {
                // After a successful copy the defaults are read back through
                // GetDefaultCalibrationInfo and become the current calibration.
                if (GpsSystemCalibrationInfo.CopyFactoryFile(m_MessageTitleText, m_OpenFileDialogue.FileName, out errorMessage))
                {
                    CurrentCalibration = GpsSystemCalibrationInfo.GetDefaultCalibrationInfo(m_MessageTitleText);
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Commands

        public ICommand OpenCalibrationInfoCommand
        {
           get { return new Command(OpenCalibrationInfo); }
        }

        public ICommand SaveCalibrationInfoCommand
        {
            get { return new Command(SaveCalibrationInfo); }
        }
        #endregion

        #region Properties

        public GpsSystemCalibrationInfo CurrentCalibration { get; private set; }

        public string LeverArmX
        {
            // An undefined value shows as an empty box.
            get { return CalibrationInfoDisplayValue(m_EditingCalibrationInfo.LeverArmX); }
            set
            {
                double parsedValue;
                // Text is parsed with the current culture. Text that doesn't parse, including an
                // empty box, leaves the stored value unchanged, so a defined value can't be
                // cleared here. Both notifications are raised either way, the second because
                // saving depends on the working copy being fully defined.
                if (double.TryParse(value, out parsedValue))
                {
                    m_EditingCalibrationInfo.LeverArmX = parsedValue;
                }
                NotifyPropertyChanged("LeverArmX");
                NotifyPropertyChanged("CanSaveCalibrationInfo");
            }
        }

        public string LeverArmY
        {
            get { return CalibrationInfoDisplayValue(m_EditingCalibrationInfo.LeverArmY); }
            set
            {
                double parsedValue;
                if (double.TryParse(value, out parsedValue))
                {
                    m_EditingCalibrationInfo.LeverArmY = parsedValue;
                }
                NotifyPropertyChanged("LeverArmY");
                NotifyPropertyChanged("CanSaveCalibrationInfo");
            }
        }

        public string LeverArmZ
        {
            get { return CalibrationInfoDisplayValue(m_EditingCalibrationInfo.LeverArmZ); }
            set
            {
                double parsedValue;
                if (double.TryParse(value, out parsedValue))
                {
                    m_EditingCalibrationInfo.LeverArmZ = parsedValue;
                }
                NotifyPropertyChanged("LeverArmZ");
                NotifyPropertyChanged("CanSaveCalibrationInfo");
            }
        }

        /// <summary>
        /// Reads the working copy, not CurrentCalibration, so it becomes true as soon as the edited
        /// values are fully defined.
        /// </summary>
        public bool CanSaveCalibrationInfo
        {
            get
            {
                return m_EditingCalibrationInfo.IsFullyDefined; 
            }
        }

        public bool NotDefiningDefault
        {
            get { return !m_DefiningDefaults; }
        }

        public string CurrentCalibrationName
        {
            get { return m_CurrentCalibrationName; }
            set
            {
                // Assigning the current name again does nothing, so no reload happens.
                if (m_CurrentCalibrationName != value)
                {
                    // A failed load shows a warning and keeps the old name without raising a
                    // notification.
                    if (LoadCalibrationInfo(m_MessageTitleText, value))
                    {
                        // If loaded successfully, only store
                        m_CurrentCalibrationName = value;
                        AvailableCalibrations = GpsSystemCalibrationInfo.AvailableCalibrations(m_MessageTitleText);
                        NotifyPropertyChanged("CurrentCalibrationName");
                    }
                }
            }
        }

        public List<string> AvailableCalibrations
        {
            get { return m_AvailableCalibrations; }
            private set
            {
                m_AvailableCalibrations = value;
                NotifyPropertyChanged("AvailableCalibrations");
            }
        }

        public bool FileMakerMode { get; private set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Example: 0.25 gives "0.25", formatted with the current culture, and null gives an empty
        /// string.
        /// </summary>
        private string CalibrationInfoDisplayValue(double? parameter)
        {
            if (parameter.HasValue)
            {
                return parameter.Value.ToString();
            }
            return "";
        }

        /// <summary>
        /// Outside FileMaker mode, a save either writes the factory defaults (while defining them)
        /// or stores a named calibration chosen in a text dialogue, and then makes a copy of the
        /// edits the current calibration. Cancelling the name dialogue, or declining to overwrite
        /// the defaults, returns before CurrentCalibration changes.
        /// </summary>
        private void SaveCalibrationInfo()
        {
            // In filemaker mode save the file using the file dialogue function
            if (FileMakerMode)
            {
                SaveFileMakerFile();
                return;
            }

            if (m_EditingCalibrationInfo.IsFullyDefined)
            {
                // If we are defining defaults, there is only one choice
                if (m_DefiningDefaults)
                {
                    m_EditingCalibrationInfo.StoreDefaultCalibration(m_MessageTitleText);
                    // Clearing the flag makes later saves ask for a name again, and the
                    // notification updates bindings on NotDefiningDefault.
                    m_DefiningDefaults = false;
                    NotifyPropertyChanged("NotDefiningDefault");
                    AvailableCalibrations = GpsSystemCalibrationInfo.AvailableCalibrations(m_MessageTitleText);
                }
                else
                {
                    string calibrationName;
                    if (m_DialogueService.ShowTextInputDialogue("Overwrite current or enter a new name.",
                        m_MessageTitleText, m_CurrentCalibrationName, out calibrationName))
                    {
                        // Saving under the defaults name needs an extra confirmation, and
                        // answering no abandons the save with nothing stored.
                        if (GpsSystemCalibrationInfo.IsDefaultName(calibrationName) && !m_DialogueService.ShowYesNoDialogue("Are you sure you want to overwrite the factory defaults?", 
                            m_MessageTitleText))
                        {
                            return;
                        }
                        m_EditingCalibrationInfo.StoreNondefaultCalibration(m_MessageTitleText, calibrationName);

                        // If the name differs, this setter reloads the just-stored calibration by
                        // name, records it as last used and rebuilds the working copy. If the name
                        // is unchanged, the setter does nothing and the assignment below alone
                        // updates CurrentCalibration.
                        CurrentCalibrationName = calibrationName;
                        AvailableCalibrations = GpsSystemCalibrationInfo.AvailableCalibrations(m_MessageTitleText);
                    }
                    else
                    {
                        return;
                    }
                }
                // Runs after both branches, giving CurrentCalibration its own copy so that later
                // edits to the working copy don't alter it.
                CurrentCalibration = new GpsSystemCalibrationInfo(m_EditingCalibrationInfo);
            }
            else
            {
                m_DialogueService.ShowInformationDialogue("All parameters must be defined.", m_MessageTitleText, DialogueServices.MessageType.Warning);
            }
        }

        private void SaveFileMakerFile()
        {
            // With undefined values the save is skipped and no warning is shown in this mode.
            if (m_EditingCalibrationInfo.IsFullyDefined)
            {
                if (m_SaveFileDialogue.ShowDialog() == WForms.DialogResult.OK)
                {
                    m_EditingCalibrationInfo.StoreCalibration(m_SaveFileDialogue.FileName);
                }
            }
        }

        /// <summary>
        /// An opened file replaces CurrentCalibration only if it reads and is fully defined. It
        /// isn't stored or recorded as last used, and CurrentCalibrationName stays as it was.
        /// </summary>
        private void OpenCalibrationInfo()
        {
            if (m_OpenFileDialogue.ShowDialog() == WForms.DialogResult.OK)
            {
                var loadedCalibration = GpsSystemCalibrationInfo.ReadCalibraton(m_OpenFileDialogue.FileName);
                if (loadedCalibration != null && loadedCalibration.IsFullyDefined)
                {
                    CurrentCalibration = loadedCalibration;
                    UpdateCalibrationInfoToGUI();
                }
                else
                {
                    m_DialogueService.ShowInformationDialogue("Could not load selected calibration.",
                                                               m_MessageTitleText, DialogueServices.MessageType.Warning);
                }
            }
        }

        private bool LoadCalibrationInfo(string applicationTitle, string calibrationName)
        {
            // Called from the CurrentCalibrationName setter, it records the name as last used only
            // when the loaded calibration is fully defined.
            var loadedCalibration = GpsSystemCalibrationInfo.GetNamedCalibration(applicationTitle, calibrationName);
            if (loadedCalibration != null && loadedCalibration.IsFullyDefined)
            {
                CurrentCalibration = loadedCalibration;
                GpsSystemCalibrationInfo.StoreLastCalibrationName(applicationTitle, calibrationName);
                UpdateCalibrationInfoToGUI(); 
                return true;
            }
            m_DialogueService.ShowInformationDialogue("Could not load selected calibration.",
                                                       m_MessageTitleText, DialogueServices.MessageType.Warning);
            return false;
        }

        /// <summary>
        /// Update the editing info and force notification of all changes to the GUI
        /// </summary>
        private void UpdateCalibrationInfoToGUI()
        {
            // A fresh copy discards any unsaved edits. Notifications are raised by hand because
            // the LeverArm properties and CanSaveCalibrationInfo all read this field.
            m_EditingCalibrationInfo = new GpsSystemCalibrationInfo(CurrentCalibration);
            NotifyPropertyChanged("LeverArmX");
            NotifyPropertyChanged("LeverArmY");
            NotifyPropertyChanged("LeverArmZ");
            NotifyPropertyChanged("CanSaveCalibrationInfo");
        }

        /// <summary>
        /// Returns true only when CurrentCalibration is fully defined. With unsaved edits,
        /// answering yes to the discard prompt rebuilds the working copy from CurrentCalibration
        /// and allows leaving, while no keeps the view. Each refusal explains itself with a
        /// warning.
        /// </summary>
        public bool CanSwitchViews()
        { 
            // Determine if we can leave the view and use these calibration variables
            if (!CurrentCalibration.Equals(m_EditingCalibrationInfo))
            {
                // Don't go until we've got a calibration we can use
                if (!CurrentCalibration.IsFullyDefined)
                {
                    m_DialogueService.ShowInformationDialogue("Define and save all parameters first.", m_MessageTitleText, DialogueServices.MessageType.Warning);
                    return false;
                }

                // Or give a chance to save the editing variables first.
                if (m_DialogueService.ShowYesNoDialogue("Changes have not been saved - discard?", m_MessageTitleText))
                {
                    UpdateCalibrationInfoToGUI();
                    return true;
                }
                return false;
            }

            if (!CurrentCalibration.IsFullyDefined)
            {
                m_DialogueService.ShowInformationDialogue("All parameters must be defined first.", m_MessageTitleText, DialogueServices.MessageType.Warning);
                return false;
            }
            
            return true;
        }

        #endregion
    }
}
