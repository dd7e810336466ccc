/*
 * Base for view models whose features depend on a licence. The constructor checks the licence once
 * and talks to the user through dialogues styled with the given button styles. An invalid licence
 * offers to close the application; declining leaves the view model built, and derived classes can
 * still use m_LicenceHandler. A valid licence that carries a customised message shows that message
 * as information.
 */
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;
using System;
using System.Windows;

namespace GarviTor.Licensing.Utilities
{
    public abstract class LicensedViewModel : ViewModel
    {
        public string MessageTitleText { get; private set; }

        protected readonly FeatureLicenceHandler m_LicenceHandler;

        /// <summary>
        /// Single-style overload: the same style is used for both the Yes and No buttons.
        /// </summary>
        public LicensedViewModel(ApplicationLicenceInfo applicationLicenceInfo, string messageTitleText, Style buttonStyle) :
            this(applicationLicenceInfo, messageTitleText, buttonStyle, buttonStyle)
        { }

        public LicensedViewModel(
            ApplicationLicenceInfo applicationLicenceInfo,
            string messageTitleText,
            Style buttonStyle,
            Style noButtonStyle)
        {
            MessageTitleText = messageTitleText;
            m_LicenceHandler = new WibuFeatureLicenceHandler(applicationLicenceInfo, "");

            var dialogueBox = new DialogueServices(buttonStyle, noButtonStyle);

            // Both out messages feed the dialogues below: message explains a failure, and
            // customisedMessage is shown only when the licence is valid and the message is
            // non-empty.
            if (!m_LicenceHandler.IsLicenceValid(out string message, out string customisedMessage))
            {
                if (dialogueBox.ShowYesNoDialogue(
                    message + Environment.NewLine + "Main functionality disabled." + Environment.NewLine + "Close application?",
                    MessageTitleText, "Yes", "No"))
                {
                    // Yes requests shutdown with exit code 0. No falls through, so the constructor
                    // finishes normally with main functionality reported as disabled.
                    Application.Current.Shutdown(0);
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(customisedMessage))
                dialogueBox.ShowInformationDialogue(customisedMessage, MessageTitleText, DialogueServices.MessageType.Information);
        }
    }
}
