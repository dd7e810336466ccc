using System;
using System.IO;

namespace GarviTor.Utilities.FileHandling
{
    public static class FileUtilities
    {
        /// <summary>
        /// Checks that a path is given, names an existing file and that the file can be opened for
        /// reading. On failure errorMessage names the file's description.
        /// </summary>
        public static bool ValidateFileForReading(string filePath, string fileDescription, out string errorMessage)
        {
            errorMessage = "";
            if (string.IsNullOrWhiteSpace(filePath))
            {
                errorMessage = $"No {fileDescription} file given.";
                return false;
            }
            if (!File.Exists(filePath))
            {
                errorMessage = $"The {fileDescription} file does not exist.";
                return false;
            }
            try
            {
                using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"The {fileDescription} file cannot be read ({ex.Message}).";
                return false;
            }
        }
    }
}
