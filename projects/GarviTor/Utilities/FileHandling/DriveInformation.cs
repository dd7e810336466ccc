using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarviTor.Utilities.FileHandling
{
    public static class DriveInformation
    {
        /// <summary>
        /// The root folders of the removable drives that are ready to use.
        /// </summary>
        public static List<string> GetUsbDevices()
        {
            return DriveInfo.GetDrives()
                .Where(drive => drive.DriveType == DriveType.Removable && drive.IsReady)
                .Select(drive => drive.RootDirectory.FullName)
                .ToList();
        }
    }
}
