/*
 * Chooses the folder that holds FlexNet trusted storage and checks one feature version against it.
 * The folder starts at a default under common application data. SetLicenceFolderFromFileIfExists
 * can take it from license_location.txt beside the program, SetAndStoreLicenceFolder replaces it
 * and rewrites that file, and SetFixedLicenceFolder replaces it for this instance only.
 * IsFeatureVersionLicensed reads whichever folder is set when it runs, so the setters must be
 * called first.
 */
using System;
using System.IO;
using System.Linq;
using FlxDotNetClient;

namespace GarviTor.Licensing.Utilities
{
    /// <summary>
    /// Checks FlexNet features held in the trusted storage of a licence folder. The folder is
    /// the one set, or the one named in license_location.txt beside the program, or the
    /// default under the common application data folder.
    /// </summary>
    public class FlexeraUtilities
    {
        private const string s_LicenceLocationFileName = "license_location.txt";
        private const int s_NearlyExpiredDays = 14;

        private readonly LicensingType m_LicensingType;

        public string LicensingFolder { get; private set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarviTor", "Licensing");

        private static string LicenceLocationFilePath => Path.Combine(AppContext.BaseDirectory, s_LicenceLocationFileName);

        public FlexeraUtilities(LicensingType licensingType)
        {
            m_LicensingType = licensingType;
        }

        public void SetLicenceFolderFromFileIfExists()
        {
            if (!File.Exists(LicenceLocationFilePath))
                return;
            // Only the first line counts, trimmed; an empty file or a blank first line keeps the
            // current folder.
            var folder = File.ReadLines(LicenceLocationFilePath).FirstOrDefault()?.Trim();
            if (!string.IsNullOrEmpty(folder))
                LicensingFolder = folder;
        }

        public void SetAndStoreLicenceFolder(string licensingFolderName)
        {
            LicensingFolder = licensingFolderName;
            // Overwrites the file, so a later SetLicenceFolderFromFileIfExists, here or in another
            // instance, picks up this folder.
            File.WriteAllText(LicenceLocationFilePath, licensingFolderName);
        }

        public void SetFixedLicenceFolder(string licensingFolderName)
        {
            LicensingFolder = licensingFolderName;
        }

        public bool IsFeatureVersionLicensed(LicensedFeature feature, out string errorMessage, out string nearlyExpiredMessage)
        {
            nearlyExpiredMessage = "";
            if (!Directory.Exists(LicensingFolder))
            {
                errorMessage = $"No licence for {feature.Description}: the licence folder '{LicensingFolder}' does not exist.";
                return false;
            }
            var manager = new LicenseManager(LicensingFolder);
            // Takes the first feature whose version string matches exactly and that CanBeAcquired
            // accepts; other versions with the same name are ignored.
            var licence = manager.GetFeatures(feature.Name).FirstOrDefault(f => f.Version == feature.Version && f.CanBeAcquired());
            if (licence == null)
            {
                // With a Success status the message names the feature and version sought; any
                // other status passes on the manager's StatusMessage.
                errorMessage = manager.Status == ErrorCode.Success
                    ? $"No licence for {feature.Description} (feature {feature.Name}, version {feature.Version})."
                    : $"No licence for {feature.Description}: {manager.StatusMessage}.";
                return false;
            }
            errorMessage = "";
            // A licence with no expiry gives a null daysLeft, the comparison is false and no
            // warning is set. With 3.7 days left (under 14), the message says 3 days.
            var daysLeft = (licence.Expiration - DateTime.Now)?.TotalDays;
            if (daysLeft < s_NearlyExpiredDays)
                nearlyExpiredMessage = $"The licence for {feature.Description} expires in {Math.Max(0, (int)daysLeft)} days.";
            return true;
        }
    }
}
