/*
 * Lazily builds one shared dialogue service for the installer, styled with the application's
 * "NonToggleButton" resource when it can be read, and hands it to every caller.
 */
using System.Windows;
using GarviTor.WPF.Dialogues;

namespace GarviTor.ScriptInstaller.Dialogues
{
    public class ScriptInstallerDialogueServices
    {
        static ScriptInstallerDialogueServices(){}
        private ScriptInstallerDialogueServices(){}

        private static DialogueServices m_ScriptInstallerDialogues;
        public static DialogueServices ScriptInstallerDialogues
        {
            get
            {
                if (m_ScriptInstallerDialogues == null)
                {
                    // A missing resource key gives null through the "as" cast, not this empty
                    // style; the empty style is kept only when the lookup itself throws.
                    Style nontToggleButton = new Style();
                    try
                    {
                        nontToggleButton = Application.Current.Resources["NonToggleButton"] as Style;
                    }
                    catch { /* ignored for unit tests. */ }

                    m_ScriptInstallerDialogues = new DialogueServices(nontToggleButton);
                }
                return m_ScriptInstallerDialogues;
            }
        }
    }
}
