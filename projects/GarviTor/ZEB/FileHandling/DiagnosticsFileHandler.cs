/*
 * Reads the video start times from a ZEB diagnostics text file. IsDiagnosticsFile checks that the
 * file is readable and that its first line begins with the expected marker. GetVideoTimes scans
 * the file line by line until it finds a line that holds both start-time tags. It then splits that
 * line on commas and uses GetTimeFromLineElements to parse the number that follows each tag. Both
 * times are scaled before they are returned.
 */
using System;
using System.IO;
using System.Linq;

namespace GarviTor.Zeb.FileHandling
{
    public class DiagnosticsFileHandler
    {
        /// <summary>
        /// Marker that the first line must begin with. The check is a literal prefix test, so
        /// leading whitespace makes it fail.
        /// </summary>
        private const string s_LineStart = @"{diag: [";
        private const string s_SHBStartTimeTag = @"Video start SHB timestamp";
        private const string s_UnixStartTimeTag = @"Video start Unix timestamp";
        /// <summary>
        /// The raw SHB value is multiplied by this, so 1500000 becomes 1.5. The Unix value uses
        /// 1e-3, so 1500 becomes 1.5.
        /// </summary>
        private const double s_SHBTimeScalar = 1e-6;
        private const double s_UnixTimeScalar = 1e-3;

        /// <summary>
        /// Only the first line is read. The rest of the file is not parsed, so passing this check
        /// does not mean GetVideoTimes will succeed.
        /// </summary>
        public static bool IsDiagnosticsFile(string filePath, out string errorMessage)
        {
            errorMessage = "";
            if (!Utilities.FileHandling.FileUtilities.ValidateFileForReading(filePath, "ZEB Diagnostics", out errorMessage))
                return false;

            // Check if the first line contains the specific text
            var firstLine = File.ReadLines(filePath).FirstOrDefault();
            if (!firstLine.StartsWith(s_LineStart))
            {
                errorMessage = "The first line of the Diagnostics file does not start with {diag: [.";
                return false;
            }
            return true;
        }

        public static bool GetVideoTimes(string filePath, out double sHBStartTime, out double unixStartTime, out string errorMessage)
        {
            sHBStartTime = 0.0;
            unixStartTime = 0.0;
            errorMessage = "";
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    errorMessage = "No diagnostics file provided.";
                    return false;
                }
                if (!File.Exists(filePath))
                {
                    errorMessage = "Specified diagnostics file does not exist.";
                    return false;
                }

                using var reader = new StreamReader(filePath);

                // Get the next line of the file and split it by comma. Repeat until the line contains both start-time tags.
                var reachedVideoStartTimeLine = false;
                // The first line containing both tags ends the loop. If neither tag pair appears
                // before the end of the file, the method returns false.
                do
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        errorMessage = "End of diagnostics file reached without finding time information.";
                        return false;
                    }
                    if (line.Contains(s_SHBStartTimeTag) && line.Contains(s_UnixStartTimeTag))
                    {
                        // Split the data line and extract the two time-tags.
                        var lineElements = line.Split(',');

                        // SHB time first
                        if (!GetTimeFromLineElements(lineElements, s_SHBStartTimeTag, out sHBStartTime, out errorMessage))
                            return false;
                        // The SHB value is scaled right after it is parsed. If the Unix tag then
                        // fails to parse, the method returns false, but sHBStartTime already holds
                        // the scaled value.
                        sHBStartTime *= s_SHBTimeScalar;

                        // Unix time second
                        if (!GetTimeFromLineElements(lineElements, s_UnixStartTimeTag, out unixStartTime, out errorMessage))
                            return false;
                        unixStartTime *= s_UnixTimeScalar;

                        reachedVideoStartTimeLine = true;
                    }
                }
                while (!reachedVideoStartTimeLine);
            }
            catch (Exception ex)
            {
                // Read or parse exceptions become a false result, with the exception text kept in
                // the message.
                errorMessage = $"Error reading video time data from file ({ex.Message}).";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The value for a tag is taken from the comma-separated element just after the first
        /// element that contains the tag. The tag and its value must sit in neighbouring elements.
        /// </summary>
        private static bool GetTimeFromLineElements(string[] elements, string tag, out double time, out string errorMessage)
        {
            errorMessage = "";
            time = 0.0;

            // Get index of element containing the time tag
            int timeLineIndex = elements
                .Select((x, i) => x.Contains(tag) ? i : -1)
                .Where(x => x != -1)
                .FirstOrDefault();

            // Check if found and not at end of array
            // Next string should contain the time, e.g. {W3: [1604773743795934].
            if (timeLineIndex < 0 || timeLineIndex+1 >= elements.Length || !double.TryParse(
                elements[timeLineIndex + 1].TrimStart().TrimEnd('}', ']'), out double _time))
            {
                // This branch is reached when the tag is in the last element or the next element
                // does not parse as a double. Before parsing, the element loses its leading
                // whitespace and any trailing '}' and ']', so " 1500000]}" parses as 1500000.
                errorMessage = "Error reading time values from diagnostics file.";
                return false;
            }
            time = _time;
            return true;
        }
    }
}
