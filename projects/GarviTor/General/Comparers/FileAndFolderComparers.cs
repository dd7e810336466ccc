/*
 * Compares files byte for byte, either one pair or each file of an expected folder against the
 * same-named file in an actual folder, and returns false with a message on the first mismatch or
 * error.
 */
using System;
using System.IO;
using System.Linq;

namespace GarviTor.General.Comparers
{
    public static class FileAndFolderComparers
    {
        public static bool CompareFolderFilesByteWise(string folderOfActualFiles, string folderOfExpectedFiles, out string errorMessage)
        {
            errorMessage = "";

            // Only files listed directly in the expected folder are checked, not subfolders or
            // extra actual files, and the first failure stops the loop.
            foreach (string fileName in Directory.GetFiles(folderOfExpectedFiles).Select(x => Path.GetFileName(x)).ToList())
            {
                if (!CompareFilesByteWise(Path.Combine(folderOfActualFiles, fileName), Path.Combine(folderOfExpectedFiles, fileName), out errorMessage))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool CompareFilesByteWise(string actualFile, string expectedFile, out string errorMessage)
        {
            errorMessage = "";

            try
            {
                var actualBytes = File.ReadAllBytes(expectedFile);
                var expectedBytes = File.ReadAllBytes(actualFile);

                if (!expectedBytes.SequenceEqual(actualBytes))
                {
                    errorMessage = string.Format("File {0} does not match expected.", actualFile);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // A missing or unreadable file gives a false result with the exception text
                // instead of being thrown.
                errorMessage = string.Format("Exception ({0}) when comparing files {1}.", ex.Message, actualFile);
                return false;
            }

            return true;
        }
    }
}
