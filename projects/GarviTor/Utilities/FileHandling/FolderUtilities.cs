using System;
using System.IO;

namespace GarviTor.Utilities.FileHandling
{
    public static class FolderUtilities
    {
        /// <summary>
        /// Creates the folder that the file will be written to, if it is not there already.
        /// </summary>
        public static bool CreateFolderForFile(string filePath, string fileDescription, out string errorMessage)
        {
            errorMessage = "";
            try
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
                Directory.CreateDirectory(folder);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"Could not create the folder for the {fileDescription} file ({ex.Message}).";
                return false;
            }
        }
    }
}
