/*
 * Holds the tuning values for an iterative closest point registration run (iteration cap,
 * convergence thresholds, correspondence distance, estimation method and per-axis constraints) and
 * saves or reloads the last used set as XML under the common application data folder. The factory
 * methods choose convergence thresholds by estimation method: Generalised gets non-zero
 * translation and rotation thresholds, every other method gets zero, and HasValidOptions rejects a
 * Generalised set whose thresholds are zero. Equality and hashing cover every tuning property but
 * not ApplicationTitle. ApplicationTitle is left out of the XML and only picks the storage folder,
 * so it has to be set before GetLastUsedICPOptions or StoreICPOptions is called.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using static GarviTor.Spatial.ICP.EstimationType;

namespace GarviTor.Spatial.ICP
{

    public class ICPOptions : ICloneable
    {
        /// <summary>
        /// Shared defaults for the property initialisers and the factories; the zero-valued
        /// non-GICP epsilons reach an instance only through CreateDefaultICPOptions.
        /// </summary>
        public static EstimationType DefaultEstimationType { get; } = Generalised;
        public static int DefaultMaxIterations { get; } = 50;
        public static double DefaultFitnessEpsilon { get; } = 0.0001;
        public static double DefaultGICPTranslationEpsilon { get; } = 0.0005; // m units
        public static double DefaultTranslationEpsilon { get; } = 0;
        public static double DefaultGICPRotationEpsilon { get; } = 0.002; // rad units
        public static double DefaultRotationEpsilon { get; } = 0;
        public static double DefaultMaxCorrespondenceDistance { get; } = 5;

        /// <summary>
        /// Sentinel given to all six constraint properties, so a new instance starts with no axis
        /// constrained.
        /// </summary>
        private const float s_NoConstraint = -1f;

        public int MaxIterations { get; set; } = DefaultMaxIterations;
        public double FitnessEpsilon { get; set; } = DefaultFitnessEpsilon;
        /// <summary>
        /// Starts at the Generalised thresholds because the default estimation type is Generalised,
        /// so a plain new instance passes HasValidOptions.
        /// </summary>
        public double TranslationEpsilon { get; set; } = DefaultGICPTranslationEpsilon;
        public double RotationEpsilon { get; set; } = DefaultGICPRotationEpsilon;
        public double MaxCorrespondenceDistance { get; set; } = DefaultMaxCorrespondenceDistance;
        public EstimationType TransformationEstimation { get; set; } = DefaultEstimationType;
        /// <summary> -1.0f means no constraint </summary>
        public float TranslationXConstraint { get; set; } = s_NoConstraint;
        /// <summary> -1.0f means no constraint </summary>
        public float TranslationYConstraint { get; set; } = s_NoConstraint;
        /// <summary> -1.0f means no constraint </summary>
        public float TranslationZConstraint { get; set; } = s_NoConstraint;
        /// <summary> -1.0f means no constraint </summary>
        public float RotationAroundXConstraint { get; set; } = s_NoConstraint;
        /// <summary> -1.0f means no constraint </summary>
        public float RotationAroundYConstraint { get; set; } = s_NoConstraint;
        /// <summary> -1.0f means no constraint </summary>
        public float RotationAroundZConstraint { get; set; } = s_NoConstraint;


        /// <summary>
        /// Recomputed on each access from ApplicationTitle, e.g. a title "Scan" gives
        /// &lt;CommonApplicationData&gt;\GarviTor\Scan\ICP Settings\Last Used ICP Options.xml.
        /// </summary>
        private string LastUsedICPOptionsFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarviTor",
                         ApplicationTitle, "ICP Settings", "Last Used ICP Options.xml");

        /// <summary>
        /// Kept out of the XML so a stored file is not tied to one application;
        /// GetLastUsedICPOptions copies it back after reading.
        /// </summary>
        [XmlIgnore]
        public string ApplicationTitle { get; set; }

        public static ICPOptions CreateDefaultICPOptions(EstimationType transformationEstimation)
        {
            // Any method other than Generalised gets zero translation and rotation thresholds,
            // which HasValidOptions would reject if the method were later switched to Generalised
            // without resetting them.
            return transformationEstimation == Generalised ? CreateDefaultGeneralisedICP() : new ICPOptions
                {
                    TransformationEstimation = transformationEstimation,
                    TranslationEpsilon = DefaultTranslationEpsilon,
                    RotationEpsilon = DefaultRotationEpsilon,
                };
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to build instances during
        /// deserialisation.
        /// </summary>
        public ICPOptions()
            : this("")
        { }

        public static ICPOptions CreateDefaultGeneralisedICP()
        {
            return new ICPOptions
                {
                    TransformationEstimation = Generalised,
                    TranslationEpsilon = DefaultGICPTranslationEpsilon,
                    RotationEpsilon = DefaultGICPRotationEpsilon,
                };
        }

        public ICPOptions(string applicationTitle)
        {
            this.ApplicationTitle = applicationTitle;
        }


        /// <summary>
        /// Only the Generalised method is checked; every other combination, including zero
        /// iterations or negative distances, is reported valid with an empty message.
        /// </summary>
        public bool HasValidOptions(out string errorMessage)
        {
            if (this.TransformationEstimation == Generalised)
            {
                if (this.TranslationEpsilon == 0 || this.RotationEpsilon == 0)
                {
                    errorMessage = "Convergence values must be non-zero for Generalised ICP.";
                    return false;
                }
            }
            errorMessage = "";
            return true;
        }

        public object Clone()
        {
            // Every property is a value type or an immutable string, so the shallow copy shares
            // nothing mutable with the source.
            return this.MemberwiseClone();
        }


        /// <summary>
        /// ApplicationTitle is not compared, so options read from the same file under two titles
        /// are equal.
        /// </summary>
        public bool Equals(ICPOptions other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            return this.MaxIterations == other.MaxIterations
                && this.FitnessEpsilon == other.FitnessEpsilon
                && this.TranslationEpsilon == other.TranslationEpsilon
                && this.RotationEpsilon == other.RotationEpsilon
                && this.MaxCorrespondenceDistance == other.MaxCorrespondenceDistance
                && this.TransformationEstimation == other.TransformationEstimation
                && this.TranslationXConstraint == other.TranslationXConstraint
                && this.TranslationYConstraint == other.TranslationYConstraint
                && this.TranslationZConstraint == other.TranslationZConstraint
                && this.RotationAroundXConstraint == other.RotationAroundXConstraint
                && this.RotationAroundYConstraint == other.RotationAroundYConstraint
                && this.RotationAroundZConstraint == other.RotationAroundZConstraint;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ICPOptions);
        }

        public override int GetHashCode()
        {
            // Unchecked arithmetic lets the hash wrap on overflow; e.g. with 50 iterations the
            // first step gives 17 * 23 + 50 = 441 before the next field is folded in.
            int hash = 17;
            hash = hash * 23 + MaxIterations.GetHashCode();
            hash = hash * 23 + FitnessEpsilon.GetHashCode();
            hash = hash * 23 + TranslationEpsilon.GetHashCode();
            hash = hash * 23 + RotationEpsilon.GetHashCode();
            hash = hash * 23 + MaxCorrespondenceDistance.GetHashCode();
            hash = hash * 23 + TransformationEstimation.GetHashCode();
            hash = hash * 23 + TranslationXConstraint.GetHashCode();
            hash = hash * 23 + TranslationYConstraint.GetHashCode();
            hash = hash * 23 + TranslationZConstraint.GetHashCode();
            hash = hash * 23 + RotationAroundXConstraint.GetHashCode();
            hash = hash * 23 + RotationAroundYConstraint.GetHashCode();
            hash = hash * 23 + RotationAroundZConstraint.GetHashCode();
            return hash;
        }

        public ICPOptions GetLastUsedICPOptions()
        {
            // Falls back to defaults carrying this instance's title when nothing has been stored
            // yet; this instance itself is never changed.
            var icpOptions = new ICPOptions(ApplicationTitle);
            if (File.Exists(LastUsedICPOptionsFilePath))
            {
                icpOptions = ReadOptionsFile(LastUsedICPOptionsFilePath);
                // The title is XmlIgnore and comes back unset from the file, so it is restored to
                // keep later StoreICPOptions calls on the same path.
                icpOptions.ApplicationTitle = ApplicationTitle;
            }
            return icpOptions;
        }

        /// <summary>
        /// Read or format errors propagate to the caller; the finally block still closes the file.
        /// </summary>
        private ICPOptions ReadOptionsFile(string filePath)
        {
            ICPOptions icpOptions = null;
            TextReader reader = null;
            try
            {
                var serializer = new XmlSerializer(typeof(ICPOptions));
                reader = new StreamReader(filePath);
                icpOptions = (ICPOptions)serializer.Deserialize(reader);
            }
            finally
            {
                if (reader != null) reader.Close();
            }
            return icpOptions;
        }

        public void StoreICPOptions()
        {
            WriteOptionsFile(LastUsedICPOptionsFilePath);
        }

        private void WriteOptionsFile(string filePath)
        {
            TextWriter writer = null;
            try
            {
                // Creates every missing folder on the path and does nothing if they already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                var serializer = new XmlSerializer(typeof(ICPOptions));
                // Overwrites any earlier file; all public read/write properties except
                // ApplicationTitle are written.
                writer = new StreamWriter(filePath);
                serializer.Serialize(writer, this);
            }
            finally
            {
                if (writer != null) writer.Close();
            }
        }
    }

    /// <summary>
    /// The Description texts are display names for each method; code reads the enum value itself.
    /// </summary>
    public enum EstimationType
    {
        [Description("2D")]
        TwoD,
        [Description("3 Point")]
        ThreePoint,
        [Description("SVD")]
        SVD,
        [Description("Point to plane")]
        PointToPlane,
        [Description("Generalised ICP")]
        Generalised
    }
}
