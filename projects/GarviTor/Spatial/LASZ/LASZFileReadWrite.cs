using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using GarviTor.General.Extensions;
using GarviTor.General.Logging;
using GarviTor.Maths.Statistics;
using GarviTor.Spatial.LASZFiles;
using GarviTor.Spatial.PointClouds;
using GarviTor.Spatial.Transformations;
using GarviTor.Utilities.Collections;
using GarviTor.Utilities.FileHandling;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
namespace GarviTor.Spatial.LASZ
{
    /// <summary>
    ///     LASZ File Reading and writing utilities
    ///     Class makes use of laszip.NET (https://www.nuget.org/packages/laszip.net/). This is the dotnet wrapper library for
    ///     laszip.dll (https://rapidlasso.com/laszip/)
    /// </summary>
    public class LASZFileReadWrite
    {
        /// <summary>
        /// Point record byte length for each LAS point data format, 0 to 10. Written headers take
        /// their record length from here, and writes reject any format that is not a key.
        /// </summary>
        private static readonly ReadOnlyDictionary<byte, ushort> s_PointDataFormatRecordLengths = new ReadOnlyDictionary<byte,ushort>(new Dictionary<byte,ushort>
        {
            {0, 20}, {1, 28}, {2, 26}, {3, 34}, {4, 57}, {5, 63}, {6, 30}, {7, 36}, {8, 38}, {9, 59}, {10, 67},
        });
        /// <summary>
        /// Maps each format without RGB to the closest format that has it, e.g. 1 (GPS time) to 3
        /// (GPS time plus RGB). Formats 2, 3, 5, 7, 8 and 10 already carry colour and are left as
        /// they are.
        /// </summary>
        private static readonly ReadOnlyDictionary<byte, byte> s_PointDataFormatUpgradesForColour = new ReadOnlyDictionary<byte, byte>(new Dictionary<byte, byte>
        {
            {0, 2}, {1, 3}, {4, 5}, {6, 7}, {9, 10},
        });
        /// <summary>
        /// Default public header block size for each LAS 1.x minor version. SetDefaultHeaderSize
        /// uses it to rebuild header_size and offset_to_point_data after the version has been
        /// changed.
        /// </summary>
        private static readonly ReadOnlyDictionary<byte, ushort> s_LasDefaultHeaderSize = new ReadOnlyDictionary<byte, ushort>(new Dictionary<byte, ushort>
        {
            {0, 227}, {1, 227}, {2, 227}, {3, 235}, {4, 375}
        });
        #region"Standard Validation Functions"

        private static bool IsMajorVersionValid(byte version)
        {
            return version == 1;
        }

        private static bool IsMinorVersionValid(byte version)
        {
            return (version >= 0) && (version <= 4);
        }

        private static bool IsPointDataFormatValidForVersion(byte majorVersion, byte minorVersion, byte pointDataFormatVersion)
        {
            // Highest point data format allowed for each minor version: 1.0 and 1.1 allow 0 to 1,
            // 1.2 allows up to 3, 1.3 up to 5 and 1.4 up to 10. The major version is not consulted
            // here; callers check it separately.
            switch (minorVersion)
            {
                case 0:
                    return pointDataFormatVersion <= 1;
                case 1:
                    return pointDataFormatVersion <= 1;
                case 2:
                    return pointDataFormatVersion <= 3;
                case 3:
                    return pointDataFormatVersion <= 5;
                case 4:
                    return pointDataFormatVersion <= 10;
                default:
                    return false;
            }
        }

        #endregion

        #region"Number of Points Functions"
        /// <summary>
        /// Parse the input point cloud into a valid .las file, then read the number of points contained
        /// </summary>
        public static bool GetNumberOfPoints(string filePath, out ulong numberOfPoints, out string errorMessage)
        {
            return IsValidLasFile(filePath, out numberOfPoints, out errorMessage);
        }
        public static ulong GetNumberOfPoints(laszip.net.laszip_header header)
        {
            // LAS 1.4 keeps its 64-bit point total in the extended field. Earlier minor versions
            // only have the 32-bit legacy field, so that one is used for them.
            var noPoints = header.extended_number_of_point_records;

            if (header.version_major == 1 && header.version_minor < 4)
                noPoints = header.number_of_point_records;

            return noPoints;
        }
        #endregion
        #region"Las File Validation"
        public static bool IsValidLasFile(string filePath, out string errorMessage)
        {
            return IsValidLasFile(filePath, out _, out errorMessage);
        }
        /// <summary>
        /// Determines whether this instance is specified string is a valid .las/laz file.
        /// </summary>
        /// <param name="filePath">The .LAS/LAZ file.</param>
        /// <param name="numberOfPoints"></param>
        /// <param name="errorMessage"></param>
        /// <returns>
        ///   <c>true</c> if the specified file name is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidLasFile(string filePath, out ulong numberOfPoints, out string errorMessage)
        {
            // Zeroed first so that callers see 0 on every early return.
            numberOfPoints = 0;
            if (!FileUtilities.ValidateFileForReading(filePath, "LAS", out errorMessage))
                return false;

            try
            {
                var lasReader = new laszip.net.laszip_dll();
                using (var inFileStream = new FileStream(filePath, FileMode.Open))
                {
                    // Compression is chosen only by a lower-case ".laz" ending, so "FILE.LAZ" is
                    // opened as uncompressed LAS.
                    var compressed = filePath.EndsWith(".laz");
                    lasReader.laszip_open_reader(inFileStream, ref compressed, false);

                    numberOfPoints = GetNumberOfPoints(lasReader.header);
                    if (numberOfPoints < 1)
                    {
                        errorMessage = "LAS file invalid or contains no points.";
                        return false;
                    }

                    // Reads one point so that a file whose header opens but whose point data
                    // cannot be decoded is also reported as invalid.
                    lasReader.laszip_read_point();
                }
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read error: " + e.Message;
                return false;
            }

            return true;
        }
        #endregion
        #region"LasZ Read Functions"
        /// <summary>
        /// Read the given laz file into a point cloud data 
        /// </summary>
        /// <param name="filePath">The file path out.</param>
        /// <param name="resampleRate"></param>
        /// <param name="cloudDataPoints">PointCloudData collection to add points to</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadLASZFile(string filePath, uint resampleRate, ILasPointReader cloudDataPoints, out laszip.net.laszip_header headerRead, out string errorMessage)
        {
            // A rate of 0 is raised to 1, so the modulo test below never divides by zero and every
            // point is kept.
            if (resampleRate < 1)
                resampleRate = 1;

            var onHeaderAndCountRead = new Func<laszip.net.laszip_dll, int, string>((lasReader, pointCount) =>
            {
                // The reader is sized for the points kept after resampling, rounded up. For
                // example, 10 points at rate 3 keeps indices 0, 3, 6 and 9, so n = ceil(10 / 3) =
                // 4.
                var n = (long)Math.Ceiling((pointCount / (double)resampleRate));
                if (n > CollectionUtilities.MaximumPointsInAList)
                    return string.Format($"Number of {(resampleRate > 1 ? "resampled " : "")}point cloud points exceeds maximum ({CollectionUtilities.MaximumPointsInAList:n0}).");

                cloudDataPoints.InitialisePointCollection((int)n, lasReader.header);
                if (resampleRate > 1)
                {
                    // Every point must still be read, even when it is skipped, because the laszip
                    // reader only moves forward one point at a time.
                    for (uint j = 0; j < pointCount; j++)
                    {
                        lasReader.laszip_read_point();
                        if ((j % resampleRate) == 0)
                            cloudDataPoints.Add(lasReader.point);
                    }
                }
                else
                {
                    for (uint j = 0; j < pointCount; j++)
                    {
                        lasReader.laszip_read_point();
                        cloudDataPoints.Add(lasReader.point);
                    }
                }
                // An empty string tells ReadPoints that the callback succeeded. Any other text is
                // passed back as the error message.
                return string.Empty;
            });

            try
            {
                if (!ReadPoints(filePath, onHeaderAndCountRead, out headerRead, out errorMessage))
                    return false;
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read error: " + e.Message;
                headerRead = null;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Read the given LAZ file into a point cloud data 
        /// </summary>
        /// <param name="filePath">The file path out.</param>
        /// <param name="resampleRate"></param>
        /// <param name="cloudDataPoints">PointCloudData collection to add points to</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadLASZFile(string filePath, uint resampleRate, out List<PointCloudPoint> cloudDataPoints, out laszip.net.laszip_header headerRead, 
            out string errorMessage, Action<string> onProgressUpdate = null)
        {
            onProgressUpdate?.Invoke("Reading the input point cloud....");

            var lasReader = new LasPointReaderList();
            var start = DateTime.Now;
            if (!ReadLASZFile(filePath, resampleRate, lasReader, out headerRead, out errorMessage))
            {
                cloudDataPoints = null;
                return false;
            }

            cloudDataPoints = lasReader.Points;
            onProgressUpdate?.Invoke($"Read complete. {start.FormatProcessingTime("Elapsed time")}, {cloudDataPoints.Count:n0} points");
            return true;
        }
        /// <summary>
        /// Read the given LAZ file into a point cloud data 
        /// </summary>
        /// <param name="filePath">The file path out.</param>
        /// <param name="cloudDataPoints">PointCloudData collection to add points to</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadLASZFile(string filePath, out List<PointCloudPoint> cloudDataPoints, out laszip.net.laszip_header headerRead,
            out string errorMessage, Action<string> onProgressUpdate = null)
        {
            return ReadLASZFile(filePath, 1, out cloudDataPoints, out headerRead, out errorMessage,
                onProgressUpdate);
        }
        #endregion

        #region"LasZ Read/Write Functions"

        /// <summary>
        ///     Reads the and write all points to LASZ file.
        /// </summary>
        /// <param name="inputFilePath">The input file path.</param>
        /// <param name="outputFilePath">The output file path.</param>
        /// <param name="functionToUpdatePointBeforeWrite">Function that takes and updates the input point before writing.</param>
        /// <param name="enforceColour"> </param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns></returns>
        public static bool ReadAndWritePointsToLASZFile(string inputFilePath, string outputFilePath,
            Func<int, laszip.net.laszip_point, laszip.net.laszip_point> functionToUpdatePointBeforeWrite, bool enforceColour, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            return ReadAndWriteSortedPointsToLASZFile(inputFilePath, outputFilePath, enforceColour,out errorMessage, sortedIndicesToWrite: null,
               functionToUpdatePointBeforeWrite: functionToUpdatePointBeforeWrite, onProgressUpdate: onProgressUpdate);
        }

        /// <summary>
        ///     Reads the and write all points to LASZ file.
        /// </summary>
        /// <param name="inputFilePath">The input file path.</param>
        /// <param name="outputFilePath">The output file path.</param>
        /// <param name="sortedIndicesToWrite">Sorted list of integers for points to write to out file</param>
        /// <param name="functionToUpdatePointBeforeWrite">Function that takes and updates the input point before writing.</param>
        /// <param name="enforceColour"> </param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns></returns>
        public static bool ReadAndWriteSortedPointsToLASZFile(string inputFilePath, string outputFilePath, 
            List<int> sortedIndicesToWrite, Func<int, laszip.net.laszip_point, laszip.net.laszip_point> functionToUpdatePointBeforeWrite, 
            bool enforceColour, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            return ReadAndWriteSortedPointsToLASZFile(inputFilePath, outputFilePath, enforceColour, out errorMessage, sortedIndicesToWrite, functionToUpdatePointBeforeWrite, onProgressUpdate);
        }

        /// <summary>
        ///     Reads the and write sorted points to laz file.
        /// </summary>
        /// <param name="inputFilePath">The input file path.</param>
        /// <param name="outputFilePath">The output file path.</param>
        /// <param name="sortedIndicesToWrite">Sorted list of integers for points to write to out file</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns></returns>
        public static bool ReadAndWriteSortedPointsToLASZFile(string inputFilePath, string outputFilePath,
            List<int> sortedIndicesToWrite, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            return ReadAndWriteSortedPointsToLASZFile(inputFilePath, outputFilePath, false, out errorMessage, sortedIndicesToWrite, onProgressUpdate: onProgressUpdate);
        }

