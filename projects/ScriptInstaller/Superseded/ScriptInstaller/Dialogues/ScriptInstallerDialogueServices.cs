using System.Windows;
using System;
using GarviTor.WPF.Dialogues;

namespace GarviTor.ScriptInstaller.Dialogues
{
    /// <summary>
    /// Singleton that provides the common dialogue services for the application.
    /// </summary>
    public class ScriptInstallerDialogueServices
    {
        private static DialogueServices m_ScriptInstallerDialogues;

        /// <summary>
        /// The dialogue services for the application. Provides common error and msg boxes.
        /// </summary>
        public static DialogueServices ScriptInstallerDialogues
        {
            // Created once on first access and reused.
            get
            {
                if (m_ScriptInstallerDialogues == null)
                {
                    // Try to load the app dialogue custom style if configured:
                    Style nonToggleButton = new Style();
                    // A failing lookup, such as one with no running Application, is swallowed and
                    // the empty Style is kept.
                    try
                    {
                        nonToggleButton = Application.Current.Resources["NonToggleButton"] as Style;
                    }
                    catch (Exception)
                    { }

                    m_ScriptInstallerDialogues = new DialogueServices(nonToggleButton);
                }

                return m_ScriptInstallerDialogues;
            }
        }

        /// <summary>
        /// Only the static property is meant to be used.
        /// </summary>
        private ScriptInstallerDialogueServices()
        { }
    }
}
