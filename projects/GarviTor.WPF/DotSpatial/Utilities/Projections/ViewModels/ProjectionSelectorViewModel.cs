/*
 * Backs the projection dialog with the list of projection systems, the zones valid for the chosen
 * one, and the user's final choice. Setting SelectedProjection asks ProjectionTypeInformation for
 * that system's zones, rebuilds the zone list and selects its first zone. A system without zones
 * is rejected by restoring the previous value later on the dispatcher. The constructor must set
 * SelectedProjection before checking the initial zone, because only the setter fills
 * ZoneSelections. The OK and Cancel commands record Result and close the window through
 * ICloseable.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GarviTor.WPF.MVVMBasics;
using GarviTor.WPF.MVVMComponents;

namespace GarviTor.DotSpatial.Utilities.Projections.ViewModels
{
    public class ProjectionSelectorViewModel : ViewModel
    {
        #region Private Fields

        private string m_SelectedProjection;

        #endregion

        #region Public Properties

        public Style ButtonStyle { get; private set; }
        public List<string> ProjectionSelections { get; private set; }
        public List<string> ZoneSelections { get; private set; }

        public string SelectedZone { get; set; }

        /// <summary>
        /// Stays false unless OKClick runs.
        /// </summary>
        public bool Result { get; private set; }

        #endregion Public Properties

        #region Commands and Command Availability Properties

        /// <summary>
        /// Each read of this property builds a new Command around the same handler.
        /// </summary>
        public ICommand OKClickCommand => new Command<ICloseable>(OKClick);

        public ICommand CancelClickCommand => new Command<ICloseable>(CancelClick);

        public string SelectedProjection
        {
            get { return m_SelectedProjection; }
            set
            {
                var originalValue = m_SelectedProjection;

                m_SelectedProjection = value;

                var projZones = ProjectionTypeInformation.GetValidProjectionZones(m_SelectedProjection);
                // A null or empty zone list marks the projection as invalid.
                if (projZones == null || new List<string>(projZones).Count < 1)
                {
                    //invalid choice
                    Application.Current.Dispatcher.BeginInvoke((System.Action) (() =>
                    {
                        m_SelectedProjection = originalValue;
                        NotifyPropertyChanged("SelectedProjection");
                    }), DispatcherPriority.ContextIdle, null);
                }
                else
                {
                    //valid choice
                    NotifyPropertyChanged("SelectedProjection");
                    ZoneSelections = new List<string>(projZones);
                    NotifyPropertyChanged("ZoneSelections");
                    // Any zone chosen before is replaced by the first zone of the new list; the
                    // constructor may then override it with initialZone.
                    SelectedZone = ZoneSelections[0];
                    NotifyPropertyChanged("SelectedZone");
                }
            }
        }

        #endregion

        public ProjectionSelectorViewModel(Style buttonStyle, string initialProjection, string initialZone)
            : base()
        {
            ButtonStyle = buttonStyle;


            ProjectionSelections =
                new List<string>(ProjectionTypeInformation.GetValidProjectionSystemNames());

            //populate projection selection
            if (!string.IsNullOrEmpty(initialProjection) && ProjectionSelections.Contains(initialProjection))
                SelectedProjection = initialProjection;
            else
                SelectedProjection = ProjectionSelections[0];

            // ZoneSelections was filled by the SelectedProjection setter above, so an initialZone
            // outside that projection's zones is ignored.
            if (!string.IsNullOrEmpty(initialZone) && ZoneSelections.Contains(initialZone))
                SelectedZone = initialZone;
        }

        #region Command Methods

        private void OKClick(ICloseable win)
        {
            Result = true;
            CloseWindow(win);
        }

        private void CancelClick(ICloseable win)
        {
            Result = false;
            CloseWindow(win);
        }

        private void CloseWindow(ICloseable win)
        {
            // A null window is skipped, so only Result changes.
            win?.Close();
        }

        #endregion
    }
}