        /// <summary>
        ///     Reads LAS file.
        /// </summary>
        /// <param name="inputFilePath">The input file path.</param>
        /// <param name="sortedIndicesToRead">Sorted list of integers for points to read from in file</param>
        /// <param name="headerRead"></param>
        /// <param name="pointXs">The list of output points.</param>
        /// <param name="pointYs"> </param>
        /// <param name="pointZs"> </param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns></returns>
        public static bool ReadSortedPointsFromLASZFile(string inputFilePath, List<int> sortedIndicesToRead,
            out laszip.net.laszip_header headerRead, out double[] pointXs, out double[] pointYs, out double[] pointZs,
            out string errorMessage, Action<string> onProgressUpdate = null)
        {
            var lasPoints = new LasPointReaderArray();
            if (!ReadSortedPointsFromLASZFile(inputFilePath, sortedIndicesToRead, lasPoints, out headerRead, out errorMessage, onProgressUpdate))
            {
                pointXs = null;
                pointYs = null;
                pointZs = null;
                return false;
            }

            pointXs = lasPoints.XValues;
            pointYs = lasPoints.YValues;
            pointZs = lasPoints.ZValues;

            return true;
        }

        /// <summary>
        ///     Reads LAS file.
        /// </summary>
        /// <param name="inputFilePath">The input file path.</param>
        /// <param name="sortedIndicesToRead">Sorted list of integers for points to read from in file</param>
        /// <param name="cloudDataPoints">PointCloudData collection to add points to</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadSortedPointsFromLASZFile(string inputFilePath, List<int> sortedIndicesToRead, ILasPointReader cloudDataPoints, out laszip.net.laszip_header headerRead,
            out string errorMessage, Action<string> onProgressUpdate = null)
        {
            headerRead = null;
            // The index list must be non-empty and sorted ascending. Only the last index is
            // checked against the point count, and the loop below matches indices strictly in
            // order.
            if (sortedIndicesToRead.IsNullOrEmpty())
            {
                errorMessage = "No selected points to read & write.";
                return false;
            }
            var start = DateTime.Now;
            try
            {
                var lasReader = new laszip.net.laszip_dll();
                using (var inFileStream = new FileStream(inputFilePath, FileMode.Open))
                {
                    var compressed = inputFilePath.EndsWith(".laz");
                    lasReader.laszip_open_reader(inFileStream, ref compressed, false);
                    headerRead = lasReader.header;
                    // The header count is cast to int, so the index checks below only work for
                    // files of up to int.MaxValue points.
                    var noPoints = (int)GetNumberOfPoints(headerRead);
                    if (sortedIndicesToRead.Last() >= noPoints)
                    {
                        errorMessage = "Selected point indices greater than number of points in file.";
                        return false;
                    }

                    cloudDataPoints.InitialisePointCollection(sortedIndicesToRead.Count, headerRead);
                    onProgressUpdate?.Invoke("Reading selected point cloud points....");
                    var n = 0;
                    // Seeking straight to the first selected index avoids decoding every point
                    // before it. From there j follows the reader's position, and a point is kept
                    // only when j equals the next wanted index.
                    var startingIndex = sortedIndicesToRead.First();
                    lasReader.laszip_seek_point(startingIndex);
                    var j = startingIndex;
                    while (n < sortedIndicesToRead.Count)
                    {
                        lasReader.laszip_read_point();
                        if (j == sortedIndicesToRead[n])
                        {
                            cloudDataPoints.Add(lasReader.point);
                            n++;
                        }
                        j++;
                    }
                    
                    lasReader.laszip_close_reader();
                }
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read error: " + e.Message;
                return false;
            }

            onProgressUpdate?.Invoke($"Read/Write complete. {start.FormatProcessingTime("Elapsed time")}, {sortedIndicesToRead.Count:n0} points");
            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Read the X values of the given LAZ file
        /// </summary>
        /// <param name="filePath">The file path out.</param>
        /// <param name="xValues">The X values read.</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Progress callback method</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadLASZFileXValues(string filePath, out double[] xValues, out laszip.net.laszip_header headerRead, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            onProgressUpdate?.Invoke("Reading the input point cloud....");

            var lasReader = new LasXReaderArray();
            var start = DateTime.Now;
            if (!ReadLASZFile(filePath, 1, lasReader, out headerRead, out errorMessage))
            {
                xValues = null;
                return false;
            }

            xValues = lasReader.XValues;
            onProgressUpdate?.Invoke($"Read complete. {start.FormatProcessingTime("Elapsed time")}, {xValues.Length:n0} points");
            return true;
        }

        /// <summary>
        /// Read the coordinates of the given LAZ file
        /// </summary>
        /// <param name="filePath">The file path out.</param>
        /// <param name="xValues">The X values read.</param>
        /// <param name="yValues">The Y values read.</param>
        /// <param name="zValues">The Z values read.</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Progress callback method</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadLASZFile(string filePath, out double[] xValues, out double[] yValues, out double[] zValues, out laszip.net.laszip_header headerRead, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            onProgressUpdate?.Invoke("Reading the input point cloud....");

            var lasReader = new LasPointReaderArray();
            var start = DateTime.Now;
            if (!ReadLASZFile(filePath, 1, lasReader, out headerRead, out errorMessage))
            {
                xValues = null;
                yValues = null;
                zValues = null;
                return false;
            }

