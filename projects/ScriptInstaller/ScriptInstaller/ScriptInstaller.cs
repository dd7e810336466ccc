/*
 * Installs embedded SLAM geoscripts and sensor parameter files into the folders of an existing
 * installation. The caller first calls GetScriptFolderLocationFile, which reads the install path
 * from the registry and sets JsonFile, or sets JsonFile itself to a file the user picked. It then
 * calls FindFolderAndInstallFiles, which reads the "data" folder from that JSON file. The scripts
 * are written under that data folder and the parameter files under the install folder. Steps
 * report through an optional progress callback and return false with an error message instead of
 * throwing.
 */
using GarviTor.Utilities.FileHandling;
using GarviTor.ScriptInstaller.Properties;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace GarviTor.ScriptInstaller
{
    public class ScriptInstaller
    {
        private const string s_RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Velnonor\Connect";
        private const string s_RegistryValueName = @"InstallPath";
        private const string s_FolderLocationJsonFile = "connect.json";
        private const string s_GeoscriptsSubfolder = "geoscripts";
        private const string s_ExecutablesSubfolder = "executables";
        private const string s_SlamConfigSubFolder = "slam-config";

        /// <summary>
        /// Keys are the output file names and values are the bytes written unchanged into the
        /// geoscripts folder.
        /// </summary>
        private readonly ReadOnlyDictionary<string, byte[]> s_ScriptResources = new ReadOnlyDictionary<string, byte[]>(new Dictionary<string, byte[]>
        {
        {"Velreren-Process-SLAM.geoscript", Resources.Velreren_Process_SLAM},
        {"Velreren-filterBuilder-module.geoscript", Resources.Velreren_filterBuilder_module},
        {"Velreren-runSLAM-module.geoscript", Resources.Velreren_runSLAM_module},
        {"Velreren-Advanced-SLAM.geoscript", Resources.Velreren_Advanced_SLAM},
        {"Velreren-rosbagtodgs-module.geoscript", Resources.Velreren_rosbagtodgs_module},
        {"Velreren-Reflective-Target-Georeferencing.geoscript", Resources.Velreren_Reflective_Target_Georeferencing},
        {"Velreren-Process-SLAM-module.geoscript", Resources.Velreren_Process_SLAM_module},
        {"radiusOutlierFilter-module.geoscript", Resources.radiusOutlierFilter_module},
        {"Velreren-Filter.geoscript", Resources.Velreren_Filter},
        {"SOR-pointFilter.geoscript", Resources.SOR_pointFilter},
        {"Radius-Outlier-pointFilter.geoscript", Resources.Radius_Outlier_pointFilter}
        });

        /// <summary>
        /// These are written to executables\slam-config under the install folder, not beside the
        /// scripts.
        /// </summary>
        private readonly ReadOnlyDictionary<string, byte[]> s_ParameterResources = new ReadOnlyDictionary<string, byte[]>(new Dictionary<string, byte[]>
        {
        {"ouster-rev7-params.yaml", Resources.ouster_rev7_params},
        {"ouster-params.yaml", Resources.ouster_params}
        });

        /// <summary>
        /// Must point to a readable JSON file before FindFolderAndInstallFiles runs, either from
        /// the registry lookup or from a manual choice.
        /// </summary>
        public string JsonFile { get; set; }

        private readonly Action<string> m_ProgressUpdate;

        private string m_GeoscriptsFolder;
        /// <summary>
        /// Set only by the registry lookup, so it stays null when JsonFile was chosen manually;
        /// CopyParameterFiles then falls back to the JSON file's directory.
        /// </summary>
        private string m_ConnectInstallFolder;

        public ScriptInstaller(Action<string> onProgressUpdate)
        {
            m_ProgressUpdate = onProgressUpdate;
        }

        /// <summary>
        /// Try and get the folder location.
        /// </summary>
        public bool GetScriptFolderLocationFile(out string errorMessage)
        {
            errorMessage = "";
            m_ProgressUpdate?.Invoke("Finding script folder...");

            try
            {
                // GetValue returns null when the key is absent and the "" default when the value
                // name is absent, so both cases reach the "not found" message. A non-string value
                // makes the cast throw, which the catch reports.
                object value = Registry.GetValue(s_RegistryKey, s_RegistryValueName, "");
                if (value != null && !string.IsNullOrEmpty((string)value))
                {
                    m_ConnectInstallFolder = (string)value;
                    JsonFile = Path.Combine(m_ConnectInstallFolder, s_FolderLocationJsonFile);
                    if (FileUtilities.ValidateFileForReading(JsonFile, "script folder location", out errorMessage))
                        return true;

                    // The path is appended so the message shows which file failed the check.
                    errorMessage += $" ({JsonFile})";
                    return false;
                }

                errorMessage = "Script folder location file path not found in registry.";
                return false;
            }
            catch (Exception e)
            {
                errorMessage = $"Exception trying to find the script folder location file ({e.Message}).";
                return false;
            }
        }

        /// <summary>
        /// Finds the folder from the given location file and installs the scripts and supporting files.
        /// </summary>
        /// <param name="errorMessage">An error message if there was a problem - otherwise empty.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool FindFolderAndInstallFiles(out string errorMessage)
        {
            // The order matters: CopyScripts needs m_GeoscriptsFolder from the first step. A
            // failure stops the later steps, but files already written stay in place.
            if (!FindTopLevelScriptFolder(out errorMessage))
                return false;

            if (!CopyScripts(out errorMessage))
                return false;

            return CopyParameterFiles(out errorMessage);
        }

        /// <summary>
        /// Gets the SLAM folder from connect.json
        /// </summary>
        private bool FindTopLevelScriptFolder(out string errorMessage)
        {
            errorMessage = "";

            try
            {
                // Reads the top-level "data" property; for {"data":"D:\\Connect"} the scripts go
                // to D:\Connect\geoscripts. A missing property gives null, Path.Combine then
                // throws, and the catch reports it.
                dynamic connectConfig = JObject.Parse(File.ReadAllText(JsonFile));
                string installationFolder = connectConfig.data;
                m_GeoscriptsFolder = Path.Combine(installationFolder, s_GeoscriptsSubfolder);
                return true;
            }
            catch (Exception e)
            {
                errorMessage =
                    $"Exception trying to read the script folder location from file {JsonFile} ({e.Message}).";
                return false;
            }
        }

        private bool CopyScripts(out string errorMessage)
        {
            errorMessage = "";
            m_ProgressUpdate?.Invoke("Copying scripts...");

            try
            {
                // Creates any missing parent folders and does nothing if the folder already
                // exists.
                Directory.CreateDirectory(m_GeoscriptsFolder);
                foreach (KeyValuePair<string, byte[]> p in s_ScriptResources)
                {
                    // Existing files with the same name are overwritten.
                    File.WriteAllBytes(Path.Combine(m_GeoscriptsFolder, p.Key), p.Value);
                }

                return true;
            }
            catch (Exception e)
            {
                errorMessage = $"Exception trying to copy the scripts. ({e.Message}).";
                return false;
            }
        }

        private bool CopyParameterFiles(out string errorMessage)
        {
            try
            {
                // With install folder C:\X this gives C:\X\executables\slam-config. With a
                // manually chosen C:\Y\connect.json it gives C:\Y\executables\slam-config.
                string slamConfigFolder
                    = Path.Combine(m_ConnectInstallFolder ?? Path.GetDirectoryName(JsonFile), s_ExecutablesSubfolder, s_SlamConfigSubFolder);
                Directory.CreateDirectory(slamConfigFolder);
                foreach (KeyValuePair<string, byte[]> p in s_ParameterResources)
                {
                    File.WriteAllBytes(Path.Combine(slamConfigFolder, p.Key), p.Value);
                }

                errorMessage = "";
                return true;
            }
            catch (Exception e)
            {
                errorMessage = $"Exception trying to copy the parameter files. ({e.Message}).";
                return false;
            }
        }
    }
}
