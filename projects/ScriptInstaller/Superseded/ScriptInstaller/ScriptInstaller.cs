using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using GarviTor.Utilities.FileHandling;
using GarviTor.WPF;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarviTor.ScriptInstaller
{
    /// <summary>
    /// Finds the geoscripts folder and replaces the scripts installed there. JsonFile must be set,
    /// by GetScriptFolderLocationFile or by the caller, before FindFolderAndInstallFiles runs.
    /// </summary>
    public class ScriptInstaller
    {
        // registry settings to find the installation path
        private const string s_RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Velnonor\Connect";
        private const string s_RegistryValueName = @"InstallPath";

        // json file with the data folder location in connect (latest scripts copied here will be read when starting connect)
        private const string s_FolderLocationJsonFile = @"connect.json";

        // subfolder of the installation dir of the data where csripts are stored
        private const string s_GeoscriptsSubfolder = "geoscripts";

        // name of the file that the installer writes to the geoscripts folder containing all the scripts it has written
        private const string s_ReadmeName = "Velreren-Scripts-V";
        /// <summary>
        /// The manifest name carries the installer version: "Velreren-Scripts-V" + "1.2.0" +
        /// ".readme" gives "Velreren-Scripts-V1.2.0.readme". CleanScripts matches every version with
        /// a wildcard.
        /// </summary>
        private const string s_ReadmeExtension = ".readme";

        // copies of the internal scripts that need installing
        private readonly ReadOnlyDictionary<string, byte[]> s_ScriptResources = new ReadOnlyDictionary<string, byte[]>(new Dictionary<string, byte[]>
        {
            { "Velreren-Process-SLAM.geoscript", Properties.Resources.Velreren_Process_SLAM },
            { "Velreren-filterBuilder-module.geoscript", Properties.Resources.Velreren_filterBuilder_module },
            { "Velreren-runSLAM-module.geoscript", Properties.Resources.Velreren_runSLAM_module },
            { "Velreren-Advanced-SLAM.geoscript", Properties.Resources.Velreren_Advanced_SLAM },
            { "Velreren-rosbagtodgs-module.geoscript", Properties.Resources.Velreren_rosbagtodgs_module },
            { "Velreren-Reflective-Target-Georeferencing.geoscript", Properties.Resources.Velreren_Reflective_Target_Georeferencing },
            { "Velreren-defaultFilter-module.geoscript", Properties.Resources.Velreren_defaultFilter_module }
        });

        // call back to update the UI
        private readonly Action<string> m_ProgressUpdate;

        // location of the script folder 
        private string m_GeoscriptsFolder;
        private string m_ConnectInstallFolder;

        // location of the connect.json file
        public string JsonFile { get; set; }

        public ScriptInstaller(Action<string> onProgressUpdate)
        {
            m_ProgressUpdate = onProgressUpdate;
        }

        // find the current script folder
        public bool GetScriptFolderLocationFile(out string errorMessage)
        {
            errorMessage = string.Empty;

            m_ProgressUpdate?.Invoke("Finding script folder...");

            try
            {
                // The default comes back when the value is missing and null when the key itself is
                // missing. Both end in the not-found message.
                object value = Registry.GetValue(s_RegistryKey, s_RegistryValueName, string.Empty);

                // A registry value of a non-string type makes the cast throw, which the catch
                // below reports.
                if ((value != null) && (!string.IsNullOrEmpty((string)value)))
                {
                    m_ConnectInstallFolder = ((string)value);
                    JsonFile = Path.Combine(m_ConnectInstallFolder, s_FolderLocationJsonFile);

                    // On failure JsonFile keeps the rejected path, so the message can name it.
                    if (!FileUtilities.ValidateFileForReading(JsonFile, "script folder location", out errorMessage ))
                    {
                        errorMessage += " (" + JsonFile + ")";

                        return false;
                    }

                    return true;
                }

                errorMessage = "Script folder location file path not found in registry.";

                return false;
            }
            catch (Exception ex)
            {
                errorMessage = "Exception trying to find the script folder location file (" + ex.Message + ").";

                return false;
            }
        }

        // load the new scripts, clean the current ones and install the new ones based on JsonFile name
        public bool FindFolderAndInstallFiles(out string errorMessage)
        {
            // Cleaning must come before copying, or an old manifest listing a name that is also in
            // the new set would delete the fresh copy. The first failing step returns its message
            // and skips the rest, so a manifest is written only after every copy succeeded.
            if (!FindTopLevelScriptFolder(out errorMessage))
            {
                return false;
            }

            if (!CleanScripts(out errorMessage))
            {
                return false;
            }

            if (!CopyScripts(out errorMessage))
            {
                return false;
            }

            return WriteReadme(out errorMessage);
        }

        // find the location of the geoscripts folder given the JsonFile is correct
        private bool FindTopLevelScriptFolder(out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                dynamic input = JObject.Parse(File.ReadAllText(JsonFile));
                // A missing "data" property gives null, and Path.Combine then throws into the
                // catch.
                string installLocation = input.data;

                m_GeoscriptsFolder = Path.Combine(installLocation, s_GeoscriptsSubfolder);

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Exception trying to read the script folder location from file " + JsonFile + " (" + ex.Message + ").";

                return false;
            }
        }

        // copy in the new scripts
        private bool CopyScripts(out string errorMessage)
        {
            errorMessage = string.Empty;

            m_ProgressUpdate?.Invoke("Copying scripts...");

            try
            {
                // Creates any missing parent folders and does nothing if the folder exists.
                Directory.CreateDirectory(m_GeoscriptsFolder);

                foreach (var name in s_ScriptResources)
                {
                    File.WriteAllBytes(Path.Combine(m_GeoscriptsFolder, name.Key), name.Value);
                }

                return true;
            }
            catch(Exception ex)
            {
                errorMessage = "Exception trying to copy the scripts. (" + ex.Message + ").";

                return false;
            }
        }

        // write a readme file in the geoscript folder that can be used to remove these scripts
        private bool WriteReadme(out string errorMessage)
        {
            errorMessage = string.Empty;

            m_ProgressUpdate?.Invoke("Writing readme...");

            try
            {
                // Throws if the assembly has no informational version attribute, and the catch
                // turns that into a failed install.
                var version = ((AssemblyInformationalVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)[0]).InformationalVersion;

                string readmeName = s_ReadmeName + version + s_ReadmeExtension;
                string readmePath = Path.Combine(m_GeoscriptsFolder, readmeName);

                // CleanScripts reads this format back: one header line, then one script per line
                // prefixed by "-". Changing either breaks removal.
                string readmeText = "Velreren Script Installer version " + version + " has installed the following scripts:";

                foreach (string scriptName in s_ScriptResources.Keys)
                {
                    readmeText += "\n-" + scriptName;
                }

                using (StreamWriter sw = new StreamWriter(readmePath))
                {
                    sw.Write(readmeText);
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Exception trying to write readme. (" + ex.Message + ").";

                return false;
            }
        }

        // clean up a previous installation based on its readme file if there is one
        private bool CleanScripts(out string errorMessage)
        {
            errorMessage = string.Empty;

            m_ProgressUpdate?.Invoke("Removing old scripts...");

            try
            {
                // nothing to clean if the folder does not exist yet
                if (!Directory.Exists(m_GeoscriptsFolder))
                {
                    return true;
                }

                // The pattern matches manifests of every version, including this one's. Each is
                // deleted only after its reader is closed, as the open file could not be deleted.
                foreach (string readmePath in Directory.EnumerateFiles(m_GeoscriptsFolder, s_ReadmeName + "*" + s_ReadmeExtension))
                {
                    using (StreamReader sr = new StreamReader(readmePath))
                    {
                        // skip the first Velreren Script Installer line
                        if (!sr.EndOfStream)
                        {
                            // An empty manifest has no header and no scripts and is just deleted.
                            sr.ReadLine();
                        }

                        // Each line loses its first character, the "-". An empty line makes
                        // Substring throw, which aborts the clean and the whole install.
                        while (!sr.EndOfStream)
                        {
                            // skip the first character in the line as that will've been -
                            string scriptFileName = sr.ReadLine().Substring(1);

                            // delete the script if it exists
                            string scriptFilePath = Path.Combine(m_GeoscriptsFolder, scriptFileName);

                            // Scripts already gone are skipped, so a manifest whose files were
                            // removed by hand still cleans up.
                            if (File.Exists(scriptFilePath))
                            {
                                File.Delete(scriptFilePath);
                            }
                        }
                    }

                    // remove the old read me
                    File.Delete(readmePath);
                }

                return true;
            }
            catch(Exception ex)
            {
                errorMessage = "Exception trying to remove old scripts. (" + ex.Message + ").";

                return false;
            }
        }
    }
}
