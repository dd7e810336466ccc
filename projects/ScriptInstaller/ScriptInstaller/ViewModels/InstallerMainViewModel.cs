/*
 * Runs the whole installation as soon as it is constructed, then shuts the application down. After
 * an administrator check, a chain of tasks looks up the location file, lets the user pick it by
 * hand if the lookup fails, runs the install, and shows the outcome. The stages pass results
 * through captured locals, and ContinueWith runs each stage only after the previous one finishes.
 * Progress text from the installer reaches the view through ProgressInfo change notifications.
 */
using GarviTor.WPF.MVVMComponents;
using GarviTor.WPF.Dialogues;
using GarviTor.ScriptInstaller.Dialogues;
using System.Windows;
using System.Threading;
using System.Security.Principal;
using System.Threading.Tasks;
using System;

namespace GarviTor.ScriptInstaller.ViewModels
{
    public class InstallerMainViewModel : ViewModel
    {
        private static readonly ScriptInstallerAppInfo s_AppInfo = new ScriptInstallerAppInfo();

        /// <summary>
        /// Taken from the shared lazily created service, so every view model uses the same
        /// instance.
        /// </summary>
        private readonly DialogueServices m_DialogueService = ScriptInstallerDialogueServices.ScriptInstallerDialogues;
        
        public string ApplicationTitle => s_AppInfo.ApplicationScreenTitle;

        private Visibility m_SpinnerVisibility = Visibility.Hidden;
        public Visibility SpinnerVisibility
        {
            get => m_SpinnerVisibility;
            set
            {
                m_SpinnerVisibility = value;
                NotifyPropertyChanged(nameof(SpinnerVisibility));
            }
        }

        private string m_ProgressInfo = "";

        public string ProgressInfo
        {
            get => m_ProgressInfo;
            set
            {
                m_ProgressInfo = value;
                NotifyPropertyChanged(nameof(ProgressInfo));
            }
        }

        public InstallerMainViewModel()
        {
            // Only the admin check and the scheduling of the task chain run here, so the
            // constructor returns while the installation continues in the background.
            InstallScripts();
        }

        private void InstallScripts()
        {
            // Check for Administrator rights
            Thread.GetDomain().SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            // The principal policy set just above makes CurrentPrincipal a WindowsPrincipal, which
            // this cast relies on.
            if (!((WindowsPrincipal)Thread.CurrentPrincipal).IsInRole(WindowsBuiltInRole.Administrator))
            {
                m_DialogueService.ShowInformationDialogue($"Administrator rights are required to run the installer.",
                    s_AppInfo.DialogueTitle, DialogueServices.MessageType.Information);
                // Shutdown does not end this method, so the return is needed to stop the
                // installation from starting.
                Application.Current.Shutdown();
                return;
            }

            SpinnerVisibility = Visibility.Visible;

            // Each of these locals is written by one stage of the task chain and read by the next.
            string errorMessage = "";
            bool jsonFound = false;
            bool scriptsInstalled = false;
            ScriptInstaller installer = new ScriptInstaller(UpdateProgress);

            // The first stage and the continuations run on thread-pool threads, so UI work such as
            // the file dialog and Shutdown goes through the Dispatcher.
            Task.Factory.StartNew(
                () => { jsonFound = installer.GetScriptFolderLocationFile(out errorMessage); })
                .ContinueWith(t =>
                {
                    // if no file, ask for it manually.
                    if (!jsonFound)
                    {
                        SpinnerVisibility = Visibility.Hidden;
                        if (m_DialogueService.ShowYesNoDialogue(
                                $"{errorMessage}{Environment.NewLine}{Environment.NewLine}Manually locate connect.json containing data folder location?",
                                s_AppInfo.DialogueTitle, "Yes", "No"))
                        {
                            // Invoke blocks until the dialog closes, so jsonFound is already
                            // updated when the check below reads it.
                            Application.Current.Dispatcher.Invoke((() =>
                            {
                                System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog
                                {
                                    Filter = "JSON Files (*.json)|*json",
                                    CheckFileExists = true,
                                    Multiselect = false,
                                    InitialDirectory = @"C:\Program Files"
                                };
                                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                {
                                    // Setting only JsonFile leaves the installer's install folder
                                    // unset, so the parameter files go beside the chosen file.
                                    installer.JsonFile = dialog.FileName;
                                    jsonFound = true;
                                }
                            }));
                        }
                    }

                    if (jsonFound)
                    {
                        SpinnerVisibility = Visibility.Visible;
                        // This overwrites the lookup error, so the final dialogue shows the
                        // install error instead.
                        scriptsInstalled = installer.FindFolderAndInstallFiles(out errorMessage);
                    }
                })
                .ContinueWith(t =>
                {
                    SpinnerVisibility = Visibility.Hidden;
                    ProgressInfo = "";
                    // There are three outcomes: success; a located file but a failed install,
                    // which shows the specific error; or no file, after the lookup failed and the
                    // user declined or cancelled, which shows the generic failure.
                    if (scriptsInstalled)
                        m_DialogueService.ShowInformationDialogue("Installation complete.", s_AppInfo.DialogueTitle,
                            DialogueServices.MessageType.Information);
                    else if (jsonFound)
                        m_DialogueService.ShowInformationDialogue($"Installation error: {errorMessage}",
                            s_AppInfo.DialogueTitle, DialogueServices.MessageType.Error);
                    else
                        m_DialogueService.ShowInformationDialogue("Installation failed.", s_AppInfo.DialogueTitle,
                            DialogueServices.MessageType.Error);
                    // The application exits after each outcome, and Shutdown is marshalled to the
                    // UI thread.
                    Application.Current.Dispatcher.Invoke((() => { Application.Current.Shutdown(); }));
                });
        }

        /// <summary>
        /// The installer calls this from its background thread to show the current step.
        /// </summary>
        private void UpdateProgress(string progress)
        {
            ProgressInfo = progress;
        }
    }
}
