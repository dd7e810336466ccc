/*
 * Holds the user's GPS integration settings, their defaults and per-GPS-type threshold limits, and
 * persists the last used set as XML in the common application data folder. The constructor fills
 * defaults, GetLastUsedOptions replaces them with a stored file when one exists, and StoreOptions
 * writes the current instance back. Command-line names map to GPS types through a fixed table, and
 * the derived threshold and height values are recomputed from the stored properties on each read.
 * Equality and hashing use the persisted settings and ignore ApplicationTitle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace GarviTor.ZEB.GPSIntegration
{
    /// <summary>
    ///  Class that encapsulates the settings chosen by a user when processing the GPS integration
    /// </summary>
    public class GpsProcessingOptions : ICloneable
    {
        #region Private Constants

        /// <summary>
        /// Default coordinate system and zone names assigned by the constructor, alongside an EPSG
        /// code that defaults to 0.
        /// </summary>
        private const string s_UTMSystem = "UtmWgs1984";
        private const string s_UTM30NZone = "WGS1984UTMZone30N";

        /// <summary>
        /// Threshold default for Catalyst and unmatched types, and the upper limit for GGA+GST,
        /// GarviTor and unmatched types.
        /// </summary>
        private const double s_DefaultGpsErrorThreshold = 0.1;
        private const double s_DefaultGpsErrorMaxThreshold = 100.0;

        #endregion

        #region Static Variables

        /// <summary>
        /// Maps command-line names to GPS types; the dictionary uses the default string comparer,
        /// so names are case-sensitive.
        /// </summary>
        private static readonly ReadOnlyDictionary<string, GpsDataType> s_GpsTypeCommandLineSwitches = new ReadOnlyDictionary<string, GpsDataType>(new Dictionary<string, GpsDataType>()
                                                                                                            {
                                                                                                                {"Catalyst", GpsDataType.TrimbleCatalyst},
                                                                                                                {"GGAGST", GpsDataType.NMEA_GGA_GST},
                                                                                                                {"GGA", GpsDataType.NMEA_GGA_Only},
                                                                                                                {"GarviTor", GpsDataType.GarviTor_Standard}
                                                                                                            });

        #endregion

        #region Class Properties

        /// <summary>
        /// A new list is built on each access, so callers may change it without touching the map.
        /// </summary>
        public static List<string> GpsDataTypeCommandLineSwitches => s_GpsTypeCommandLineSwitches.Keys.ToList();

        /// <summary>
        ///  Cross platform storage of the LAST USED options
        /// </summary>
        private string LastUsedOptionsFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarviTor", ApplicationTitle, "Processing Settings", "Last Used Processing Options.xml");

        [XmlIgnore]
        public double DefaultGpsThreshold
        {
            get
            {
                // Depends only on GpsType: 0.1 for Catalyst and unmatched types, 10 for GGA+GST
                // and GarviTor, 2 for GGA only.
                switch (GpsType)
                {
                    case GpsDataType.TrimbleCatalyst: 
                        return s_DefaultGpsErrorThreshold;

                    case GpsDataType.NMEA_GGA_GST:
                        return 10.0;

                    case GpsDataType.NMEA_GGA_Only:
                        return 2.0;

                    case GpsDataType.GarviTor_Standard:
                        return 10.0;

                    default:
                        return s_DefaultGpsErrorThreshold;

                }
            }
        }

        [XmlIgnore]
        public double GpsThresholdMax
        {
            get
            {
                // Upper bound checked by ThresholdValid: 20 for Catalyst and GGA only, 100
                // otherwise.
                switch (GpsType)
                {
                    case GpsDataType.TrimbleCatalyst:
                        return 20.0;

                    case GpsDataType.NMEA_GGA_GST:
                        return s_DefaultGpsErrorMaxThreshold;

                    case GpsDataType.NMEA_GGA_Only:
                        return 20.0;

                    case GpsDataType.GarviTor_Standard:
                        return s_DefaultGpsErrorMaxThreshold;

                    default:
                        return s_DefaultGpsErrorMaxThreshold;
                }
            }
        }

        /// <summary>
        /// The lower bound is exclusive and the upper inclusive: for GGA only, 20 is valid while 0
        /// and 20.5 are not.
        /// </summary>
        [XmlIgnore]
        public bool ThresholdValid => (GpsErrorThreshold > 0 && GpsErrorThreshold <= GpsThresholdMax);

        [XmlIgnore]
        public bool IsNMEA => GpsType == GpsDataType.NMEA_GGA_GST || GpsType == GpsDataType.NMEA_GGA_Only;

        /// <summary>
        /// Geoid separation is added only for ellipsoidal export heights.
        /// </summary>
        [XmlIgnore]
        public bool AddGeoidSeparation => ExportHeightType == HeightType.Ellipsoidal;

        /// <summary>
        ///  Non-zero if the user has defined their own Z
        /// </summary>
        [XmlIgnore]
        public double AdditionalGeoidOffset => ApplyUserDefinedZ ? UserDefinedZ : 0.0;

        /// <summary>
        ///  If constructed with an application title, store in the folder under the application title
        /// </summary>
        [XmlIgnore]
        public string ApplicationTitle { get; set; }

        public GpsDataType GpsType { get; set; }

        public PointCloudFileType CloudFileType { get; set; }

        public string CoordSystem { get; set; }

        public string CoordZone { get; set; }

        public int EpsgCode { get; set; }

        public HeightType ExportHeightType { get; set; }

        public bool ApplyUserDefinedZ { get; set; }

        public double UserDefinedZ { get; set; }

        /// <summary>
        /// Not updated when GpsType changes after construction, so it can fall outside the new
        /// type's limits; ThresholdValid reports that.
        /// </summary>
        public double GpsErrorThreshold { get; set; }

        #endregion

        #region Instantiation

        /// <summary>
        /// Parameterless constructor used by XmlSerializer; it gives the same defaults with an
        /// empty title.
        /// </summary>
        public GpsProcessingOptions()
            : this("")
        {
        }
        
        /// <summary>
        ///  Constructor sets the non-user defaults
        /// </summary>
        public GpsProcessingOptions(string applicationTitle)
        {
            ApplicationTitle = applicationTitle;

            //Set the application defaults
            GpsType = GpsDataType.TrimbleCatalyst;

            //Set the coordinate system
            CoordSystem = s_UTMSystem;
            CoordZone = s_UTM30NZone;
            EpsgCode = 0;

            //Select the default point cloud output options
            CloudFileType = PointCloudFileType.LAZ;
            ExportHeightType = HeightType.Orthometric;
            ApplyUserDefinedZ = false;
            UserDefinedZ = 0.0;

            // Assigned after GpsType so it takes the Catalyst default of 0.1.
            GpsErrorThreshold = DefaultGpsThreshold;
        }

        /// <summary>
        /// Set the GPS Data type based on the name
        /// </summary>
        public bool SetGpsDataType(string gpsDataTypeName)
        {
            // Unknown names return false and leave GpsType unchanged.
            if (s_GpsTypeCommandLineSwitches.ContainsKey(gpsDataTypeName))
            {
                GpsType = s_GpsTypeCommandLineSwitches[gpsDataTypeName];
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region ICloneable

        public object Clone()
        {
            // MemberwiseClone copies every property, including ApplicationTitle, into a new
            // object.
            return this.MemberwiseClone();
        }

        #endregion

        #region IEquatable

        /// <summary>
        /// Compares the nine persisted settings only; ApplicationTitle is ignored, and the two
        /// doubles must match exactly.
        /// </summary>
        public bool Equals(GpsProcessingOptions other)
        {
            //Check whether the compared object is null. 
            if (other == null)
            {
                return false;
            }

            //Check whether the compared object references the same data. 
            if (System.Object.ReferenceEquals(this, other))
            {
               return true;
            }

            return (CoordSystem == other.CoordSystem) && 
                   (CoordZone == other.CoordZone) &&
                   (EpsgCode == other.EpsgCode) &&
                   (GpsType == other.GpsType) &&
                   (CloudFileType == other.CloudFileType) &&
                   (ExportHeightType == other.ExportHeightType) &&
                   (ApplyUserDefinedZ == other.ApplyUserDefinedZ) &&
                   (UserDefinedZ == other.UserDefinedZ) &&
                   (GpsErrorThreshold == other.GpsErrorThreshold);
        }

        #endregion

        #region Equality and Hash Code

        public override bool Equals(object obj)
        {
            // An argument of any other type becomes null through as and compares unequal.
            return Equals(obj as GpsProcessingOptions);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same fields Equals compares, so equal options hash equally;
                // unchecked lets the multiply-add wrap on overflow.
                var hash = 17;
                hash = hash * 23 + CoordSystem.GetHashCode();
                hash = hash * 23 + CoordZone.GetHashCode();
                hash = hash * 23 + EpsgCode.GetHashCode();
                hash = hash * 23 + GpsType.GetHashCode();
                hash = hash * 23 + CloudFileType.GetHashCode();
                hash = hash * 23 + ExportHeightType.GetHashCode();
                hash = hash * 23 + ApplyUserDefinedZ.GetHashCode();
                hash = hash * 23 + UserDefinedZ.GetHashCode();
                hash = hash * 23 + GpsErrorThreshold.GetHashCode();
                return hash;
            }
        }

       #endregion

        #region Class Functions

        /// <summary>
        /// Try to read the last used options, otherwise return the defaults
        /// </summary>
        public GpsProcessingOptions GetLastUsedOptions()
        {
            // Defaults are the result when no stored file exists.
            GpsProcessingOptions initialOptions = new GpsProcessingOptions(this.ApplicationTitle);

            // A file that exists but cannot be read throws from ReadOptionsFile; nothing here
            // catches it.
            if (File.Exists(LastUsedOptionsFilePath))
            {
                //Use the last options if they exist
                initialOptions = ReadOptionsFile(LastUsedOptionsFilePath);
                initialOptions.ApplicationTitle = this.ApplicationTitle; //This is required since Application Title is optional, but not read or written
            }

            return initialOptions;
        }

        private GpsProcessingOptions ReadOptionsFile(string filePath)
        {
            GpsProcessingOptions lastOptions = null;
            TextReader reader = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(GpsProcessingOptions));
                reader = new StreamReader(filePath);
                // XmlSerializer builds the object with the parameterless constructor, so settings
                // absent from the file keep their defaults.
                lastOptions = (GpsProcessingOptions)serializer.Deserialize(reader);
                
            }
            finally
            {
                // The finally closes the reader even when deserialization throws, and the
                // exception still propagates.
                reader?.Close();
            }


            return lastOptions;
        }

        /// <summary>
        ///  Cross platform storage of the most recently used options, based on the xml file path
        /// </summary>
        public void StoreOptions()
        {
            // The path includes ApplicationTitle, so options stored under one title are not found
            // under another.
            WriteOptionsFile(LastUsedOptionsFilePath);
        }

        private void WriteOptionsFile(string filePath)
        {
            TextWriter writer = null;
            // CreateDirectory does nothing when the folder already exists, so every save can call
            // it.
            try
            {
                //Create the local folder if it doesn't exist
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                //Open an XML file and store the options
                XmlSerializer serializer = new XmlSerializer(typeof(GpsProcessingOptions));
                // StreamWriter replaces any previous file contents.
                writer = new StreamWriter(filePath);
                // Only public read-write instance properties not marked XmlIgnore are written,
                // such as GpsType and GpsErrorThreshold, but not the derived thresholds.
                serializer.Serialize(writer, this);
            }
            finally
            {
                // The writer is closed even when serialization throws, and the exception still
                // reaches the caller.
                writer?.Close();
            }
        }
        #endregion
    }
}
