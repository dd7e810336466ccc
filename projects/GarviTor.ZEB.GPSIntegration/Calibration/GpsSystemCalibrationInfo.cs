/*
 * Stores a lever-arm offset of three optional axes as XML files in a per-application Calibrations
 * folder under the machine-wide common application data folder. There is one file per named
 * calibration plus a factory default file, and a text file beside them records the name of the
 * last stored calibration. GetCurrentCalibrationInfo reads that name and loads the matching XML.
 * If that fails it falls back to the default file and then to an empty instance, and reports the
 * outcome through two LoadStatus values. XmlSerializer does the reading and writing in
 * ReadCalibraton and StoreCalibration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

namespace GarviTor.ZEB.GPSIntegration.Calibration
{
    /// <summary>
    /// XmlSerializer writes and reads the public settable properties and needs the public
    /// parameterless constructor below.
    /// </summary>
    public class GpsSystemCalibrationInfo
    {
        /// <summary>
        /// The default name is also a file name, so a named calibration called "Factory Default"
        /// maps to the same file as the default.
        /// </summary>
        private const string s_FactoryDefaultName = "Factory Default";

        private const string s_FileExtension = ".xml";
        
        /// <summary>
        /// Null marks an axis with no value: IsFullyDefined needs all three set and IsUndefined
        /// needs none, so a partly set instance is neither.
        /// </summary>
        public double? LeverArmX { get; set; }

        public double? LeverArmY { get; set; }

        public double? LeverArmZ { get; set; }


        public GpsSystemCalibrationInfo()
        {
        }

        private static string CalibrationInfoFolderPath(string applicationTitle)
        {
            string localApplicationDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // For example, title "App" gives <CommonApplicationData>\GarviTor\App\Calibrations.
            return Path.Combine(localApplicationDataFolder, "GarviTor", applicationTitle, "Calibrations");
        }

        private static string DefaultCalibrationInfoFilePath(string applicationTitle)
        {
            return Path.Combine(CalibrationInfoFolderPath(applicationTitle), s_FactoryDefaultName + s_FileExtension);
        }

        private static string LastCalibrationNameFilePath(string applicationTitle)
        {
            return Path.Combine(CalibrationInfoFolderPath(applicationTitle), "Current Calibration.txt");
        }

        /// <summary>
        /// Goes through GetCalibrationInfo, so a missing or unreadable default file yields an empty
        /// instance rather than an exception.
        /// </summary>
        public static GpsSystemCalibrationInfo GetDefaultCalibrationInfo(string applicationTitle)
        {
            return GetCalibrationInfo(DefaultCalibrationInfoFilePath(applicationTitle));
        }

        /// <summary>
        /// In GetCurrentCalibrationInfo, NotDefined means no name file and DidntNeed means the
        /// default was not tried. DoesntExist means a file was missing, DidntLoad means reading
        /// failed, and the last two follow IsFullyDefined.
        /// </summary>
        public enum LoadStatus { NotDefined, DidntNeed, DoesntExist, DidntLoad, FullyLoaded, PartlyLoaded };

        /// <summary>
        /// Each status is raised just before the next step, so a failure leaves the furthest stage
        /// reached. Example: the name file says "Site A" and Site A.xml holds only X and Y, giving
        /// PartlyLoaded, DidntNeed and "Site A".
        /// </summary>
        public static GpsSystemCalibrationInfo GetCurrentCalibrationInfo(string applicationTitle, out LoadStatus lastLoadedStatus, out LoadStatus defaultStatus, out string currentCalibrationName)
        {
            currentCalibrationName = s_FactoryDefaultName;
            lastLoadedStatus = LoadStatus.NotDefined;
            defaultStatus = LoadStatus.DidntNeed;

            string defaultFilePath = DefaultCalibrationInfoFilePath(applicationTitle);
            string lastCalibrationFilePath = LastCalibrationNameFilePath(applicationTitle);

            if (File.Exists(lastCalibrationFilePath))
            {
                lastLoadedStatus = LoadStatus.DoesntExist;
                try
                {
                    using (StreamReader reader = new StreamReader(lastCalibrationFilePath))
                    {
                        // An empty name file gives a null name, which the concatenation turns into
                        // a file called just ".xml".
                        string lastCalibrationName = reader.ReadLine();
                        string lastCalibrationFile = GetCalibrationFilePath(applicationTitle, lastCalibrationName);
                        if (File.Exists(lastCalibrationFile))
                        {
                            lastLoadedStatus = LoadStatus.DidntLoad;

                            var info = ReadCalibraton(lastCalibrationFile);
                            if (info != null)
                            {
                                if (info.IsFullyDefined)
                                {
                                    lastLoadedStatus = LoadStatus.FullyLoaded;
                                }
                                else
                                {
                                    lastLoadedStatus = LoadStatus.PartlyLoaded;
                                }

                                currentCalibrationName = lastCalibrationName;

                                return info;
                            }
                        }
                        else
                        {
                            // A name whose XML file no longer exists is discarded so later calls
                            // go straight to the default.
                            File.Delete(lastCalibrationFilePath);
                        }
                    }
                }
                catch(IOException)
                {
                    // This catch is outside the using block, so the reader is already closed when
                    // the name file is deleted.
                    File.Delete(lastCalibrationFilePath);
                }
                catch (InvalidOperationException)
                {
                    // A calibration file that cannot be read as XML stays DidntLoad, and the
                    // default is tried below.
                }
            }

            // Reached when there is no name file or the named calibration could not be loaded;
            // lastLoadedStatus keeps the stage reached.
            defaultStatus = LoadStatus.DoesntExist;

            if (File.Exists(defaultFilePath))
            {
                try
                {
                    defaultStatus = LoadStatus.DidntLoad;

                    var info = ReadCalibraton(defaultFilePath);
                    if (info != null)
                    {
                        if (info.IsFullyDefined)
                        {
                            defaultStatus = LoadStatus.FullyLoaded;
                        }
                        else
                        {
                            defaultStatus = LoadStatus.PartlyLoaded;
                        }

                        return info;
                    }
                }
                catch
                {
                }
            }

            // The last fallback is an instance with every axis null, and the method returns it
            // rather than null.
            return new GpsSystemCalibrationInfo();
        }

        /// <summary>
        /// Returns false with a short message for the first step that fails. On success the chosen
        /// file has replaced the factory default file; for example, a missing source gives
        /// "selected file not found".
        /// </summary>
        public static bool CopyFactoryFile(string applicationTitle, string filePath, out string errorMessage)
        {
            errorMessage = "";

            if (!File.Exists(filePath))
            {
                errorMessage = "selected file not found";
                return false;
            }

            string defaultFilePath = DefaultCalibrationInfoFilePath(applicationTitle);
            if (File.Exists(defaultFilePath))
            {
                try
                {
                    // Opened exclusively first so an existing file that is in use or protected is
                    // reported before the copy overwrites it.
                    using (File.Open(defaultFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                }
                catch (IOException)
                {
                    errorMessage = "could not delete existing file as it is in use";
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    errorMessage = "don't have the required permissions to delete existing file";
                    return false;
                }
                catch (Exception)
                {
                    errorMessage = "could not delete existing file";
                    return false;
                }
            }

            try
            {
                // Does nothing if the folder exists, but is needed on first use because File.Copy
                // does not create the target folder.
                Directory.CreateDirectory(CalibrationInfoFolderPath(applicationTitle));
            }
            catch(UnauthorizedAccessException)
            {
                errorMessage = "don't have the required permissions to create local folder";
                return false;
            }
            catch (PathTooLongException)
            {
                errorMessage = "path name for local folder is too long";
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                errorMessage = "local folder name not valid on this machine";
                return false;
            }
            catch (Exception)
            {
                errorMessage = "could not create local folder";
                return false;
            }

            try
            {
                // Overwrite is true so the default checked above is replaced.
                File.Copy(filePath, defaultFilePath, true);
            }
            catch(UnauthorizedAccessException)
            {
                errorMessage = "don't have the required permissions to write to local folder";
                return false;
            }
            catch(PathTooLongException)
            {
                errorMessage = "path name is too long when attempting to copy";
                return false;
            }
            catch(DirectoryNotFoundException)
            {
                // Also raised if the source file's folder has gone since the check at the top,
                // such as removable media taken out.
                errorMessage = "folder not found - check USB stick";
                return false;
            }
            catch(Exception)
            {
                errorMessage = "could not copy file";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Swallows every read error, so callers get an empty instance for a missing, malformed or
        /// unreadable file.
        /// </summary>
        private static GpsSystemCalibrationInfo GetCalibrationInfo(string filePath)
        {
            var info = new GpsSystemCalibrationInfo();

            if (File.Exists(filePath))
            {
                try
                {
                    info = ReadCalibraton(filePath);
                }
                catch
                {
                }
            }

            return info;
        }

        private static string GetCalibrationFilePath(string applicationTitle, string calibrationName)
        {
            // For example, "Site A" gives ...\Calibrations\Site A.xml. GetNamedCalibration,
            // FileExists and StoreNondefaultCalibration all use this mapping.
            return Path.Combine(CalibrationInfoFolderPath(applicationTitle), calibrationName + s_FileExtension);
        }

        public static GpsSystemCalibrationInfo GetNamedCalibration(string applicationTitle, string calibrationName)
        {
            string filePath = GetCalibrationFilePath(applicationTitle, calibrationName);
            return GetCalibrationInfo(filePath);
        }

        public bool IsUndefined => !(LeverArmX.HasValue || LeverArmY.HasValue || LeverArmZ.HasValue);

        public bool IsFullyDefined => LeverArmX.HasValue && LeverArmY.HasValue && LeverArmZ.HasValue;

        /// <summary>
        /// Names are ordered newest first by last write time and include "Factory Default" if that
        /// file exists. The result is null, not an empty list, when the folder is missing or holds
        /// no XML files.
        /// </summary>
        public static List<string> AvailableCalibrations(string applicationTitle)
        {
            var folderPath = CalibrationInfoFolderPath(applicationTitle);
            if (Directory.Exists(folderPath))
            {
                var filePaths = Directory.GetFiles(folderPath, "*.xml");
                if (filePaths != null && filePaths.Count() > 0)
                {
                    return filePaths.OrderByDescending(x => new FileInfo(x).LastWriteTime).Select(x => Path.GetFileNameWithoutExtension(x)).ToList();
                }
            }

            return null;
        }

        /// <summary>
        /// other must not be null; ReadCalibraton relies on this copy.
        /// </summary>
        public GpsSystemCalibrationInfo(GpsSystemCalibrationInfo other)
        {
            LeverArmX = other.LeverArmX;
            LeverArmY = other.LeverArmY;
            LeverArmZ = other.LeverArmZ;
        }

        public bool Equals(GpsSystemCalibrationInfo other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Nullable comparison makes two nulls equal and a null unequal to any value.
            return (LeverArmX == other.LeverArmX) && (LeverArmY == other.LeverArmY) && (LeverArmZ == other.LeverArmZ);
        }

        public override bool Equals(object obj) => Equals(obj as GpsSystemCalibrationInfo);

        /// <summary>
        /// A null axis hashes to 0, so an all-null instance gives ((17*23)*23)*23 = 206839. Equal
        /// instances have equal axes and therefore equal hashes.
        /// </summary>
        public override int GetHashCode() => ((17 * 23 + LeverArmX.GetHashCode()) * 23 + LeverArmY.GetHashCode()) * 23 + LeverArmZ.GetHashCode();

        /// <summary>
        /// The order matters: StoreCalibration creates the folder that StoreLastCalibrationName's
        /// StreamWriter needs, and a failed XML write throws before the name is recorded.
        /// </summary>
        public void StoreNondefaultCalibration(string applicationTitle, string calibrationName)
        {
            string filePath = GetCalibrationFilePath(applicationTitle, calibrationName);
            StoreCalibration(filePath);
            StoreLastCalibrationName(applicationTitle, calibrationName);
        }

        /// <summary>
        /// Overwrites rather than appends, so the file holds the single line that
        /// GetCurrentCalibrationInfo reads with ReadLine.
        /// </summary>
        public static void StoreLastCalibrationName(string applicationTitle, string calibrationName)
        {
            using (StreamWriter sw = new StreamWriter(LastCalibrationNameFilePath(applicationTitle), false))
            {
                sw.WriteLine(calibrationName);
            }
        }

        public static bool FileExists(string applicationTitle, string calibrationName)
        {
            return File.Exists(GetCalibrationFilePath(applicationTitle, calibrationName));
        }

        /// <summary>
        /// The name file is left as it is, so a recorded named calibration still takes precedence
        /// over this default in GetCurrentCalibrationInfo.
        /// </summary>
        public void StoreDefaultCalibration(string applicationTitle)
        {
            StoreCalibration(DefaultCalibrationInfoFilePath(applicationTitle));
        }

        /// <summary>
        /// Replaces the whole file; any exception reaches the caller after the finally block has
        /// closed the writer.
        /// </summary>
        public void StoreCalibration(string filePath)
        {
            TextWriter twrText = null;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                XmlSerializer serializer = new XmlSerializer(typeof(GpsSystemCalibrationInfo));
                twrText = new StreamWriter(filePath, false);
                serializer.Serialize(twrText, this);
            }
            finally
            {
                if (twrText != null)
                {
                    twrText.Close();
                }
            }
        }

        /// <summary>
        /// Missing files throw FileNotFoundException, an IOException, and malformed XML throws
        /// InvalidOperationException from Deserialize; GetCurrentCalibrationInfo handles these two
        /// kinds separately.
        /// </summary>
        public static GpsSystemCalibrationInfo ReadCalibraton(string filePath)
        {
            GpsSystemCalibrationInfo info = null;

            TextReader trText = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(GpsSystemCalibrationInfo));
                trText = new StreamReader(filePath);

                object obj = serializer.Deserialize(trText);
                info = new GpsSystemCalibrationInfo((GpsSystemCalibrationInfo)obj);
            }
            finally
            {
                if (trText != null)
                {
                    trText.Close();
                }
            }

            return info;
        }

        public static bool IsDefaultName(string calibrationName)
        {
            // Case-sensitive ordinal comparison, so "factory default" is not the default name.
            return calibrationName == s_FactoryDefaultName;
        }
    }
}
