using System;
using System.IO;
using System.Xml.Serialization;

namespace GarviTor.Spatial.ICP
{
    /// <summary>
    /// Stores and loads saved ICP options from file
    /// </summary>
    public class ICPOptions : ICloneable
    {
        #region Properties

        /// <summary>
        /// The file is shared by all users on the machine, under the common application data
        /// folder, and kept separately for each application title. Path.Combine skips an empty
        /// title, so with "" the file sits directly under "GarviTor". A null title throws
        /// ArgumentNullException.
        /// </summary>
        private string LastUsedICPOptionsFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "GarviTor",
                    ApplicationTitle,
                    "ICP Settings",
                    "Last Used ICP Options.xml");
            }
        }

        /// <summary>
        /// The title of the application, used in providing a default file location for ICP options
        /// </summary>
        /// <value>The title of the application, used in providing a default file location for ICP options</value>
        [XmlIgnore]
        public string ApplicationTitle { get; set; }

        /// <summary>
        /// Indicates the maximum number of iterations which should be performed by the ICP solver
        /// </summary>
        /// <value>The maximum number of iterations which should be performed</value>
        public int MaxIterations { get; set; } = 50;

        /// <summary>
        /// Indicates the fitness difference/epsilon which indicates the point at which the algorithm should terminate
        /// </summary>
        /// <value>The fitness epsilon</value>
        public double FitnessEpsilon { get; set; } = 0.0001;

        /// <summary>
        /// Indicates the maximum distance between the nearest neighbour which should be considered for inclusion in the correspondence list
        /// </summary>
        /// <value>The maximum correspondence distance</value>
        public double MaxCorrespondenceDistance { get; set; } = 5.0f;

        /// <summary>
        /// Specifies the transformation estimation method used for transforming correspondences
        /// </summary>
        /// <value>The transformation estimation method used</value>
        public EstimationType TransformationEstimation { get; set; } = EstimationType.SVD;

        /// <summary>
        /// The required translational epislon/difference between the target and transformed source points below which convergence is deemed to have been reached.
        /// </summary>
        /// <value>The required translational epislon/difference</value>
        public double TranslationEpsilon { get; set; }

        /// <summary>
        /// The required rotational epislon/difference between the target and transformed source points below which convergence is deemed to have been reached.
        /// </summary>
        /// <value>The required rotational epislon/difference</value>
        public double RotationEpsilon { get; set; }
        #endregion


        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ICPOptions() : this("")
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="applicationTitle">The title of the application, used in providing a default file location for ICP options</param>
        public ICPOptions(string applicationTitle)
        {
            // The title only picks the settings folder. It is not serialized and takes no part in
            // Equals or GetHashCode.
            ApplicationTitle = applicationTitle;
        }

        #endregion

        #region ICloneable Support

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of the current instance.</returns>
        public object Clone()
        {
            // A shallow copy is enough here because every field is a value type or a string.
            return MemberwiseClone() as ICPOptions;
        }

        /// <summary>
        /// Performs a deep equality check between two ICPOptions objects
        /// </summary>
        /// <param name="other">The other ICOPtions object to compare against</param>
        /// <returns>True if the parameters are the same, therwise false</returns>
        public bool Equals(ICPOptions other)
        {
            // Is the other object null?
            if (other == null) return false;

            // Are we looking at the same object?
            if (ReferenceEquals(this, other)) return true;

            // ApplicationTitle is left out on purpose, so options loaded under different titles
            // compare equal when their solver settings match. Doubles are compared exactly, with
            // no tolerance.
            return
                MaxIterations == other.MaxIterations &&
                FitnessEpsilon == other.FitnessEpsilon &&
                TranslationEpsilon == other.TranslationEpsilon &&
                RotationEpsilon == other.RotationEpsilon &&
                MaxCorrespondenceDistance == other.MaxCorrespondenceDistance &&
                TransformationEstimation == other.TransformationEstimation;
        }
        #endregion

        #region Object overrides

        /// <summary>
        /// Performas a deep equality check between this object and another
        /// </summary>
        /// <param name="obj">The other ICPOptions object to compare against</param>
        /// <returns>True if the parameters are the same, therwise false</returns>
        public override bool Equals(object obj)
        {
            // Any object that is not an ICPOptions becomes null and so compares unequal.
            return Equals(obj as ICPOptions);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>A hash code for the current <see cref="ICPOptions"/>.</returns>
        public override int GetHashCode()
        {
            // This hashes the same six fields Equals compares, which keeps equal objects' hashes
            // equal. The seed is 17 * 23 = 391, and each later field is folded in by multiplying
            // by 23.
            return (((((unchecked(17 * 23) + MaxIterations.GetHashCode()) * 23 + FitnessEpsilon.GetHashCode()) * 23 + TranslationEpsilon.GetHashCode()) * 23 + RotationEpsilon.GetHashCode()) * 23 + MaxCorrespondenceDistance.GetHashCode()) * 23 + TransformationEstimation.GetHashCode();
        }

        #endregion

        #region Options loading and saving

        /// <summary>
        /// Gets the last used set of ICPOptions. Returns default if Last Used ICP Options file does not exist
        /// </summary>
        /// <returns>An ICPOptions object</returns>
        public ICPOptions GetLastUsedICPOptions()
        {
            // This default is returned when no settings file exists. It uses the property defaults
            // of 50 iterations, 0.0001 fitness epsilon, 5.0 correspondence distance, SVD
            // estimation and zero translation and rotation epsilons.
            ICPOptions lastUsedOptions = new ICPOptions(ApplicationTitle);

            if (File.Exists(LastUsedICPOptionsFilePath))
            {
                // XmlSerializer skips ApplicationTitle because it is marked XmlIgnore, so the
                // loaded object comes back with an empty title and the title is copied over
                // afterwards. A malformed or unreadable file throws from here rather than falling
                // back to defaults.
                lastUsedOptions = ReadOptionsFile(LastUsedICPOptionsFilePath);

                // Ensure that the application title is set
                lastUsedOptions.ApplicationTitle = ApplicationTitle;
            }

            return lastUsedOptions;
        }

        /// <summary>
        /// Reads an IPC options file from the specified path
        /// </summary>
        /// <param name="filePath">The path to the options file</param>
        /// <returns>Returns an ICPOptions object</returns>
        private ICPOptions ReadOptionsFile(string filePath)
        {
            // Deserialization needs the public parameterless constructor, which sets the title to
            // "".
            ICPOptions options = null;
            TextReader reader = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ICPOptions));
                reader = new StreamReader(filePath);

                options = (ICPOptions)serializer.Deserialize(reader);
            }
            finally
            {
                // Closing in finally releases the file handle even when deserialization throws.
                // The exception still reaches the caller.
                if (reader != null) reader.Close();
            }

            return options;
        }

        /// <summary>
        /// Stores the current ICPOptions as the Last Used ICPOptions.
        /// </summary>
        public void StoreICPOptions()
        {
            // This overwrites any earlier saved options at the shared path.
            WriteOptionsFile(LastUsedICPOptionsFilePath);
        }

        /// <summary>
        /// Writes the current ICPOptions to file.
        /// </summary>
        private void WriteOptionsFile(string filePath)
        {
            // The whole file is rewritten each time. If serialization fails midway, a partially
            // written file can be left behind for the next load to fail on.
            TextWriter writer = null;

            try
            {
                // Ensure the path exists 
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                XmlSerializer serializer = new XmlSerializer(typeof(ICPOptions));
                // StreamWriter truncates an existing file, so the previous settings are gone once
                // this line runs.
                writer = new StreamWriter(filePath);

                serializer.Serialize(writer, this);
            }
            finally
            {
                // Closing in finally flushes and releases the file even when Serialize throws. The
                // exception still propagates.
                if (writer != null) writer.Close();
            }
        }

        #endregion
    }
}
