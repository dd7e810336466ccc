/*
 * Starts script installation as soon as the view model is constructed. It first requires
 * administrator rights, then runs ScriptInstaller on a chain of three tasks. The first finds
 * connect.json through the registry. The second offers a file picker if that failed, then cleans,
 * copies and records the scripts. The third hides the spinner, reports the outcome and shuts the
 * application down. The closures share jsonFound, scriptsInstalled and progress, and each
 * continuation starts after the previous task ends, so it reads what the earlier one wrote.
 */
using GarviTor.WPF.Dialogues;
using GarviTor.WPF.MVVMComponents;
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace GarviTor.ScriptInstaller.ViewModels
{
    public class InstallerMainViewModel : ViewModel
    {
        public string ApplicationTitle
        {
            get
            {
                return s_AppInfo.ApplicationScreenTitle;
            }
        }

        /// <summary>
        /// Set from the background tasks in InstallScripts as well as from the UI thread.
        /// </summary>
        public Visibility SpinnerVisibility
        {
            get { return m_SpinnerVisibility; }

            set
            {
                m_SpinnerVisibility = value;
                NotifyPropertyChanged();
            }
        }

        public string ProgressInfo
        {
            get { return m_ProgressInfo; }

            set
            {
                m_ProgressInfo = value;
                NotifyPropertyChanged();
            }
        }

        private Visibility m_SpinnerVisibility = Visibility.Hidden;
        private string m_ProgressInfo = string.Empty;
        private readonly DialogueServices m_DialogueService = ApplicationDialogueService.AppDialogues;
        private static readonly ScriptInstallerAppInfo s_AppInfo = new ScriptInstallerAppInfo();


        /// <summary>
        /// Construction returns before the tasks finish; only the non-administrator path shuts down
        /// synchronously.
        /// </summary>
        public InstallerMainViewModel()
        {
            InstallScripts();
        }

        // find the connect.json file populated at install time and use that to install the script files and write a readme file which is used to clean up these scripts in the future
        // may need a json file manually selecting if nothing is found
        private void InstallScripts()
        {
            // Makes Thread.CurrentPrincipal a WindowsPrincipal; the cast on the next line relies
            // on this policy.
            Thread.GetDomain().SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);

            if (!((WindowsPrincipal)Thread.CurrentPrincipal).IsInRole(WindowsBuiltInRole.Administrator))
            {
                m_DialogueService.ShowInformationDialogue("Administrator rights are required to run the installer.", s_AppInfo.DialogueTitle, DialogueServices.MessageType.Information);
                Application.Current.Shutdown(0);
                // The return stops installation from starting while the requested shutdown takes
                // effect.
                return;
            }

            SpinnerVisibility = Visibility.Visible;

            string progress = string.Empty;
            bool jsonFound = false;
            bool scriptsInstalled = false;

            ScriptInstaller installer = new ScriptInstaller(UpdateProgress);

            // progress receives the lookup's error message through the captured out variable, and
            // the next step shows it if the file was not found.
            Task.Factory.StartNew(() => jsonFound = installer.GetScriptFolderLocationFile(out progress)).ContinueWith((t) =>
            {
                // if not found manually select json file
                if (!jsonFound)
                {
                    SpinnerVisibility = Visibility.Hidden;

                    // The question is asked from the worker task, and only the picker is
                    // marshalled to the UI thread. Dispatcher.Invoke blocks until the picker
                    // closes, so jsonFound is set before the check below.
                    if (m_DialogueService.ShowYesNoDialogue(progress + Environment.NewLine + Environment.NewLine + "Manually locate connect.json containing data folder location?", s_AppInfo.DialogueTitle, "Yes", "No"))
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            OpenFileDialog openFileDialog = new OpenFileDialog()
                            {
                                Filter = "JSON Files (*.json)|*json",
                                CheckFileExists = true,
                                Multiselect = false,
                                InitialDirectory = @"C:\Program Files"
                            };

                            // Cancelling leaves jsonFound false, so nothing is installed and the
                            // final step reports "Installation failed.".
                            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                installer.JsonFile = openFileDialog.FileName;

                                jsonFound = true;
                            }
                        });
                    }
                }

                // if we have one, update the scripts
                if(jsonFound)
                {
                    SpinnerVisibility = Visibility.Visible;
                    // progress is overwritten with the install error message, shown below when a
                    // file was found but installation failed.
                    scriptsInstalled = installer.FindFolderAndInstallFiles(out progress);
                }

            }).ContinueWith((t) => 
            {
                SpinnerVisibility = Visibility.Hidden;
                ProgressInfo = string.Empty;

                // Three outcomes: installed; file found but installation failed, which shows the
                // error text; or no file, which shows a generic failure.
                if (scriptsInstalled)
                {
                    m_DialogueService.ShowInformationDialogue("Installation complete.", s_AppInfo.DialogueTitle, DialogueServices.MessageType.Information);
                }
                else
                {
                    if (jsonFound)
                    {
                        m_DialogueService.ShowInformationDialogue("Installation error: " + progress, s_AppInfo.DialogueTitle, DialogueServices.MessageType.Error);
                    }
                    else
                    {
                        m_DialogueService.ShowInformationDialogue("Installation failed.", s_AppInfo.DialogueTitle, DialogueServices.MessageType.Error);
                    }
                }

                // This continuation runs off the UI thread, so shutdown is marshalled to the
                // dispatcher.
                Application.Current.Dispatcher.Invoke(() => 
                {
                    Application.Current.Shutdown(0);
                });
            });
        }

        private void UpdateProgress(string progress)
        {
            ProgressInfo = progress;
        }
    }
}
