/*
 * Exposes the text of one InformationSettings to a panel. Assigning new settings raises
 * PropertyChanged with a null name, so every binding, including Information, refreshes.
 */
using GarviTor.WPF.MVVMComponents;

namespace GarviTor.Utilities.WPF.ViewModels
{
    public class InformationPanelViewModel : ViewModel
    {
        private InformationSettings m_ActiveInformationSettings;
        public InformationSettings ActiveInformationSettings
        {
            get { return m_ActiveInformationSettings; }
            set { m_ActiveInformationSettings = value; NotifyPropertyChanged(null); }
        }
        public string Information { get { return ActiveInformationSettings.InformationText; } }
    }
}