            xValues = lasReader.XValues;
            yValues = lasReader.YValues;
            zValues = lasReader.ZValues;
            onProgressUpdate?.Invoke($"Read complete. {start.FormatProcessingTime("Elapsed time")}, {xValues.Length:n0} points");
            return true;
        }

        /// <summary>
        /// Read the given LAZ file into a point cloud data 
        /// </summary>
        /// <param name="filePath">The file path out.</param>
        /// <param name="resampleRate">The rate at which to resample the cloud</param>
        /// <param name="reader">PointCloudData collection to add points to</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Progress callback method</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadLASZFile(string filePath, uint resampleRate, ILasPointReader reader, out laszip.net.laszip_header headerRead, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            onProgressUpdate?.Invoke("Reading the input point cloud....");

            var start = DateTime.Now;
            if (!ReadLASZFile(filePath, resampleRate, reader, out headerRead, out errorMessage))
                return false;

            onProgressUpdate?.Invoke($"Read complete. {start.FormatProcessingTime("Elapsed time")}, {reader.Count:n0} points");
            return true;
        }

        /// <summary>
        /// Read the given LAZ file into a point cloud data 
        /// </summary>
        /// <param name="filePath">The file path out.</param>
        /// <param name="reader">PointCloudData collection to add points to</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="description">Text to use for No. 1 in the messages hardcoded for Point cloud description</param>
        /// <param name="onProgressUpdate">Progress callback method</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadLASZFile(string filePath, ILasPointReader reader, out laszip.net.laszip_header headerRead, out string errorMessage, Action<string> onProgressUpdate = null, string description = "input")
        {
            onProgressUpdate?.Invoke($"Reading the {description} point cloud....");

            var start = DateTime.Now;
            if (!ReadLASZFile(filePath,1, reader, out headerRead, out errorMessage))
                return false;

            onProgressUpdate?.Invoke($"Read complete. {start.FormatProcessingTime("Elapsed time")}, {reader.Count:n0} points");
            return true;
        }

        /// <summary>
        /// Read the given LAZ file into a point cloud data 
        /// </summary>
        /// <param name="laszFile">The file path to read.</param>
        /// <param name="subsample">The amount of points to skip in each file.</param>
        /// <param name="normalsFilesDirectory">The normal files available in a directory.</param>
        /// <param name="points">PointCloudData collection to add points to</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The thrown error message(s).</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadLASZFileAndNormalsFiles(string laszFile, uint subsample, string normalsFilesDirectory, out List<PointCloudPoint> points, out laszip.net.laszip_header headerRead, out string errorMessage)
        {
            points = new List<PointCloudPoint>();
            headerRead = null;
            errorMessage = "";
            try
            {
                var lasReader = new laszip.net.laszip_dll();
                using (var inFileStream = new FileStream(laszFile, FileMode.Open))
                {
                    var compressed = laszFile.EndsWith(".laz");
                    lasReader.laszip_open_reader(inFileStream, ref compressed, false);
                    headerRead = lasReader.header;

                    // Files above the in-memory list limit are refused before any normals files
                    // are opened.
                    var numberOfPoints = (int)GetNumberOfPoints(headerRead);
                    if (numberOfPoints > CollectionUtilities.MaximumPointsInAList)
                    {
                        errorMessage = $"Number of point cloud points exceeds maximum ({CollectionUtilities.MaximumPointsInAList:n0}).";
                        return false;
                    }

                    List<BinaryReader> normalBinaryReaders = new List<BinaryReader>();
                    List<long> normalLengths = new List<long>();
                    List<int> indices = new List<int>();
                    DirectoryInfo normalDirInfo = new DirectoryInfo(normalsFilesDirectory);

                    // Each file in the normals directory is opened as a binary stream. Each one
                    // begins with an Int32 point index, followed by blocks of three doubles (X, Y,
                    // Z normal) that belong to consecutive points from that index on. Further
                    // Int32 markers give the next index at which that file resumes.
                    foreach (FileInfo curFileInfo in normalDirInfo.GetFiles())
                    {
                        {

                            normalBinaryReaders.Add(new BinaryReader(new FileStream(curFileInfo.FullName, FileMode.Open)));
                            normalLengths.Add(normalBinaryReaders[normalBinaryReaders.Count - 1].BaseStream.Length);
                            indices.Add(normalBinaryReaders[normalBinaryReaders.Count - 1].ReadInt32());
                        }
                    }

                    // curIndex points at the normals file whose first index is 0, meaning the file
                    // that holds the normal for point 0. smallestIndex tracks the file that will
                    // supply the next run of points; with a single file that is the same file.
                    int curIndex = -1;
                    int smallestIndex = indices[0] == 0 && indices.Count > 1 ? 1 : 0;

                    for (int i = 0; i < indices.Count; i++)
                    {
                        if (indices[i] == 0)
                            curIndex = i;

                        else
                        {
                            if (indices[i] < indices[smallestIndex])
                                smallestIndex = i;
                        }
                    }

                    for (int i = 0; i < numberOfPoints; i++)
                    {
                        lasReader.laszip_read_point();
                        var curPoint = lasReader.point;
                        // One normal is read for every LAS point, including points that
                        // subsampling drops, so the normals streams stay in step with the point
                        // order.
                        var impactVectorX = normalBinaryReaders[curIndex].ReadDouble();
                        var impactVectorY = normalBinaryReaders[curIndex].ReadDouble();
                        var impactVectorZ = normalBinaryReaders[curIndex].ReadDouble();

                        //We subsample for subsampled output
                        if ((i % subsample) == 0)
                        {
                            PointCloudPoint dataPoint = curPoint.FromLazPoint(headerRead);
                            dataPoint.NormalX = impactVectorX;
                            dataPoint.NormalY = impactVectorY;
                            dataPoint.NormalZ = impactVectorZ;
                            points.Add(dataPoint);
                        }

                        // When the current normals file still has data, the next Int32 is read as
                        // the point index where that file continues. At the end of the file it is
                        // closed and its index set to numberOfPoints, so that it is never chosen
                        // again.
                        if (normalBinaryReaders[curIndex].BaseStream.Position != normalLengths[curIndex])
                        {
                            indices[curIndex] = normalBinaryReaders[curIndex].ReadInt32();
                        }
                        else
                        {
                            //We reached the end of the normalBinaryReaders for this file
                            normalBinaryReaders[curIndex].Close();
                            indices[curIndex] = numberOfPoints;


                        }

                        //To determine which file to read next we want one with the smallest index in it
                        //After reading the next point in the file we can pick the normal out for the smallest index
                        //We can repeat this process until we reached the final point of all files
                        if (i + 1 == indices[smallestIndex])
                        {
                            curIndex = smallestIndex;
                            smallestIndex = curIndex == 0 && indices.Count > 1 ? 1 : 0;

                            for (int index = 0; index < indices.Count; index++)
                            {
                                if (index == curIndex)
                                {
                                    continue;
                                }
                                else if (indices[index] < indices[smallestIndex])
                                    smallestIndex = index;

                            }
                        }
                    }
                    lasReader.laszip_close_reader();
                }
            }
            catch (Exception e)
            {
                errorMessage = "LASZ file read error: " + e.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Read the given LAZ file into a point cloud data 
        /// </summary>
        /// <param name="filePath">The file path out.</param>
        /// <param name="octreeBucketSize">The octree bucket size.</param>
        /// <param name="octree">Octree created from cloud data points, made using passed in bucket size</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadLASZFileToOctree(string filePath, uint octreeBucketSize, out Octree octree, out laszip.net.laszip_header headerRead, out string errorMessage)
        {
            octree = null;
            headerRead = null;
            errorMessage = "";

            try
            {
                var lasReader = new laszip.net.laszip_dll();
                using (var inFileStream = new FileStream(filePath, FileMode.Open))
                {
                    var compressed = filePath.EndsWith(".laz");
                    lasReader.laszip_open_reader(inFileStream, ref compressed, false);
                    headerRead = lasReader.header;

                    // The octree bounds are the header box padded by one unit on each side, so
                    // points that lie exactly on the header extents still fall inside the root
                    // cell.
                    octree = new Octree(octreeBucketSize,
                        headerRead.max_x + 1, headerRead.max_y + 1,
                        headerRead.max_z + 1, headerRead.min_x - 1,
                        headerRead.min_y - 1, headerRead.min_z - 1);

                    var numberOfPoints = (int)GetNumberOfPoints(headerRead);
                    if (numberOfPoints > CollectionUtilities.MaximumPointsInAList)
                    {
                        errorMessage = $"Number of point cloud points exceeds maximum ({CollectionUtilities.MaximumPointsInAList:n0}).";
                        return false;
                    }

                    for (var j = 0; j < numberOfPoints; j++)
                    {
                        lasReader.laszip_read_point();
                        var curPoint = lasReader.point;
                        var point = curPoint.Vector3DFromLazPoint(headerRead);
                        // Each point is inserted with its file index and GPS time so that later
                        // lookups can refer back to records in the source file.
                        octree.Insert(j,curPoint.gps_time, point);
                    }

                    lasReader.laszip_close_reader();
                }
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read error: " + e.Message;
                return false;
            }
            // Leaf indices are built only after every point has been inserted. On an early return
            // no leaf indices are set.
            octree.SetLeafIndices();
            return true;
        }

#endregion

        #region"LAZ file clipping functions"

        /// <summary>
        ///     Reads the LAS file.
        /// </summary>
        /// <param name="filePath">The file path in.</param>
        /// <param name="extents">Extent of cloud to read. Pass in null to return all cloud.</param>
        /// <param name="classificationsToIgnore"> </param>
        /// <param name="cloudDataPoints">PointCloudData collection to add points to</param>
        /// <param name="excludedClassifications"></param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadLASZFile(string filePath, ThreeDRange extents, byte[] classificationsToIgnore, 
            out List<PointCloudPoint> cloudDataPoints, out List<PointCloudPoint> excludedClassifications,
            out laszip.net.laszip_header headerRead, out string errorMessage)
        {
            cloudDataPoints = null;
            excludedClassifications = null;
            headerRead = null;
            errorMessage = "";
            try
            {
                var lasReader = new laszip.net.laszip_dll();

                using (var inFileStream = new FileStream(filePath, FileMode.Open))
                {
                    var compressed = filePath.EndsWith(".laz");
                    lasReader.laszip_open_reader(inFileStream, ref compressed, false);
                    headerRead = lasReader.header;

                    var numberOfPoints = GetNumberOfPoints(headerRead);
                    if (numberOfPoints > CollectionUtilities.MaximumPointsInAList)
                    {
                        errorMessage = $"Number of point cloud points exceeds maximum ({CollectionUtilities.MaximumPointsInAList:n0}).";
                        return false;
                    }
                    cloudDataPoints = new List<PointCloudPoint>();
                    excludedClassifications = new List<PointCloudPoint>();
                    // A null extent means no spatial filter at all.
                    if (extents == null)
                        extents = ThreeDRange.SetUnlimited();

                    // With no classifications to ignore, the sentinel -1 matches no real class
                    // byte (0 to 255), so every point inside the extent goes to cloudDataPoints.
                    var onlyUserClassifications = new[] { -1 };
                    if (!classificationsToIgnore.IsNullOrEmpty())
                    {
                        // The byte classes are widened to int so that Contains compares them
                        // against the int sentinel type.
                        onlyUserClassifications = new int[classificationsToIgnore.Length];
                        Array.Copy(classificationsToIgnore, onlyUserClassifications, classificationsToIgnore.Length);
                    }

                    for (ulong numberOfPointsRead = 0; numberOfPointsRead < numberOfPoints; numberOfPointsRead++)
                    {
                        lasReader.laszip_read_point();
                        PointCloudPoint dataPoint = lasReader.point.FromLazPoint(headerRead);
                        if (extents.IsPointWithinExtents(dataPoint.X, dataPoint.Y, dataPoint.Z))
                        {
                            if (onlyUserClassifications.Contains(dataPoint.Classification))
                                excludedClassifications.Add(dataPoint);
                            else
                            cloudDataPoints.Add(dataPoint);
                        }
                    }
                    lasReader.laszip_close_reader();
                }
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read error: " + e.Message;
                return false;
            }
            return true;
        }

#endregion

        #region"LAZ file clipping and writing functions"

        /// <summary>
        /// Reads Slices out specific timestamps from a las file
        /// </summary>
        /// <param name="filePath">Path to the file to read</param>
        /// <param name="orderedNonOverlappingSections">List of the time sections to seperate</param>
        /// <param name="reader"></param>
        /// <param name="headerRead"></param>
        /// <param name="sectionIndices">Indices of points read per section as output</param>
        /// <param name="otherIndices">Indices of points read between whole/partial sections as output</param>
        /// <param name="errorMessage">Error contents when function errors</param>
        /// <param name="onProgressUpdate">Allows to update current status by invoking an action on completion</param>
        /// <returns></returns>
        public static bool ReadLASZFileSplits(string filePath, ILasPointReader reader, List<(double, double)> orderedNonOverlappingSections,
            out laszip.net.laszip_header headerRead, out List<int>[] sectionIndices, out List<int> otherIndices, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            onProgressUpdate?.Invoke("Reading the input point cloud....");
            var start = DateTime.Now;
            var tempOtherIndices = new List<int>();
            // One index list per section, in the same order as orderedNonOverlappingSections.
            // Indices are positions in the source file.
            var tempSectionIndices = new List<int>[orderedNonOverlappingSections.Count];
            // The overall time span of all sections is used as a quick test. A point outside it
            // goes straight to otherIndices without checking each section.
            var earliestStartTime = double.MaxValue;
            var latestEndTime = double.MinValue;

            for (int i = 0; i < orderedNonOverlappingSections.Count; i++)
            {
                if (earliestStartTime > orderedNonOverlappingSections[i].Item1)
                    earliestStartTime = orderedNonOverlappingSections[i].Item1;
                if (latestEndTime < orderedNonOverlappingSections[i].Item2)
                    latestEndTime = orderedNonOverlappingSections[i].Item2;

                tempSectionIndices[i] = new List<int>();
            }

            var onHeaderAndCountRead = new Func<laszip.net.laszip_dll, int, string>((lasReader, pointCount) =>
            {

                if (pointCount > CollectionUtilities.MaximumPointsInAList)
                    return string.Format($"Number of point cloud points exceeds maximum ({CollectionUtilities.MaximumPointsInAList:n0}).");

                reader.InitialisePointCollection(pointCount, lasReader.header);
                // Every point is added to the reader, and its index is recorded in each section
                // whose closed range [start, end] contains its GPS time. A time equal to a shared
                // boundary would therefore count in both sections.
                for (int i = 0; i < pointCount; i++)
                {
                    lasReader.laszip_read_point();
                    reader.Add(lasReader.point);

                    var curGpsTime = lasReader.point.gps_time;

                    if (curGpsTime < earliestStartTime || curGpsTime > latestEndTime)
                    {
                        tempOtherIndices.Add(i);
                    }
                    else
                    {
                        bool insideSection = false;
                        for (int index = 0; index < orderedNonOverlappingSections.Count; index++)
                        {
                            //If its inside the time range then save the indices from the cloud
                            if (curGpsTime >= orderedNonOverlappingSections[index].Item1 && curGpsTime <= orderedNonOverlappingSections[index].Item2)
                            {
                                tempSectionIndices[index].Add(i);
                                insideSection = true;
                            }
                        }

                        //If outside of all time ranges we can still store surplus in a seperate file
                        if (!insideSection)
                            tempOtherIndices.Add(i);
                    }
                }
                return string.Empty;
            });

            try
            {
                if (!ReadPoints(filePath, onHeaderAndCountRead, out headerRead, out errorMessage))
                {
                    sectionIndices = null;
                    otherIndices = null;
                    return false;
                }
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read error: " + e.Message;
                headerRead = null;
                sectionIndices = null;
                otherIndices = null;
                return false;
            }
            onProgressUpdate?.Invoke($"Read complete. {start.FormatProcessingTime("Elapsed time")}, {reader.Count:n0} points");

            sectionIndices = tempSectionIndices;
            otherIndices = tempOtherIndices;
            return true;
        }

        /// <summary>
        /// Reads the and write all points to LASZ file.
        /// </summary>
        /// <param name="inputFilePath">The input file path.</param>
        /// <param name="outputFilePath">The output file path.</param>
        /// <param name="transformation"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">The on progress update.</param>
        /// <returns></returns>
        public static bool ReadTransformAndWritePointsToLASZFile(string inputFilePath, string outputFilePath,
            Matrix<double> transformation, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            var start = DateTime.Now;
            if (!GarviTor.Spatial.Transformations.Transformations.IsValidSizeMatrix(transformation))
            {
                errorMessage = "Transformation matrix invalid.";
                return false;
            }

            // First pass: this reader applies the transformation as points are read and records
            // the transformed coordinates and their extents. These are needed for the header
            // before any point is written.
            var lasPoints = new LasPointReaderTransformationAndArray(transformation);
            laszip.net.laszip_header lasHeader;
            try
            {
                ReadLASZFile(inputFilePath, 1, lasPoints, out lasHeader, out errorMessage);

            }
            catch (Exception e)
            {
                errorMessage = "LAS file initial read error: " + e.Message;
                return false;
            }

            try
            {
                laszip.net.laszip_dll lasWriter = null;

                lasWriter = new laszip.net.laszip_dll();
                lasWriter.laszip_clean();

                // The header takes the transformed point count and bounding box, and the offsets
                // are recentred on the transformed minimum corner.
                if (!SetLASZFileHeader(lasWriter, (uint)lasPoints.Count, lasHeader, lasPoints.Extents.XMin, lasPoints.Extents.XMax,
                    lasPoints.Extents.YMin, lasPoints.Extents.YMax, lasPoints.Extents.ZMin, lasPoints.Extents.ZMax, out errorMessage))
                    return false;


                // Second pass over the same file: each original record is copied with its
                // attributes, and only X, Y and Z are replaced by the transformed values at the
                // same index j.
                var onHeaderAndCountRead = new Func<laszip.net.laszip_dll, int, string>((lasReader, pointCount) =>
                {
                    var onPointsToWrite = new Func<string>(() =>
                    {
                        for (uint j = 0; j < pointCount; j++)
                        {
                            lasReader.laszip_read_point();
                            WritePoint(lasWriter, lasReader.point,
                                lasPoints.XValues[(int)j], lasPoints.YValues[(int)j],
                                lasPoints.ZValues[(int)j]);
                        }
                        return string.Empty;
                    });

                    if (!WritePoints(outputFilePath, lasWriter, onPointsToWrite, out var err))
                        return err;

                    return string.Empty;
                });
                if (!ReadPoints(inputFilePath, onHeaderAndCountRead, out _, out errorMessage))
                    return false;

            }
            catch (Exception e)
            {
                errorMessage = "LAS file read/write error: " + e.Message;
                return false;
            }
            onProgressUpdate?.Invoke($"Read/Write complete. {start.FormatProcessingTime("Elapsed time")}, {GetNumberOfPoints(lasHeader):n0} points");
            errorMessage = "";
            return true;
        }

        /// <summary>
        ///     Writes LAS file.
        /// </summary>
        /// <param name="outputFilePath">The output file path out.</param>
        /// <param name="pointCloudData">The input point cloud to create laz file from.</param>
        /// <param name="sortedIndices">Write out indices in this ascending order</param>
        /// <param name="header"></param>
        /// <param name="enforceColour"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="extents">Number of points and extent of output file.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns>
        ///     <c>true</c> if write successful; otherwise, <c>false</c>.
        /// </returns>
        public static bool WriteLASZFile(string outputFilePath, PointCloudData pointCloudData, int[] sortedIndices, 
            laszip.net.laszip_header header, bool enforceColour, out string errorMessage, 
            ref ThreeDRange extents, Action<string> onProgressUpdate = null)
        {
            onProgressUpdate?.Invoke("Writing the output point cloud....");
            var start = DateTime.Now;
            if (enforceColour)
            {
                EnforceColourInHeader(ref header);
                SetDefaultHeaderSize(ref header);
            }

            if (!(IsMajorVersionValid(header.version_major) && (IsMinorVersionValid(header.version_minor) &&
                IsPointDataFormatValidForVersion(header.version_major, header.version_minor, header.point_data_format) &&
                s_PointDataFormatRecordLengths.ContainsKey(header.point_data_format))))
            {
                errorMessage = "Invalid version or format requested.";
                return false;
            }

            if ((pointCloudData == null) || (pointCloudData.XValues == null) || (pointCloudData.XValues.Length < 1))
            {
                errorMessage = "No cloud data to write to LAS file.";
                return false;
            }

            // When no extents are given they are computed from the selected indices only. The
            // value is returned to the caller through ref.
            extents = extents ?? ThreeDRange.Create(pointCloudData.XValues, pointCloudData.YValues, pointCloudData.ZValues, sortedIndices);

            try
            {
                var lasWriter = new laszip.net.laszip_dll();
                lasWriter.laszip_clean();

                // sortedIndices sets both the point count in the header and which points get
                // written. The enforceColour upgrade must come before the validation above, so the
                // upgraded format is the one that gets checked.
                if (!SetLASZFileHeader(lasWriter, (uint)sortedIndices.Length, header, extents, true, out errorMessage))
                    return false;

                if (!WritePoints(outputFilePath, lasWriter, pointCloudData, sortedIndices, out errorMessage))
                    return false;
            }
            catch (Exception e)
            {
                errorMessage = "LAS file write error: " + e.Message;
                return false;
            }
            onProgressUpdate?.Invoke($"Write complete. {start.FormatProcessingTime("Elapsed time")}, {sortedIndices.Count():n0} points");
            return true;
        }

        /// <summary>
        ///     Writes the point cloud file, considering changes made by onPointModify.
        /// </summary>
        /// <param name="inputFilePath">The input file path out.</param>
        /// <param name="outputFilePath">The output file path out.</param>
        /// <param name="pointCloudData">The point cloud data.</param>
        /// <param name="extents">The extents.</param>
        /// <param name="pointIndicesToWrite">The point indices to write.</param>
        /// <param name="errorMessage">The error message, if applicable.</param>
        /// <param name="updateOffsets">Whether to include offsets in calculation</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns><c>true</c> if the operation is successful; otherwise, <c>false</c>.</returns>
        public static bool ReadWriteModifiedPointsToLASZFile(string inputFilePath, string outputFilePath,
            PointCloudData pointCloudData, ThreeDRange extents, int[] pointIndicesToWrite, out string errorMessage, 
            bool updateOffsets = true, Action<string> onProgressUpdate = null)
        {
            var start = DateTime.Now;
            errorMessage = string.Empty;
            int numberOfPointsToWrite = pointIndicesToWrite.Length;

            // Each attribute comes from memory only when its array is non-empty. Otherwise the
            // value stored in the input file is used for that point.
            var xValuesInMemory = (pointCloudData.XValues != null) && !(pointCloudData.XValues.Length == 0);
            var yValuesInMemory = (pointCloudData.YValues != null) && !(pointCloudData.YValues.Length == 0);
            var zValuesInMemory = (pointCloudData.ZValues != null) && !(pointCloudData.ZValues.Length == 0);
            var intensityValuesInMemory = (pointCloudData.Intensity != null) && !(pointCloudData.Intensity.Length == 0);
            var gpsTimeValuesInMemory = (pointCloudData.GpsTime != null) && !(pointCloudData.GpsTime.Length == 0);
            var rgbValuesInMemory = (pointCloudData.RGB != null) && !(pointCloudData.RGB.Length == 0);
            var classificationValuesInMemory = (pointCloudData.Classifications != null) && !(pointCloudData.Classifications.Length == 0);

            try
            {
                var lasWriter = new laszip.net.laszip_dll();
                lasWriter.laszip_clean();

                ushort sourceID = 0;
                int pointsInFile = 0;
                laszip.net.laszip_header fileScaling = null;
                // The header callback runs before any point is read. It records the file source ID
                // used for all rewritten points and sets the writer header from the given extents.
                // The writer header is built on the reader's header object, so the file's scales,
                // offsets and point count are kept first for the coordinates that are not in memory.
                Func<laszip.net.laszip_header, string> onHeaderRead = ((lasHeader) =>
                {
                    sourceID = lasHeader.file_source_ID;
                    pointsInFile = (int)GetNumberOfPoints(lasHeader);
                    fileScaling = new laszip.net.laszip_header
                    {
                        x_scale_factor = lasHeader.x_scale_factor, y_scale_factor = lasHeader.y_scale_factor, z_scale_factor = lasHeader.z_scale_factor,
                        x_offset = lasHeader.x_offset, y_offset = lasHeader.y_offset, z_offset = lasHeader.z_offset,
                    };
                    if (!SetLASZFileHeader(lasWriter, (uint)numberOfPointsToWrite, lasHeader, 
                        extents, updateOffsets, out var err))
                        return err;

                    return string.Empty;
                });
                Func<laszip.net.laszip_dll, int, string> onPointsRead = ((lasReader, pointCount) =>
                {
                    var onPointsToWrite = new Func<string>(() =>
                    {
                        var counter = 0;
                        var curPointIndex = pointIndicesToWrite[counter];
                        double dX = 0;
                        double dY = 0;
                        ushort curIntensityValue = 0;
                        double curGpsTime = 0;
                        var curRGB = new ushort[3];
                        byte curClassificationValue = 0;

                        // The input is read strictly forward. Once the reader reaches the next
                        // wanted index, one point is written and the loop moves on to the next
                        // wanted index. pointIndicesToWrite must be ascending, and the loop stops
                        // early once every index has been written.
                        for (int j = 0; j < pointsInFile; j++)
                        {
                            lasReader.laszip_read_point();
                            var point = lasReader.point;
                            if (j >= curPointIndex)
                            {
                                var curXValue = xValuesInMemory ? pointCloudData.XValues[curPointIndex] : LasLazUtilities.XFromPoint(point, fileScaling);
                                dY = yValuesInMemory ? pointCloudData.YValues[curPointIndex] : LasLazUtilities.YFromPoint(point, fileScaling);
                                dX = zValuesInMemory ? pointCloudData.ZValues[curPointIndex] : LasLazUtilities.ZFromPoint(point, fileScaling);
                                curIntensityValue = intensityValuesInMemory ? pointCloudData.Intensity[curPointIndex] : point.intensity;
                                curGpsTime = gpsTimeValuesInMemory ? pointCloudData.GpsTime[curPointIndex] : point.gps_time;
                                curRGB = rgbValuesInMemory ? pointCloudData.RGB[curPointIndex] : point.rgb;
                                curClassificationValue = classificationValuesInMemory ? pointCloudData.Classifications[curPointIndex] : point.classification;

                                //Create new point to write that includes the required pointdata from memory
                                var onePointToWrite =
                                    new PointCloudPoint(curXValue, dY, dX,
                                        curIntensityValue,
                                        sourceID, 0, curGpsTime,
                                        curRGB, curClassificationValue);

                                WritePoint(lasWriter, onePointToWrite);

                                counter++;
                                if (counter == numberOfPointsToWrite)
                                    break;

                                curPointIndex = pointIndicesToWrite[counter];
                            }
                        }
                        return string.Empty;
                    });

                    if (!WritePoints(outputFilePath, lasWriter, onPointsToWrite, out var err))
                        return err;
                    return string.Empty;
                });

                if (!ReadPoints(inputFilePath, onPointsRead, onHeaderRead, out _, out errorMessage))
                    return false;
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read/write error: " + e.Message;
                return false;
            }

            onProgressUpdate?.Invoke($"Read/Write complete. {start.FormatProcessingTime("Elapsed time")}, {(numberOfPointsToWrite):n0} points");
            return true;
        }

        /// <summary>
        /// Writes the cloud with updated classifications, inserting the interpolated points by GPS time
        /// </summary>
        /// <param name="inputFilePath">The input file path.</param>
        /// <param name="outputFilePath">The output file path.</param>
        /// <param name="pointCloudData">The point cloud data.</param>
        /// <param name="extents">The extents.</param>
        /// <param name="sortedUnInterpolatedIndices">The sorted un interpolated indices.</param>
        /// <param name="sortedInterpolatedIndices">The sorted interpolated indices.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="updateOffsets">Whether to include offsets in calculation</param>
        /// <param name="onProgressUpdate">Progress callback method</param>
        /// <returns>
        ///   <c>true</c> if file was successfully read; otherwise, <c>false</c>.
        /// </returns>
        public static bool ReadWriteReclassifyPointsToLASZFile(string inputFilePath, string outputFilePath,
            PointCloudData pointCloudData, ThreeDRange extents, int[] sortedUnInterpolatedIndices, int[] sortedInterpolatedIndices, 
            out string errorMessage, bool updateOffsets = true, Action<string> onProgressUpdate = null)
        {
            var start = DateTime.Now;
            var unInterpolatedIndicesCount = sortedUnInterpolatedIndices.Length;
            var interpolatedDataIndicesCount = sortedInterpolatedIndices?.Length ?? 0;
            var totalNumberOfPointsToWrite = (unInterpolatedIndicesCount + interpolatedDataIndicesCount);

            try
            {
                laszip.net.laszip_dll lasWriter = null;

                lasWriter = new laszip.net.laszip_dll();
                lasWriter.laszip_clean();

                ushort sourceID = 0;
                Func<laszip.net.laszip_header, string> onHeaderRead = ((lasHeader) =>
                {
                    // The source ID is captured from the input header, because interpolated points
                    // have no source record of their own.
                    sourceID = lasHeader.file_source_ID;
                    if (!SetLASZFileHeader(lasWriter,(uint)totalNumberOfPointsToWrite, lasHeader,
                        extents.XMin, extents.XMax, extents.YMin,
                        extents.YMax, extents.ZMin, extents.ZMax, updateOffsets, out var err))
                        return err;

                    return string.Empty;
                });

                // Original points, chosen by ascending index, are merged with interpolated points
                // ordered by GPS time, so the output stays in time order. Original coordinates and
                // classification come from pointCloudData at the source index.
                var onHeaderAndCountRead = new Func<laszip.net.laszip_dll, int,string>((lasReader, pointCount) =>
                {
                    var onPointsToWrite = new Func<string>(() =>
                    {
                        //Reset the current index
                        uint currentCloudPoint = 0;
                        int curUnInterpolatedCounter = 0;
                        int curUnInterpolatedIndex = 0;
                        // With original points to write, the reader seeks to the first one, so
                        // currentCloudPoint and the reader position start out the same.
                        if (unInterpolatedIndicesCount > 0)
                        {
                            currentCloudPoint = (uint)sortedUnInterpolatedIndices[curUnInterpolatedCounter];
                            lasReader.laszip_seek_point(currentCloudPoint);
                        }
                        
                        //Prep some values when interpolated points are present
                        bool interpolatedPointsLeftToAdd = interpolatedDataIndicesCount > 0;
                        if (interpolatedPointsLeftToAdd)
                        {
                            var curInterpolatedIndex = 0;
                            var curInterpolatedCloudIndex = sortedInterpolatedIndices[curInterpolatedIndex];
                            var curInterpolatedTime = pointCloudData.GpsTime[curInterpolatedCloudIndex];

                            while (curUnInterpolatedCounter < unInterpolatedIndicesCount && interpolatedPointsLeftToAdd)
                            {
                                curUnInterpolatedIndex = sortedUnInterpolatedIndices[curUnInterpolatedCounter];
                                
                                // First we check if we need to skip in the unmodified file
                                for (; curUnInterpolatedIndex != currentCloudPoint; currentCloudPoint++)
                                    lasReader.laszip_read_point();

                                //Read the next point so we can compare with the next interpolated point
                                lasReader.laszip_read_point();

                                //First add all interpolated points that came before this gpsTime
                                while (interpolatedPointsLeftToAdd && curInterpolatedTime < lasReader.point.gps_time)
                                {
                                    var onePointToWrite =
                                        new PointCloudPoint(pointCloudData.XValues[curInterpolatedCloudIndex],
                                            pointCloudData.YValues[curInterpolatedCloudIndex],
                                            pointCloudData.ZValues[curInterpolatedCloudIndex],
                                            pointCloudData.Intensity[curInterpolatedCloudIndex], sourceID, 0,
                                            curInterpolatedTime,
                                            pointCloudData.RGB[curInterpolatedCloudIndex],
                                            pointCloudData.Classifications[curInterpolatedCloudIndex]);

                                    WritePoint(lasWriter, onePointToWrite);

                                    curInterpolatedIndex++;
                                    if (curInterpolatedIndex < interpolatedDataIndicesCount)
                                    {
                                        curInterpolatedCloudIndex = sortedInterpolatedIndices[curInterpolatedIndex];
                                        curInterpolatedTime = pointCloudData.GpsTime[curInterpolatedCloudIndex];
                                    }
                                    else
                                        interpolatedPointsLeftToAdd = false;
                                }

                                //Then add the point found in the loop

                                //This is OK as the only value that could be modified by the processing work is the Classification
                                lasReader.point.classification =
                                    pointCloudData.Classifications[currentCloudPoint];
                                WritePoint(lasWriter, lasReader.point,
                                    pointCloudData.XValues[currentCloudPoint],
                                    pointCloudData.YValues[currentCloudPoint],
                                    pointCloudData.ZValues[currentCloudPoint]);

                                curUnInterpolatedCounter++;
                                currentCloudPoint++;
                            }

                            //Finish by adding all remaining interpolated points
                            for (; curInterpolatedIndex < interpolatedDataIndicesCount; curInterpolatedIndex++)
                            {
                                curInterpolatedCloudIndex = sortedInterpolatedIndices[curInterpolatedIndex];
                                var onePointToWrite =
                                    new PointCloudPoint(
                                        pointCloudData.XValues[curInterpolatedCloudIndex],
                                        pointCloudData.YValues[curInterpolatedCloudIndex],
                                        pointCloudData.ZValues[curInterpolatedCloudIndex],
                                        pointCloudData.Intensity[curInterpolatedCloudIndex], sourceID, 0,
                                        pointCloudData.GpsTime[curInterpolatedCloudIndex],
                                        pointCloudData.RGB[curInterpolatedCloudIndex],
                                        pointCloudData.Classifications[curInterpolatedCloudIndex]);

                                WritePoint(lasWriter, onePointToWrite);
                            }
                        }

                        //Add all remaining un-interpolated points updating point index along the way
                        while (curUnInterpolatedCounter < unInterpolatedIndicesCount)
                        {
                            curUnInterpolatedIndex = sortedUnInterpolatedIndices[curUnInterpolatedCounter];

                            // First we check if we need to skip in the unmodified file
                            for (; curUnInterpolatedIndex != currentCloudPoint; currentCloudPoint++)
                                lasReader.laszip_read_point();

                            //Read the next point 
                            lasReader.laszip_read_point();

                            //This is OK as the only value that could be modified by the processing work is the Classification
                            lasReader.point.classification =
                                pointCloudData.Classifications[currentCloudPoint];
                            WritePoint(lasWriter, lasReader.point,
                                pointCloudData.XValues[currentCloudPoint],
                                pointCloudData.YValues[currentCloudPoint],
                                pointCloudData.ZValues[currentCloudPoint]);

                            curUnInterpolatedCounter++;
                            currentCloudPoint++;
                        }
                        return string.Empty;
                    });

                    if (!WritePoints(outputFilePath, lasWriter, onPointsToWrite, out var err))
                        return err;
                    return string.Empty;
                });
                if (!ReadPoints(inputFilePath, onHeaderAndCountRead, onHeaderRead, out _,out errorMessage))
                    return false;
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read/write error: " + e.Message;
                return false;
            }
            onProgressUpdate?.Invoke($"Read/Write complete. {start.FormatProcessingTime("Elapsed time")}, {totalNumberOfPointsToWrite:n0} points");
            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Reads a slices and writes data in ordered partition whilst merging any surplus
        /// </summary>
        /// <param name="inputFilePath">Input LAS file</param>
        /// <param name="orderedNonOverlappingSections">List of time sections that should not overlap with any other surplus</param>
        /// <param name="outputFilePathOfOtherPoints">Leftover surplus output file path</param>
        /// <param name="errorMessage">Error message if function unsuccesful</param>
        /// <param name="onProgressUpdate">Functionality to update after each section has been written</param>
        /// <returns>a flag indicating the scans were read and written successfully</returns>
        public static bool ReadSplitAndWrite(string inputFilePath, List<Tuple<string, double, double>> orderedNonOverlappingSections,
            string outputFilePathOfOtherPoints,
            out string errorMessage, Action<string> onProgressUpdate = null)
        {
            // The overload with no distance filter uses an unbounded range with every scanner
            // position at the origin, so no point is dropped by distance.
            var scanDistanceExtents = new OneDRange
            {
                Minimum = double.MinValue,
                Maximum = double.MaxValue
            };
            var scannerPositions = new List<Vector<double>>();
            var centrePoint = new double[3];
            for (int i = 0; i < orderedNonOverlappingSections.Count; i++)
                scannerPositions.Add(Vector<double>.Build.DenseOfArray(centrePoint));

            return ReadSplitAndWrite(inputFilePath, orderedNonOverlappingSections, outputFilePathOfOtherPoints, out errorMessage, scanDistanceExtents, scannerPositions, onProgressUpdate);
        }

        /// <summary>
        /// Reads a slices and writes data in ordered partition whilst merging any surplus
        /// </summary>
        /// <param name="inputFilePath">Input LAS file</param>
        /// <param name="orderedNonOverlappingSections">List of time sections that should not overlap with any other surplus</param>
        /// <param name="outputFilePathOfOtherPoints">Leftover surplus output file path</param>
        /// <param name="errorMessage">Error message if function unsuccesful</param>
        /// <param name="pointDistanceExtents">Set distance extent to filter the point cloud by point scanner distance</param>
        /// <param name="scannerPositions">A list of scanner positions used (in order)</param>
        /// <param name="onProgressUpdate">Functionality to update after each section has been written</param>
        /// <returns></returns>
        public static bool ReadSplitAndWrite(string inputFilePath, List<Tuple<string, double, double>> orderedNonOverlappingSections,
            string outputFilePathOfOtherPoints,
            out string errorMessage, OneDRange pointDistanceExtents, List<Vector<double>> scannerPositions, Action<string> onProgressUpdate = null)
        {
            var start = DateTime.Now;
            var writeOtherPointsFile = !string.IsNullOrEmpty(outputFilePathOfOtherPoints);

            //When no splits are present
            if (orderedNonOverlappingSections.IsNullOrEmpty())
            {
                if (string.IsNullOrEmpty(outputFilePathOfOtherPoints))
                {
                    errorMessage = "No outputs defined in cloud extractor writing function.";
                    return false;
                }
                
                if (!FolderUtilities.CreateFolderForFile(outputFilePathOfOtherPoints, "output point cloud", out errorMessage))
                    return false;

                File.Copy(inputFilePath, outputFilePathOfOtherPoints, true);
                return true;
            }

            // Sections are normalised and checked before reading. A section given as
            // end-before-start is swapped in the list in place.
            if (!EnsureTimesInOrder(orderedNonOverlappingSections, out errorMessage))
                return false;

            //Read the input point cloud 
            try
            {
                var lasReader = new laszip.net.laszip_dll();
                using (var inFileStream = new FileStream(inputFilePath, FileMode.Open))
                {
                    var compressed = inputFilePath.EndsWith(".laz");
                    lasReader.laszip_open_reader(inFileStream, ref compressed, false);

                    var header = lasReader.header;
                    var numberOfPoints = (int)GetNumberOfPoints(header);
                    var currentSectionIndex = 0;

                    var curOutputFilePath = orderedNonOverlappingSections[currentSectionIndex].Item1;
                    var startTime = orderedNonOverlappingSections[currentSectionIndex].Item2;
                    var endTime = orderedNonOverlappingSections[currentSectionIndex].Item3;

                    var currentScannerPosition = new PointCloudPoint(scannerPositions[currentSectionIndex][0], scannerPositions[currentSectionIndex][1], scannerPositions[currentSectionIndex][2], 0, 0, 0, 0);

                    ThreeDRange sectionExtents = null;
                    ThreeDRange leftoverExtents = null;

                    bool insideRange = false;
                    bool leftoverPointsCompleted = false;
                    List<laszip.net.laszip_point> sectionPoints = null;
                    List<laszip.net.laszip_point> leftoverPoints = null;

                    //Read all points and sort them based on time range
                    for (int i = 0; i < numberOfPoints; i++)
                    {
                        //Read only 1 points
                        lasReader.laszip_read_point();
                        var curPoint = lasReader.point;
                        PointCloudPoint dataPoint = curPoint.FromLazPoint(header);

                        //Filter out point if outside specified scanner distance extent
                        if (!pointDistanceExtents.IsWithinExtents((dataPoint - currentScannerPosition).Norm()))
                            continue;

                        //Write out all leftover points to a single file
                        if (leftoverPointsCompleted)
                        {
                            if (writeOtherPointsFile)
                                AddPointToSection(ref leftoverPoints, ref leftoverExtents, curPoint);
                            else //If nothing to write out early out of the loop since we do not care about leftover points
                                break;
                        }
                        //Find in which section the current point is
                        else
                        {
                            var curGpsTime = curPoint.gps_time;
                            //Start new section
                            if (!insideRange)
                            {
                                if (curGpsTime >= startTime)
                                {
                                    insideRange = true;
                                    AddPointToSection(ref sectionPoints, ref sectionExtents, curPoint);
                                }
                                else
                                {
                                    //If not added to any other section it is added to the surplus
                                    if (writeOtherPointsFile)
                                        AddPointToSection(ref leftoverPoints, ref leftoverExtents, curPoint);
                                }
                            }
                            //All points in this range
                            else if (curGpsTime <= endTime)
                            {
                                AddPointToSection(ref sectionPoints, ref sectionExtents, curPoint);
                            }
                            //Store the just read point(s) to be added to the next section
                            else
                            {
                                // The first point after a section's end goes to the leftovers, not
                                // to the next section, even when its time already lies inside the
                                // next range.
                                if (writeOtherPointsFile)
                                    AddPointToSection(ref leftoverPoints, ref leftoverExtents, curPoint);

                                insideRange = false;
                                if (!WriteSectionOfPoints(curOutputFilePath, header, sectionPoints, sectionExtents, out errorMessage, onProgressUpdate))
                                    return false;

                                //Clear the old file for the next cycle
                                sectionPoints = null;
                                sectionExtents = null;

                                //Push the next section in queue if there is one
                                currentSectionIndex++;
                                if (currentSectionIndex < orderedNonOverlappingSections.Count)
                                {
                                    curOutputFilePath = orderedNonOverlappingSections[currentSectionIndex].Item1;
                                    startTime = orderedNonOverlappingSections[currentSectionIndex].Item2;
                                    endTime = orderedNonOverlappingSections[currentSectionIndex].Item3;

                                    currentScannerPosition = new PointCloudPoint(scannerPositions[currentSectionIndex][0], scannerPositions[currentSectionIndex][1],
                                        scannerPositions[currentSectionIndex][2], 0, 0, 0, 0);
                                }
                                //else continue reading remaining points
                                else
                                {
                                    leftoverPointsCompleted = true;
                                }
                            }
                        }
                    }
                    //Write out remaining sections
                    if (!sectionPoints.IsNullOrEmpty())
                    {
                        if (!WriteSectionOfPoints(curOutputFilePath, header, sectionPoints, sectionExtents, out errorMessage, onProgressUpdate))
                            return false;
                    }

                    if (writeOtherPointsFile)
                    {
                        if (!WriteSectionOfPoints(outputFilePathOfOtherPoints, header, leftoverPoints, leftoverExtents, out errorMessage, onProgressUpdate))
                            return false;
                    }
                }
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read error: " + e.Message;
                return false;
            }
            onProgressUpdate?.Invoke($"Writes complete. {start.FormatProcessingTime("Elapsed time")}");
            errorMessage = "";
            return true;
        }

        #endregion

        #region"LAZ FilePartitioning helpers"

        private static bool EnsureTimesInOrder(List<Tuple<string, double, double>> orderedNonOverlappingSections, out string errorMessage)
        {
            // Each section's start must be no earlier than the previous section's end. Equal
            // boundaries are accepted. An inverted pair is swapped first, so 10 to 5 is checked as
            // 5 to 10.
            double previousEndTime = -1;
            for (int i = 0; i < orderedNonOverlappingSections.Count; i++)
            {
                if (orderedNonOverlappingSections[i].Item2 > orderedNonOverlappingSections[i].Item3)
                {
                    orderedNonOverlappingSections[i] = new Tuple<string, double, double>(orderedNonOverlappingSections[i].Item1, orderedNonOverlappingSections[i].Item3, orderedNonOverlappingSections[i].Item2);
                }

                if (i > 0 && orderedNonOverlappingSections[i].Item2 < previousEndTime)
                {
                    errorMessage = "Time periods for point cloud slicing are not ordered or overlapping.";
                    
                    
                    return false;
                }
                previousEndTime = orderedNonOverlappingSections[i].Item3;
            }
            errorMessage = "";
            return true;
        }

        private static bool EnsureTimesInOrder(List<(double, double)> orderedNonOverlappingSections, out string errorMessage)
        {
            // Unlike the tuple-of-three overload, an empty list is an error here.
            if(orderedNonOverlappingSections==null || orderedNonOverlappingSections.Count==0)
            {
                errorMessage = "Could not find any time periods for point cloud slicing.";
                return false;
            }
            double previousEndTime = -1;
            for (int i = 0; i < orderedNonOverlappingSections.Count; i++)
            {
                if (orderedNonOverlappingSections[i].Item1 > orderedNonOverlappingSections[i].Item2)
                {
                    orderedNonOverlappingSections[i] = (orderedNonOverlappingSections[i].Item2, orderedNonOverlappingSections[i].Item1);
                }

                if (orderedNonOverlappingSections[i].Item1 < previousEndTime && i > 0)
                {
                    errorMessage = "Time periods for point cloud slicing are not ordered or overlapping.";
                    return false;
                }
                previousEndTime = orderedNonOverlappingSections[i].Item2;
            }
            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Keeps raw laszip points and extents in the file's integer units (X, Y, Z before scale
        /// and offset). WriteSectionOfPoints converts the extents to real coordinates later. Points
        /// are deep-copied because laszip reuses a single point object for every read.
        /// </summary>
        private static void AddPointToSection(ref List<laszip.net.laszip_point> sectionPoints,
            ref ThreeDRange extents, laszip.net.laszip_point point)
        {
            if (sectionPoints == null)
            {
                sectionPoints = new List<laszip.net.laszip_point> { point.DeepCopy() };
                // The first point both creates the list and sets a zero-size box, so the ref
                // extents must be null whenever the list is null.
                extents = new ThreeDRange(point.X, point.X, point.Y, point.Y, point.Z, point.Z);
                return;
            }
            sectionPoints.Add(point.DeepCopy());

            //Update exntents if points falls outside
            if (point.X < extents.XMin)
                extents.XMin = point.X;
            else if (point.X > extents.XMax)
                extents.XMax = point.X;
            if (point.Y < extents.YMin)
                extents.YMin = point.Y;
            else if (point.Y > extents.YMax)
                extents.YMax = point.Y;
            if (point.Z < extents.ZMin)
                extents.ZMin = point.Z;
            else if (point.Z > extents.ZMax)
                extents.ZMax = point.Z;

        }

        private static bool WriteSectionOfPoints(string outputFilePath, laszip.net.laszip_header headerRead, List<laszip.net.laszip_point> points,
            ThreeDRange extents, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            // An empty section is not an error. It is reported through progress and no file is
            // created.
            if (points.IsNullOrEmpty())
            {
                onProgressUpdate?.Invoke($"No points available to write for {Path.GetFileName(outputFilePath)}. No scan was written.");
                errorMessage = "";
                return true;
            }

            var lasWriter = new laszip.net.laszip_dll();
            lasWriter.laszip_clean();

            // Extents collected in integer units are converted to real coordinates: real = raw ×
            // scale + offset. For example, raw 1200 with scale 0.01 and offset 500 gives 512. The
            // extents object is changed in place.
            extents.XMin = extents.XMin * headerRead.x_scale_factor + headerRead.x_offset;
            extents.XMax = extents.XMax * headerRead.x_scale_factor + headerRead.x_offset;

            extents.YMin = extents.YMin * headerRead.y_scale_factor + headerRead.y_offset;
            extents.YMax = extents.YMax * headerRead.y_scale_factor + headerRead.y_offset;

            extents.ZMin = extents.ZMin * headerRead.z_scale_factor + headerRead.z_offset;
            extents.ZMax = extents.ZMax * headerRead.z_scale_factor + headerRead.z_offset;

            // The input offsets are kept, because the raw integer coordinates were encoded against
            // them and are written back unchanged.
            if (!SetLASZFileHeader(lasWriter, (uint)points.Count, headerRead, 
                extents, false, out errorMessage))
                return false;

            //Write scan to output location
            var directoryPath = Path.GetDirectoryName(outputFilePath);
            try
            {
                Directory.CreateDirectory(directoryPath);
            }
            catch (Exception e)
            {
                errorMessage = $"Error while creating directory to write file(s) to ({directoryPath}): {e.Message}";
                return false;
            }
            onProgressUpdate?.Invoke($"Writing the {Path.GetFileName(outputFilePath)} point cloud, {points.Count:n0} points...");

            var compress = outputFilePath.EndsWith(".laz");
            if (lasWriter.laszip_open_writer(outputFilePath, compress) != 0)
            {
                errorMessage = "Error creating LAS file writer: " + lasWriter.laszip_get_error();
                return false;
            }

            foreach (var point in points)
            {
                lasWriter.laszip_set_point(point);
                if (lasWriter.laszip_write_point() != 0)
                {
                    errorMessage = "Error creating LAS file writer: " + lasWriter.laszip_get_error();
                    return false;
                }
            }

            if (lasWriter.laszip_close_writer() != 0)
            {
                errorMessage = "Error creating LAS file writer: " + lasWriter.laszip_get_error();
                return false;
            }
            return true;
        }

        #endregion

        #region"LasZ Write Functions"

        /// <summary>
        ///     Writes LAS file.
        /// </summary>
        /// <param name="filePath">The file path out.</param>
        /// <param name="cloudDataPoints">The input point cloud to create laz file from.</param>
        /// <param name="header"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns>
        ///     <c>true</c> if write successful; otherwise, <c>false</c>.
        /// </returns>
        public static bool WriteLASZFile(string filePath, IEnumerable<PointCloudPoint> cloudDataPoints, laszip.net.laszip_header header,
            out string errorMessage, Action<string> onProgressUpdate = null)
        {
            onProgressUpdate?.Invoke("Writing the output point cloud....");
            var start = DateTime.Now;
            errorMessage = "";

            if (!(IsMajorVersionValid(header.version_major) && (IsMinorVersionValid(header.version_minor) &&
                IsPointDataFormatValidForVersion(header.version_major, header.version_minor, header.point_data_format) &&
                s_PointDataFormatRecordLengths.ContainsKey(header.point_data_format))))
            {
                errorMessage = "Invalid version or format requested.";
                return false;
            }

            // Count() is called on the enumerable here and again for the header and the progress
            // message, so a lazy sequence is enumerated several times.
            if ((cloudDataPoints == null) || (cloudDataPoints.Count() < 1))
            {
                errorMessage = "No cloud data to write to LAS file.";
                return false;
            }

            try
            {
                var lasWriter = new laszip.net.laszip_dll();
                lasWriter.laszip_clean();

                if (!SetLASZFileHeader(lasWriter, cloudDataPoints, header, out errorMessage))
                    return false;

                if (!WritePoints(filePath, lasWriter, cloudDataPoints, out errorMessage))
                    return false;
            }
            catch (Exception e)
            {
                errorMessage = "LAS file write error: " + e.Message;
                return false;
            }
            onProgressUpdate?.Invoke($"Write complete. {start.FormatProcessingTime("Elapsed time")}, {cloudDataPoints.Count():n0} points");
            return true;
        }

        /// <summary>
        ///     Parses LAS file structure.
        /// </summary>
        /// <param name="inputFilePath">The input file path out.</param>
        /// <param name="onPointsRead">Function to execute on each point cloud point</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns></returns>
        private static bool ReadPoints(string inputFilePath, Func<laszip.net.laszip_dll, int, string> onPointsRead, out laszip.net.laszip_header headerRead, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            return ReadPoints(inputFilePath, onPointsRead, null, out headerRead, out errorMessage, onProgressUpdate);
        }

        /// <summary>
        ///     Parses LAS file structure.
        /// </summary>
        /// <param name="inputFilePath">The input file path out.</param>
        /// <param name="onPointsRead">Function to execute on each point cloud point</param>
        /// <param name="onHeaderRead">Function to execute on reading header</param>
        /// <param name="headerRead"></param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns></returns>
        private static bool ReadPoints(string inputFilePath, Func<laszip.net.laszip_dll, int, string> onPointsRead, Func<laszip.net.laszip_header,string> onHeaderRead, out laszip.net.laszip_header headerRead, out string errorMessage, Action<string> onProgressUpdate = null)
        {
            var start = DateTime.Now;
            var numberOfPoints = 0;
            try
            {
                var lasReader = new laszip.net.laszip_dll();
                using (var inFileStream = new FileStream(inputFilePath, FileMode.Open))
                {
                    var compressed = inputFilePath.EndsWith(".laz");
                    lasReader.laszip_open_reader(inFileStream, ref compressed, false);
                    headerRead = lasReader.header;

                    // The header callback runs before the point count check, so it can set up a
                    // writer even when the file then turns out to hold no points.
                    if (onHeaderRead != null)
                    {
                        errorMessage = onHeaderRead(headerRead);
                        if (!string.IsNullOrEmpty(errorMessage))
                            return false;
                    }
                    numberOfPoints = (int)GetNumberOfPoints(headerRead);
                    if (numberOfPoints < 1)
                    {
                        errorMessage = "No point cloud data to read.";
                        return false;
                    }

                    // The callback gets the open reader and the point count, and it reads points
                    // itself. An empty or null return means success.
                    errorMessage = onPointsRead(lasReader, numberOfPoints);
                    if (!string.IsNullOrEmpty(errorMessage))
                        return false;
                    lasReader.laszip_close_reader();
                }
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read error: " + e.Message;
                headerRead = null;
                return false;
            }
            
            onProgressUpdate?.Invoke($"Read  complete. {start.FormatProcessingTime("Elapsed time")}, {numberOfPoints:n0} points");
            errorMessage = "";
            return true;
        }

        private static bool WritePoints(string filePath, laszip.net.laszip_dll lasWriter, Func<string> writes, out string errorMessage)
        {
            var compress = filePath.EndsWith(".laz");

            //Write updated cloud to output location
            var directoryPath = Path.GetDirectoryName(filePath);
            try
            {
                Directory.CreateDirectory(directoryPath);
            }
            catch (Exception e)
            {
                errorMessage = $"Error while creating directory to write file(s) to ({directoryPath}): {e.Message}";
                return false;
            }

            using (var outFileStream = new FileStream(filePath, FileMode.Create))
            {
                // Each callback writes through lasWriter. The writer header must already be set
                // before the writer is opened.
                if (lasWriter.laszip_open_writer(outFileStream, compress, false) != 0)
                {
                    errorMessage = "Error creating LAS file writer: " + lasWriter.laszip_get_error();
                    return false;
                }

                errorMessage = writes();
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return false;
                }

                // A failure to close throws rather than returning false, and callers' catch blocks
                // turn it into an error message.
                if (lasWriter.laszip_close_writer() != 0)
                {
                    throw new Exception("LAS file write error (closing file).");
                }
            }
            errorMessage = "";
            return true;
        }

        private static bool WritePoints(string filePath, laszip.net.laszip_dll lasWriter, IEnumerable<PointCloudPoint> cloudDataPoints, out string errorMessage)
        {
            var onPointsToWrite = new Func<string>(() =>
            {
                foreach (var dataPoint in cloudDataPoints)
                {
                    WritePoint(lasWriter, dataPoint);
                }
                return null;
            });

            return WritePoints(filePath, lasWriter, onPointsToWrite, out errorMessage);
        }

        private static bool WritePoints(string filePath, laszip.net.laszip_dll lasWriter, PointCloudData pointCloudData, int[] sortedIndices, out string errorMessage)
        {
            var onPointsToWrite = new Func<string>(() =>
            {
                var classificationValuesInMemory = (pointCloudData.Classifications != null) && !(pointCloudData.Classifications.Length == 0);
                var intensityValuesInMemory = (pointCloudData.Intensity != null) && !(pointCloudData.Intensity.Length == 0);
                var gpsTimeValuesInMemory = (pointCloudData.GpsTime != null) && !(pointCloudData.GpsTime.Length == 0);
                var rgbValuesInMemory = (pointCloudData.RGB != null) && !(pointCloudData.RGB.Length == 0);

                //Buffered so they only need to get set when number of records is smaller in new cloud
                byte curClassificationValue = 0;
                ushort curIntensityValue = 0;
                double curGpsTime = 0;
                ushort[] curRGB = null;
                foreach (var curIndex in sortedIndices)
                {
                    if (classificationValuesInMemory)
                        curClassificationValue = pointCloudData.Classifications[curIndex];

                    if (intensityValuesInMemory)
                        curIntensityValue = pointCloudData.Intensity[curIndex];
                    if (gpsTimeValuesInMemory)
                        curGpsTime = pointCloudData.GpsTime[curIndex];
                    if (rgbValuesInMemory)
                        curRGB = pointCloudData.RGB[curIndex];

                    WritePoint(lasWriter,
                        pointCloudData.XValues[curIndex], pointCloudData.YValues[curIndex], pointCloudData.ZValues[curIndex], curClassificationValue, curIntensityValue, curGpsTime,
                        curRGB);
                }
                return null;
            });

            return WritePoints(filePath, lasWriter, onPointsToWrite, out errorMessage);
        }
        private static void WritePoint(laszip.net.laszip_dll lasWriter, PointCloudPoint dataPoint)
        {
            // laszip_set_coordinates takes real-world X, Y, Z and encodes them with the writer
            // header's scale and offset, so the header must be set before this call.
            var point = new[] {dataPoint.X, dataPoint.Y, dataPoint.Z};
            lasWriter.laszip_set_coordinates(point);

            //This is required or some classifications (eg. 12) fail to write - but why?
            lasWriter.point.classification = dataPoint.Classification;
            lasWriter.point.point_source_ID = 1;
            lasWriter.point.intensity = dataPoint.Intensity;
            lasWriter.point.point_source_ID = dataPoint.SourceID;
            lasWriter.point.user_data = dataPoint.UserData;
            lasWriter.point.gps_time = dataPoint.GpsTime;
            for (var i = 0; i < dataPoint.RGB.Length; i++)
                lasWriter.point.rgb[i] = dataPoint.RGB[i];

            if (lasWriter.laszip_write_point() != 0)
                throw new Exception("LAS point writing error.");
        }

        private static void WritePoint(laszip.net.laszip_dll lasWriter, laszip.net.laszip_point dataPoint, double dX, double dY, double dZ)
        {
            var point = new[] { dX, dY, dZ };
            lasWriter.laszip_set_coordinates(point);
            //This is required or some classifications (eg. 12) fail to write - but why?
            lasWriter.point.classification = dataPoint.classification;
            lasWriter.point.point_source_ID = 1;
            lasWriter.point.intensity = dataPoint.intensity;
            lasWriter.point.point_source_ID = dataPoint.point_source_ID;
            lasWriter.point.user_data = dataPoint.user_data;
            lasWriter.point.gps_time = dataPoint.gps_time;
            // Copies four RGB components (red, green, blue and near infrared).
            Array.Copy(dataPoint.rgb, lasWriter.point.rgb,4);

            if (lasWriter.laszip_write_point() != 0)
                throw new Exception("LAS point writing error.");
        }

        private static void WritePoint(laszip.net.laszip_dll lasWriter, double x, double y, double z, byte classification, ushort intensity, double gpsTime, ushort[] rgb = null)
        {
            var point = new[] { x, y, z };
            lasWriter.laszip_set_coordinates(point);
            lasWriter.point.classification = classification;
            lasWriter.point.intensity = intensity;
            lasWriter.point.gps_time = gpsTime;
            if (rgb != null)
            {
                for (var i = 0; i < rgb.Length; i++)
                    lasWriter.point.rgb[i] = rgb[i];
            }

            if (lasWriter.laszip_write_point() != 0)
                throw new Exception("LAS point writing error.");
        }

        private static bool SetLASZFileHeader(laszip.net.laszip_dll lasWriter, IEnumerable<PointCloudPoint> cloudDataPoints, laszip.net.laszip_header headerRead, out string errorMessage)
        {
            // The point sequence is enumerated once for each of the six min and max values and
            // once for the count.
            var xValues = cloudDataPoints.Select(x=> (double)x.X);
            var yValues = cloudDataPoints.Select(x => (double)(x.Y));
            var zValues = cloudDataPoints.Select(x=> (double)(x.Z));

            return SetLASZFileHeader(lasWriter, (uint)cloudDataPoints.Count(),
                headerRead, xValues.Min(), xValues.Max(), yValues.Min(), yValues.Max(), zValues.Min(), zValues.Max(), out errorMessage);
        }

        private static bool SetLASZFileHeader(laszip.net.laszip_dll lasWriter, List<PointCloudPoint> cloudDataPoints,
            laszip.net.laszip_header headerRead, ThreeDRange extents, out string errorMessage)
        {
            return SetLASZFileHeader(lasWriter, (uint)cloudDataPoints.Count, headerRead, 
                extents.XMin, extents.XMax, extents.YMin, extents.YMax, extents.ZMin, extents.ZMax, out errorMessage);
        }

        private static bool SetLASZFileHeader(laszip.net.laszip_dll lasWriter, uint numberOfPoints,
            laszip.net.laszip_header headerRead, ThreeDRange extents, bool updateOffsets, out string errorMessage)
        {
            return SetLASZFileHeader(lasWriter, numberOfPoints, headerRead, 
                extents.XMin, extents.XMax, extents.YMin, extents.YMax, extents.ZMin, extents.ZMax, updateOffsets, out errorMessage);
        }

        /// <summary>
        /// Overload that always recentres the offsets on the new minimum corner. Callers that must
        /// keep the input file's offsets use the overload taking updateOffsets.
        /// </summary>
        private static bool SetLASZFileHeader(laszip.net.laszip_dll lasWriter, uint numberOfPoints,
            laszip.net.laszip_header headerRead, double xMin, double xMax, double yMin, double yMax, double zMin, double zMax,
            out string errorMessage)
        {
            return SetLASZFileHeader(lasWriter, numberOfPoints, headerRead, xMin, xMax, yMin, yMax, zMin, zMax, true, out errorMessage);
        }

        /// <summary>
        /// Builds the writer header from the input header: counts and creation date are refreshed,
        /// the bounding box comes from the arguments, and the offsets are chosen by updateOffsets.
        /// Zero points is rejected before any header is built, so a file with no records is never
        /// started.
        /// </summary>
        private static bool SetLASZFileHeader(laszip.net.laszip_dll lasWriter, uint numberOfPoints,
            laszip.net.laszip_header headerRead, double xMin, double xMax, double yMin, double yMax, double zMin, double zMax, bool updateOffsets,
            out string errorMessage)
        {
            errorMessage = "";
            if (numberOfPoints < 1)
            {
                errorMessage = "No cloud data to write to LAS file.";
                return false;
            }
            try
            {
                var header = SetLASZFileHeaderAndDateAndCounts(headerRead, numberOfPoints);

                header.min_x = xMin;
                header.max_x = xMax;
                header.min_y = yMin;
                header.max_y = yMax;
                header.min_z = zMin;
                header.max_z = zMax;

                // With updateOffsets the offsets move to the minimum corner. For example, min_x
                // 512300.25 gives x_offset 512300.25, so stored integers start near zero. Without
                // it the input offsets are kept, which is what callers need when they hand over
                // raw laszip points whose integer coordinates were encoded against those offsets.
                if (updateOffsets)
                {
                    header.x_offset = header.min_x;
                    header.y_offset = header.min_y;
                    header.z_offset = header.min_z;
                }
                else
                {
                    header.x_offset = headerRead.x_offset;
                    header.y_offset = headerRead.y_offset;
                    header.z_offset = headerRead.z_offset;
                }

                lasWriter.header = header;
            }
            catch (Exception e)
            {
                errorMessage = "LAS file header configuration error: " + e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The header is copied from the input header and then changed: record length, total count
        /// and the first return count are overwritten, and the other per-return counts keep their
        /// input values. The legacy and extended totals are both set, so the value is right
        /// whichever one GetNumberOfPoints reads for the file version.
        /// </summary>
        private static laszip.net.laszip_header SetLASZFileHeaderAndDateAndCounts(laszip.net.laszip_header headerRead, uint numberOfPoints)
        {
            var header = headerRead;

            // Only version 1.0 headers keep their creation day and year. Every other version is
            // stamped with the local day of year and year at the time of writing.
            if ((header.version_major != 1) || (header.version_minor != 0))
            {
                header.file_creation_day = (ushort)DateTime.Now.DayOfYear;
                header.file_creation_year = (ushort)DateTime.Now.Year;
            }
            // The record length is looked up from the point data format. A format that is not in
            // s_PointDataFormatRecordLengths throws KeyNotFoundException here, and the
            // header-setting caller turns that into an error message.
            header.point_data_record_length = s_PointDataFormatRecordLengths[header.point_data_format];
            header.number_of_point_records = numberOfPoints;
            header.number_of_points_by_return[0] = header.number_of_point_records;
            header.extended_number_of_point_records = header.number_of_point_records;
            header.extended_number_of_points_by_return[0] = header.extended_number_of_point_records;

            return header;
        }
        #endregion

        #region"Convenience Functions"

        /// <summary>
        /// Writes a copy of the header upgraded to a colour-capable format, so that viewers show
        /// RGB.
        /// </summary>
        public static bool WriteColouredFileForViewer(string filePath, 
            IEnumerable<PointCloudPoint> cloudDataPoints, laszip.net.laszip_header headerRead, out string errorMessage, 
            Action<string> onProgressUpdate = null)
        {
            onProgressUpdate?.Invoke("Writing colourised point cloud....");
            laszip.net.laszip_header headerToWrite = headerRead;
            EnforceColourInHeader(ref headerToWrite);
            SetDefaultHeaderSize(ref headerToWrite);

            return WriteLASZFile(filePath, cloudDataPoints, headerToWrite, out errorMessage, null);
        }

        /// <summary>
        /// Calculates the extents from cloud contents.
        /// </summary>
        /// <param name="header">The .LAS header contents.</param>
        /// <returns></returns>
        public static ThreeDRange CalculateExtentsFromCloud(laszip.net.laszip_header header)
        {
            return header == null ? null : new ThreeDRange(header.min_x, header.max_x, header.min_y, header.max_y, header.min_z, header.max_z);
        }

        /// <summary>
        /// Calculates the extents from cloud contents.
        /// </summary>
        /// <param name="filePath">Path to the .LAS/LAZ file.</param>
        /// <returns></returns>
        public static ThreeDRange CalculateExtentsFromCloud(string filePath)
        {
            // Only the header is read. The extents come from the stored min and max values, not
            // from scanning the points.
            var lasReader = new laszip.net.laszip_dll();
            laszip.net.laszip_header header = null;
            using (var inFileStream = new FileStream(filePath, FileMode.Open))
            {
                var compressed = filePath.EndsWith(".laz");
                lasReader.laszip_open_reader(inFileStream, ref compressed, false);
                header = lasReader.header;
            }
            lasReader.laszip_close_reader();
            return CalculateExtentsFromCloud(header);
        }
        #endregion

        #region"Helpers"

        /// <summary>
        /// Raises the minor version to at least 2 and switches the point format to its colour
        /// variant, e.g. LAS 1.0 format 1 becomes 1.2 format 3. The header size has to be
        /// recalculated afterwards for the new version.
        /// </summary>
        private static void EnforceColourInHeader(ref laszip.net.laszip_header headerToWrite)
        {
            byte minVersion = 2;
            if (headerToWrite.version_minor <= minVersion)
                headerToWrite.version_minor = minVersion;
            if (s_PointDataFormatUpgradesForColour.ContainsKey(headerToWrite.point_data_format))
                headerToWrite.point_data_format = s_PointDataFormatUpgradesForColour[headerToWrite.point_data_format];
        }
        /// <summary>
        /// Sets the header size to the default for the version, and the point data offset to header
        /// size plus any user data after the header. Minor versions outside 0 to 4 throw.
        /// </summary>
        private static void SetDefaultHeaderSize(ref laszip.net.laszip_header headerToWrite)
        {
            if (s_LasDefaultHeaderSize.ContainsKey(headerToWrite.version_minor))
            {
                headerToWrite.header_size = s_LasDefaultHeaderSize[headerToWrite.version_minor];
                // For example, minor version 2 with 0 bytes of user data after the header gives a
                // point data offset of 227.
                headerToWrite.offset_to_point_data = (uint)(s_LasDefaultHeaderSize[headerToWrite.version_minor] + headerToWrite.user_data_after_header_size);
            }
            else throw new ArgumentException($"Unrecognised las file version: {headerToWrite.version_major}.{headerToWrite.version_minor}");
        }

        /// <summary>
        ///     Reads the and write points to laz file.
        /// </summary>
        /// <param name="inputFilePath">The input file path.</param>
        /// <param name="outputFilePath">The output file path.</param>
        /// <param name="sortedIndicesToWrite">Sorted list of integers for points to write to out file</param>
        /// <param name="functionToUpdatePointBeforeWrite">Function that takes and updates the input point before writing.</param>
        /// <param name="enforceColour">Should the header include colour in this resulting cloud?</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="onProgressUpdate">Delegate to call on progress.</param>
        /// <returns></returns>
        private static bool ReadAndWriteSortedPointsToLASZFile(string inputFilePath, string outputFilePath, 
            bool enforceColour, out string errorMessage, List<int> sortedIndicesToWrite = null,
            Func<int, laszip.net.laszip_point, laszip.net.laszip_point> functionToUpdatePointBeforeWrite = null,
            Action<string> onProgressUpdate = null)
        {
            var start = DateTime.Now;
            var numberOfPointsToWrite = 0;
            try
            {
                var lasReader = new laszip.net.laszip_dll();
                var lasWriter = new laszip.net.laszip_dll();
                lasWriter.laszip_clean();
                using (var inFileStream = new FileStream(inputFilePath, FileMode.Open))
                {
                    var compressed = inputFilePath.EndsWith(".laz");
                    lasReader.laszip_open_reader(inFileStream, ref compressed, false);
                    var headerToWrite = lasReader.header;
                    var noPoints = (int)GetNumberOfPoints(headerToWrite);
                    numberOfPointsToWrite = noPoints;
                    var startingIndex = 0;

                    // With an index list, the list must be ascending and its last index must be
                    // below the point count. Without one, every point is written.
                    if (sortedIndicesToWrite!= null)
                    {
                        if (sortedIndicesToWrite.Last() >= noPoints)
                        {
                            errorMessage = "Indices greater than number of points in file.";
                            return false;
                        }
                        numberOfPointsToWrite = sortedIndicesToWrite.Count;
                        startingIndex = sortedIndicesToWrite.First();
                    }

                    if (enforceColour)
                    {
                        EnforceColourInHeader(ref headerToWrite);
                        SetDefaultHeaderSize(ref headerToWrite);
                    }
                    // The writer header is derived from the input header, possibly
                    // colour-upgraded, with the count set to the number of points written.
                    lasWriter.header = SetLASZFileHeaderAndDateAndCounts(headerToWrite, (uint)numberOfPointsToWrite);

                    compressed = outputFilePath.EndsWith(".laz");
                    if (lasWriter.laszip_open_writer(outputFilePath, compressed) != 0)
                    {
                        errorMessage = "Error creating LAS file writer: " + lasWriter.laszip_get_error();
                        return false;
                    }

                    var counter = 0;
                    if (sortedIndicesToWrite != null)
                    {
                        if (functionToUpdatePointBeforeWrite == null)
                            counter = ReadWriteSortedIndices(startingIndex, sortedIndicesToWrite, lasReader, lasWriter);
                        else
                            counter = ReadWriteSortedIndicesWithFunction(startingIndex, sortedIndicesToWrite, lasReader, lasWriter, functionToUpdatePointBeforeWrite);
                    }
                    else
                    {
                        if (functionToUpdatePointBeforeWrite == null)
                            counter = ReadWriteAll(startingIndex, numberOfPointsToWrite, lasReader, lasWriter);
                        else
                            counter = ReadWriteWithFunction(startingIndex, numberOfPointsToWrite, lasReader, lasWriter, functionToUpdatePointBeforeWrite);
                    }

                    lasReader.laszip_close_reader();

                    if (lasWriter.laszip_close_writer() != 0)
                    {
                        throw new Exception("LAS file write error (closing file).");
                    }
                    // The number of points written must equal the count declared in the header,
                    // otherwise the call fails.
                    if(counter!= numberOfPointsToWrite)
                    {
                        throw new Exception("LAS file write error (Not all points were written).");
                    }
                }
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read error: " + e.Message;
                return false;
            }
            onProgressUpdate?.Invoke($"Read/Write complete. {start.FormatProcessingTime("Elapsed time")}, {(numberOfPointsToWrite):n0} points");
            errorMessage = "";
            return true;
        }

        #region LAS read/write subfunctions

        private static int ReadWriteSortedIndices(int startingIndex, List<int> sortedIndicesToWrite,
            laszip.net.laszip_dll lasReader, laszip.net.laszip_dll lasWriter)
        {
            int counter = 0;
            // The reader seeks straight to the first wanted point, then reads forward and writes
            // only the records whose index matches the next wanted one.
            lasReader.laszip_seek_point(startingIndex);
            var currentPointIndex = startingIndex;
            while (counter < sortedIndicesToWrite.Count)
            {
                lasReader.laszip_read_point();
                if (currentPointIndex == sortedIndicesToWrite[counter])
                {
                    lasWriter.laszip_set_point(lasReader.point);
                    if (lasWriter.laszip_write_point() != 0)
                        throw new Exception("LAS point writing error.");
                    counter++;
                }

                currentPointIndex++;
            }

            return counter;
        }
        private static int ReadWriteSortedIndicesWithFunction(int startingIndex, List<int> sortedIndicesToWrite,
            laszip.net.laszip_dll lasReader, laszip.net.laszip_dll lasWriter, Func<int, laszip.net.laszip_point, laszip.net.laszip_point> functionToUpdatePointBeforeWrite)
        {
            int counter = 0;
            lasReader.laszip_seek_point(startingIndex);
            var currentPointIndex = startingIndex;
            while (counter < sortedIndicesToWrite.Count)
            {
                lasReader.laszip_read_point();
                if (currentPointIndex == sortedIndicesToWrite[counter])
                {
                    // The callback receives the source index and the point just read, and it
                    // returns the point to write.
                    var currentChangedPoint = functionToUpdatePointBeforeWrite(currentPointIndex, lasReader.point);
                    lasWriter.laszip_set_point(currentChangedPoint);
                    if (lasWriter.laszip_write_point() != 0)
                        throw new Exception("LAS point writing error.");
                    counter++;
                }

                currentPointIndex++;
            }
            return counter;
        }
        private static int ReadWriteWithFunction(int startingIndex, int numberOfPointsToWrite, laszip.net.laszip_dll lasReader,
            laszip.net.laszip_dll lasWriter, Func<int, laszip.net.laszip_point, laszip.net.laszip_point> functionToUpdatePointBeforeWrite)
        {
            var counter = 0;
            for (counter = startingIndex; counter < numberOfPointsToWrite; counter++)
            {
                lasReader.laszip_read_point();
                var changedPoint = functionToUpdatePointBeforeWrite(counter, lasReader.point);   
                lasWriter.laszip_set_point(changedPoint);
                if (lasWriter.laszip_write_point() != 0)
                {
                    throw new Exception("LAS point writing error.");
                }
            }
            return counter;
        }
        private static int ReadWriteAll(int startingIndex, int numberOfPointsToWrite, laszip.net.laszip_dll lasReader, laszip.net.laszip_dll lasWriter)
        {
            var counter = 0;
            for (counter = startingIndex; counter < numberOfPointsToWrite; counter++)
            {
                lasReader.laszip_read_point();
                lasWriter.laszip_set_point(lasReader.point);
                if (lasWriter.laszip_write_point() != 0)
                {
                    throw new Exception("LAS point writing error.");
                }
            }
            return counter;
        }
        #endregion
        #region"LasZ modifying functions"

        /// <summary>
        ///     Reads the points, replaces their coordinates and writes the selected points to laz file.
        /// </summary>
        /// <param name="logger">The logger to report progress to.</param>
        /// <param name="laszFileInPath">The input file path.</param>
        /// <param name="laszFileOutPath">The output file path.</param>
        /// <param name="xValues">The X values to write.</param>
        /// <param name="yValues">The Y values to write.</param>
        /// <param name="zValues">The Z values to write.</param>
        /// <param name="pointIndicesToWrite">Sorted list of integers for points to write to out file</param>
        /// <param name="errorMessage">The error message.</param>
        /// <returns></returns>
        public static bool ReadThenReplaceXYZAndWriteSortedIndicesToLASZFile(Logger logger, string laszFileInPath, string laszFileOutPath, 
            double[] xValues, double[] yValues, double[] zValues, int[] pointIndicesToWrite,
            out string errorMessage)
        {
            var start = DateTime.Now;
            errorMessage = string.Empty;
            var outputFileName = Path.GetFileName(laszFileOutPath);
            logger.Info("Writing point cloud to "+outputFileName+"...");
            var numberOfPointsToWrite = pointIndicesToWrite.Length;
            // An empty selection is treated as success and no output file is created.
            if(numberOfPointsToWrite ==0)
            {
                logger.Warning("No points available to write.");
                return true;
            }

            try
            {
                var lasReader = new laszip.net.laszip_dll();
                var lasWriter = new laszip.net.laszip_dll();
                lasWriter.laszip_clean();
                using (var inFileStream = new FileStream(laszFileInPath, FileMode.Open))
                {
                    var compressed = laszFileInPath.EndsWith(".laz");
                    lasReader.laszip_open_reader(inFileStream, ref compressed, false);
                    var headerToWrite = lasReader.header;

                    lasWriter.header = SetLASZFileHeaderAndDateAndCounts(headerToWrite, (uint)numberOfPointsToWrite);

                    compressed = laszFileOutPath.EndsWith(".laz");
                    if (lasWriter.laszip_open_writer(laszFileOutPath, compressed) != 0)
                    {
                        errorMessage = "Error creating LAS file writer: " + lasWriter.laszip_get_error();
                        return false;
                    }

                    var counter = 0;
                    var currentPointIndex = pointIndicesToWrite[counter];
                    // xValues are indexed by source position, so xValues, yValues and zValues must
                    // cover every point up to the last wanted index. The original attributes are
                    // kept, and only the coordinates are replaced.
                    for (int i = 0; i < xValues.Length; i++)
                    {
                        lasReader.laszip_read_point();
                        if (i >= currentPointIndex)
                        {
                            var point = lasReader.point;
                            WritePoint(lasWriter, point, xValues[i], yValues[i], zValues[i]);
                            counter++;
                            if (counter == numberOfPointsToWrite)
                                break;
                            currentPointIndex = pointIndicesToWrite[counter];
                        }
                    }

                    lasReader.laszip_close_reader();

                    if (lasWriter.laszip_close_writer() != 0)
                    {
                        throw new Exception("LAS file write error (closing file).");
                    }
                }
            }
            catch (Exception e)
            {
                errorMessage = "LAS file read error: " + e.Message;
                return false;
            }
            logger.Info($"Read/Write complete. {start.FormatProcessingTime("Elapsed time")}, {(numberOfPointsToWrite):n0} points");
            return true;
        }
        #endregion
        #endregion
    }
}
