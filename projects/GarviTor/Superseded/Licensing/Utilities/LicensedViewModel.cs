/*
 * Checks the application licence while the view model is being constructed and reports the result
 * through dialogues. If the licence is invalid, the user is asked whether to close; yes shuts the
 * application down, and no keeps the view model with main functionality described as disabled. A
 * valid licence shows its message only when that message is non-empty.
 */
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;
using System;
using System.Windows;

namespace GarviTor.Licensing.Utilities
{
    public abstract class LicensedViewModel : ViewModel
    {
        /// <summary>
        /// Wibu-based handler, kept for derived view models.
        /// </summary>
        protected readonly FeatureLicenceHandler m_LicenceHandler;

        public string MessageTitleText { get; private set; }

        public LicensedViewModel(ApplicationLicenceInfo applicationLicenceInfo, string messageTitleText, System.Windows.Style buttonStyle)
        {
            MessageTitleText = messageTitleText;
            m_LicenceHandler = new WibuFeatureLicenceHandler(applicationLicenceInfo, "");

            // Check for licence and display information dialog
            DialogueServices dialogueServics = new DialogueServices(buttonStyle);
            if (!m_LicenceHandler.IsLicenceValid(out string licenceErrorMessage, out string licenceValidMessage))
            {
                if (dialogueServics.ShowYesNoDialogue(licenceErrorMessage + Environment.NewLine + "Main functionality disabled." + Environment.NewLine + "Close application?", MessageTitleText))
                {
                    // Requests shutdown with exit code 0.
                    Application.Current.Shutdown(0);
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(licenceValidMessage))
            {
                dialogueServics.ShowInformationDialogue(licenceValidMessage, MessageTitleText);
            }
        }
    }
}
