/*
 * Edits GPS processing options for a WPF view through a working copy that is kept apart from the
 * last saved options. Every bound property reads and writes the working copy, while CurrentOptions
 * changes only when the constructor or SaveOptions assigns it a clone. Because the two objects are
 * kept separate, CanSwitchViews can detect unsaved edits by comparing them. UpdateOptionsToGUI
 * discards those edits by cloning the saved options back into the working copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GarviTor.General.Extensions;
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;
using GarviTor.ZEB.GPSIntegration;

namespace GarviTor.ZEB.ZEBLocate.WPF.ViewModels
{
    public class ZEBLocateOptionsViewModel : ViewModel
    {
        #region Private fields

        /// <summary>
        /// Working copy that the view edits. It is replaced by a new clone on reset, so callers
        /// should not keep a reference to it.
        /// </summary>
        private GpsProcessingOptions m_EditingOptions;
        private readonly string m_MessageTitleText;
        private DialogueServices m_DialogueService = LocateDialogueServices.LocateDialogues;

        #endregion

        #region Commands

        public ICommand SaveOptionsCommand
        {
            // Each read of the property wraps SaveOptions in a new Command instance.
            get { return new Command(SaveOptions); }
        }

        public ICommand SelectProjectionCommand
        {
            get { return new Command(SelectProjection); }
        }

        #endregion
        #region Public properties
        /// <summary>
        /// Last saved options. The constructor and SaveOptions always assign it a clone, so later
        /// edits to the working copy never reach it.
        /// </summary>
        public GpsProcessingOptions CurrentOptions { get; private set; }

        #region View properties
        #region GPS Type and coordinate system

        public string SelectedDataType
        {
            get => m_EditingOptions.GpsType.Description();
            set
            {
                // The default enum value is passed by ref so that it can receive the value whose
                // description matches the chosen text.
                GpsDataType gps = new GpsDataType();
                value.EnumValueFromDescription(ref gps);
                m_EditingOptions.GpsType = gps;
                NotifyPropertyChanged("SelectedDataType");
                // HeightTypeSelectable depends on the GPS type, and UserDefinedZAllowed depends on
                // HeightTypeSelectable, so both need to be raised here.
                NotifyPropertyChanged("HeightTypeSelectable");
                NotifyPropertyChanged("UserDefinedZAllowed");
            }
        }
        public IEnumerable<string> GpsDataTypes { get; private set; }

        public string CoordinateSystemZone => m_EditingOptions.CoordZone;

        #endregion

        #region Export Height Type

        public string SelectedExportHeightType
        {
            get => m_EditingOptions.ExportHeightType.Description();
            set
            {
                HeightType gps = new HeightType();
                value.EnumValueFromDescription(ref gps);
                m_EditingOptions.ExportHeightType = gps;
                NotifyPropertyChanged("SelectedExportHeightType");
                // UserDefinedZAllowed depends on whether the export height type is Ellipsoidal, so
                // it is raised along with this property.
                NotifyPropertyChanged("UserDefinedZAllowed");
            }
        }
        public IEnumerable<string> ExportHeightTypes { get; private set; }
        #endregion
        #region User defined height

        public bool UseUserDefinedZ
        {
            get => m_EditingOptions.ApplyUserDefinedZ;
            set
            {
                m_EditingOptions.ApplyUserDefinedZ = value;
                NotifyPropertyChanged("UseUserDefinedZ");
            }
        }
        public double UserDefinedZ
        {
            get => m_EditingOptions.UserDefinedZ;
            set
            {
                m_EditingOptions.UserDefinedZ = value;
                NotifyPropertyChanged("UserDefinedZ");
            }
        }
        #endregion

        /// <summary>
        /// The fixed height is offered only when the height type can be chosen at all and the
        /// ellipsoidal height type is selected.
        /// </summary>
        public bool UserDefinedZAllowed => HeightTypeSelectable && m_EditingOptions.ExportHeightType == HeightType.Ellipsoidal;
        /// <summary>
        /// Height choices are offered only when the working copy reports NMEA data.
        /// </summary>
        public bool HeightTypeSelectable => m_EditingOptions.IsNMEA;

        #endregion

        #endregion

        public ZEBLocateOptionsViewModel(string messageTitleText)
        {
            m_MessageTitleText = messageTitleText;
            // These are deferred LINQ queries, so the enum descriptions are produced again each
            // time the binding enumerates them.
            GpsDataTypes = ((GpsDataType[])Enum.GetValues(typeof(GpsDataType))).Select(o => o.Description());
            ExportHeightTypes = ((HeightType[])Enum.GetValues(typeof(HeightType))).Select(o => o.Description());
            // This temporary instance is used only to fetch the last used options and is then
            // replaced by a clone of them.
            m_EditingOptions = new GpsProcessingOptions(messageTitleText);
            CurrentOptions = m_EditingOptions.GetLastUsedOptions();
            m_EditingOptions = (GpsProcessingOptions)CurrentOptions.Clone();
        }

        public bool CanSwitchViews()
        {
            // Equal options mean there is nothing to lose. If the user declines the discard
            // prompt, the method returns false and the edits are kept.
            if (!CurrentOptions.Equals(m_EditingOptions))
            {
                if (m_DialogueService.ShowYesNoDialogue("Changes have not been saved - discard?", m_MessageTitleText))
                {
                    UpdateOptionsToGUI();
                    return true;
                }
            }
            else
            {
                return true;
            }
            return false;
        }
        private void SaveOptions()
        {
            m_EditingOptions.StoreOptions();
            // A clone is stored after the save so that CurrentOptions matches what was saved and
            // compares equal to the working copy until the next edit.
            CurrentOptions = (GpsProcessingOptions)m_EditingOptions.Clone();
        }
        public void UpdateOptionsToGUI()
        {
            // Every edit is dropped in favour of the saved values. The notifications that follow
            // cover every bound property.
            m_EditingOptions = (GpsProcessingOptions)CurrentOptions.Clone();
            // All bound properties are raised so the view shows the reset values.
            NotifyPropertyChanged("SelectedDataType");
            NotifyPropertyChanged("CoordinateSystemZone");
            NotifyPropertyChanged("SelectedExportHeightType");
            NotifyPropertyChanged("UseUserDefinedZ");
            NotifyPropertyChanged("UserDefinedZ");
            NotifyPropertyChanged("HeightTypeSelectable");
            NotifyPropertyChanged("UserDefinedZAllowed");
        }
        private void SelectProjection()
        {
            // The dialogue opens at the current system and zone. Both values are replaced
            // together, and only when the dialogue returns true.
            if (ProjectionSelectorDialogue.Show(m_EditingOptions.CoordSystem, m_EditingOptions.CoordZone, out string coordSysName, out string coordZone))
            {
                m_EditingOptions.CoordSystem = coordSysName;
                m_EditingOptions.CoordZone = coordZone;
                NotifyPropertyChanged("CoordinateSystemZone");
            }
        }

    }
}
