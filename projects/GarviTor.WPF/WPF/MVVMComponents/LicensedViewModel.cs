/*
 * Checks a feature licence while a derived view model is being constructed, and reports the
 * outcome through the modal dialogues. The constructor builds the licence handler and checks
 * validity, then either offers to shut down or shows the licence end message; each dialogue blocks
 * construction until closed.
 */
using System;
using GarviTor.Utilities.Licensing;
using System.Windows;
using GarviTor.WPF.Dialogues;
using GarviTor.Licensing.Utilities;

namespace GarviTor.WPF.MVVMComponents
{
    public abstract class LicensedViewModel : ViewModel
    {
        protected readonly GarviTor.Utilities.Licensing.FeatureLicenceHandler m_LicenceHandler;
        public string MessageTitleText { get; protected set; }

        public LicensedViewModel(string featureName, string featureDescription, string featureVersion,
           LicensingType.FNOServerTypes serverType, LicensingType.SecureAnchoringTypes anchorType, bool canCreateHostID, System.Windows.Style buttonStyle)
        {
            // Set before the licence check so both dialogues use it as their title.
            MessageTitleText = "GarviTor Utility";
            m_LicenceHandler = new GarviTor.Utilities.Licensing.FeatureLicenceHandler
                (featureName, featureDescription, featureVersion, serverType, anchorType, canCreateHostID);
            m_LicenceHandler.SetLicenceFolderFromFileIfExists();
            if (!m_LicenceHandler.IsLicenceValid(out string licenceText, out string licenceEndMessage))
            {
                // Answering No keeps the application running and the constructor returns normally;
                // Yes requests shutdown with exit code 0.
                if (YesNoDialogue.Show(licenceText + Environment.NewLine + "Main functionality disabled." + Environment.NewLine + "Close application?",
                    MessageTitleText, buttonStyle))
                    Application.Current.Shutdown(0);
            }
            else if (!string.IsNullOrEmpty(licenceEndMessage))
            {
                // Reached only for a valid licence with a non-empty end message.
                InformationDialogue.Show(licenceEndMessage, MessageTitleText, MessageType.Information, buttonStyle);

            }
        }
    }
}
