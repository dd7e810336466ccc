/*
 * Pairs two ActionButtonViewModels created at construction. The write-only ActiveButtonSettings
 * hands each half of a TwoButtonSettings to its own button, and each button then raises its own
 * refresh; a null value throws when it is dereferenced.
 */
using GarviTor.WPF.MVVMComponents;

namespace GarviTor.Utilities.WPF.ViewModels
{
    public class TwoButtonPanelViewModel : ViewModel
    {
        public ActionButtonViewModel Button1VM { get; private set; }
        public ActionButtonViewModel Button2VM { get; private set; }

        public TwoButtonSettings ActiveButtonSettings
        {
            set
            {
                Button1VM.ActiveButtonSettings = value.Button1Settings;
                Button2VM.ActiveButtonSettings = value.Button2Settings;
            }
        }

        public TwoButtonPanelViewModel()
        {
            Button1VM = new ActionButtonViewModel();
            Button2VM = new ActionButtonViewModel();
        }
    }
}
