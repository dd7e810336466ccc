/*
 * Application base that sets English (GB) cultures and routes three unhandled-exception sources
 * into one logger: the AppDomain, unobserved tasks and the WPF dispatcher. The logger appends the
 * exception to a text file under the common application data folder and then ends the process with
 * exit code 1, so any of these events is fatal.
 */
using GarviTor.General.Culture;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GarviTor.WPF
{
    public class GarviTorApp : Application
    {
        private readonly string m_ExceptionFilePath;

        public GarviTorApp(GarviTorWindowsAppInfo appInfo)
        {
            CultureUtilities.SetCulturesToEnglishGB();
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            // Example: ApplicationFolderPaths "Tools\Viewer" with prefix "Viewer" gives
            // ...\GarviTor\Tools\Viewer\Exceptions\Viewer Exception Log.txt.
            m_ExceptionFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GarviTor", appInfo.ApplicationFolderPaths, "Exceptions", $"{appInfo.ExceptionLogPrefix} Exception Log.txt");
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception. The cast then gives null, the write fails
            // inside the try, and the process still exits.
            LogException(e.ExceptionObject as Exception);
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogException(e.Exception);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogException(e.Exception);
        }

        private void LogException(Exception ex)
        {
            try
            {
                // Creates the Exceptions folder on first use; a folder that already exists is left
                // as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(m_ExceptionFilePath));

                // The true argument appends, so entries from successive crashes build up in one
                // file.
                using (var writer = new StreamWriter(m_ExceptionFilePath, true))
                {
                    writer.WriteLine("******************************************************");
                    // The timestamp is local time with the day first and a two-digit year.
                    writer.WriteLine($"{DateTime.Now.ToString("dd/MM/yy HH:mm:ss")}: {ex.Message}");
                    writer.WriteLine("Details:");
                    writer.WriteLine(ex.ToString());
                    writer.WriteLine("******************************************************");
                    writer.WriteLine();
                }
            }
            catch { }
            // The process exits whether or not logging succeeded; a write failure is swallowed so
            // it cannot prevent termination.
            Environment.Exit(1);
        }
    }
}
