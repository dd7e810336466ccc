using GarviTor.General.JsonUtilities;
using GarviTor.Maths.Quaternions;
using MathNet.Numerics.LinearAlgebra;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Xml.Serialization;
using DoubleVector = MathNet.Numerics.LinearAlgebra.Vector<double>;
using SpatialQuaternion = MathNet.Spatial.Euclidean.Quaternion;

namespace GarviTor.Spatial.DataStructures
{
    /// <summary>
    /// Orientation can be held as roll/pitch/heading, as a quaternion, as both or as neither. Each
    /// set of values is used only when all of its parts are non-null.
    /// </summary>
    public class PoseData
    {
        [JsonProperty(PropertyName = "x")]
        [JsonConverter(typeof(DoubleJsonConverter), 4)]
        public double X { get; set; }
        [JsonProperty(PropertyName = "y")]
        [JsonConverter(typeof(DoubleJsonConverter), 4)]
        public double Y { get; set; }
        [JsonProperty(PropertyName = "z")]
        [JsonConverter(typeof(DoubleJsonConverter), 4)]
        public double Z { get; set; }

        [JsonProperty(PropertyName = "roll", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(DoubleJsonConverter), 4)]
        public double? Roll { get; set; }
        [JsonProperty(PropertyName = "pitch", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(DoubleJsonConverter), 4)]
        public double? Pitch { get; set; }
        [JsonProperty(PropertyName = "heading", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(DoubleJsonConverter), 4)]
        public double? Heading { get; set; }

        [JsonProperty(PropertyName = "qw", NullValueHandling = NullValueHandling.Ignore)]
        public double? QW { get; set; }
        [JsonProperty(PropertyName = "qx", NullValueHandling = NullValueHandling.Ignore)]
        public double? QX { get; set; }
        [JsonProperty(PropertyName = "qy", NullValueHandling = NullValueHandling.Ignore)]
        public double? QY { get; set; }
        [JsonProperty(PropertyName = "qz", NullValueHandling = NullValueHandling.Ignore)]
        public double? QZ { get; set; }

        /// <summary>
        /// Each application title gets its own file under the common application data folder.
        /// </summary>
        private string LastUsedOptionsFilePath { get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarviTor", ApplicationTitle, "Pose Values", "Last Used Pose Values.xml"); }

        [XmlIgnore]
        [JsonIgnore]
        public string ApplicationTitle { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public static PoseData ZeroTransform => new PoseData(0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f, 0.0f, 0.0f, 0.0f);

        [XmlIgnore]
        [JsonIgnore]
        public bool HasRPH => Roll != null && Pitch != null && Heading != null;

        [XmlIgnore]
        [JsonIgnore]
        public bool HasQuat => QW != null && QX != null && QY != null && QZ != null;

        [XmlIgnore]
        [JsonIgnore]
        public XYZRPHPoint XYZRPH
        {
            // RPH wins over the quaternion when both exist; with neither, the point is built
            // without angles.
            get
            {
                if (HasRPH)
                    return new XYZRPHPoint(X, Y, Z, Roll.Value, Pitch.Value, Heading.Value);
                else if (HasQuat)
                {
                    QuaternionConversions.RPHFromQuaternions(QW.Value, QX.Value, QY.Value, QZ.Value, out double roll, out double pitch, out double heading);
                    return new XYZRPHPoint(X, Y, Z, roll, pitch, heading);   
                }
                else
                    return new XYZRPHPoint(X, Y, Z);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public Quaternion? PoseQuaternion => HasQuat ? new Quaternion((float)QX.Value, (float)QY.Value, (float)QZ.Value, (float)QW.Value) : (Quaternion?)null;

        protected PoseData() { }

        public PoseData(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;

            //Required for PoseExtensions.Format to display correctly.
            Roll = 0.0;
            Pitch = 0.0;
            Heading = 0.0;
            QW = 1.0;
            QX = 0.0;
            QY = 0.0;
            QZ = 0.0;
        }

        public PoseData(PoseData other)
        {
            X = other.X;
            Y = other.Y;
            Z = other.Z;
            Roll = other.Roll;
            Pitch = other.Pitch;
            Heading = other.Heading;
            QW = other.QW;
            QX = other.QX;
            QY = other.QY;
            QZ = other.QZ;
        }

        /// <summary>
        /// Leaves every angle and quaternion null, so HasRPH and HasQuat are both false.
        /// </summary>
        public PoseData(GeoXYZDataPoint xyzPoint)
        {
            X = xyzPoint.X;
            Y = xyzPoint.Y;
            Z = xyzPoint.Z;
        }

        public PoseData(double x, double y, double z, double roll, double pitch, double heading, bool setQuaternions = false)
        {
            X = x;
            Y = y;
            Z = z;
            Roll = roll;
            Pitch = pitch;
            Heading = heading;

            if (setQuaternions)
                SetQuaternionsFromRPH();
        }

        public PoseData(XYZRPHPoint xYZRPHPoint, bool setQuaternions = false) : this(xYZRPHPoint.X, xYZRPHPoint.Y, xYZRPHPoint.Z, xYZRPHPoint.Roll, xYZRPHPoint.Pitch, xYZRPHPoint.Heading, setQuaternions) { }

        public PoseData(double x, double y, double z, double qw, double qx, double qy, double qz, bool setRPH = false)
        {
            X = x;
            Y = y;
            Z = z;
            QW = qw;
            QX = qx;
            QY = qy;
            QZ = qz;

            if (setRPH)
                SetRPHFromQuaternions();
        }

        public PoseData(double x, double y, double z, Quaternion q, bool setRPH = false) : this(x, y, z, q.W, q.X, q.Y, q.Z, setRPH) { }

        public PoseData(double x, double y, double z, double roll, double pitch, double heading, double qw, double qx, double qy, double qz)
        {
            X = x;
            Y = y;
            Z = z;
            Roll = roll;
            Pitch = pitch;
            Heading = heading;
            QW = qw;
            QX = qx;
            QY = qy;
            QZ = qz;
        }

        /// <summary>
        /// The event's angles are 0 when it was built without a pose.
        /// </summary>
        public PoseData(DiagnosticsUserEvent userEvent) : this(userEvent.Position.X, userEvent.Position.Y, userEvent.Position.Z, userEvent.Roll, userEvent.Pitch, userEvent.Heading, true) { }

        private PoseData (string applicationTitle)
        {
            ApplicationTitle = applicationTitle;

            X = 0.0;
            Y = 0.0;
            Z = 0.0;
            Roll = 0.0;
            Pitch = 0.0;
            Heading = 0.0;
        }

        public static PoseData ParseFromString(string poseString)
        {
            // A part that is missing or has no "=" keeps the identity values. Roll, pitch and
            // heading keys are never read; they are set from the quaternion at the end.
            var data = ZeroTransform;

            string[] keyValuePairs;

            if (!String.IsNullOrEmpty(poseString))
            {
                keyValuePairs = poseString.Split(',');

                foreach (var pair in keyValuePairs)
                {
                    var components = pair.Split('=');

                    if (components.Length == 2 && !String.IsNullOrWhiteSpace(components[1]))
                    {
                        //FormatExceptions are fine; assume string is well formated.
                        var value = double.Parse(components[1].Trim(), CultureInfo.InvariantCulture);

                        switch (components[0].Trim().ToLower())
                        {
                            case "x":
                                data.X = value;
                                break;
                            case "y":
                                data.Y = value;
                                break;
                            case "z":
                                data.Z = value;
                                break;
                            case "qw":
                                data.QW = value;
                                break;
                            case "qx":
                                data.QX = value;
                                break;
                            case "qy":
                                data.QY = value;
                                break;
                            case "qz":
                                data.QZ = value;
                                break;
                        }
                    }
                }
            }

            data.SetRPHFromQuaternions();
            return data;
        }

        public string ConvertPoseToString()
        {
            // Nulls print as empty text, for example "qw=,".
            return FormattableString.Invariant($"x={X}, y={Y}, z={Z}, qw={QW}, qx={QX}, qy={QY}, qz={QZ}");
        }

        /// <summary>
        /// This is left public for the ControlDataCoordinateConversion.
        /// </summary>
        public bool SetRPHFromQuaternions()
        {
            if (HasQuat)
            {
                QuaternionConversions.RPHFromQuaternions(QW.Value, QX.Value, QY.Value, QZ.Value, out double roll, out double pitch, out double hdg);
                Roll = roll;
                Pitch = pitch;
                Heading = hdg;
                return true;
            }

            return false;
        }

        public bool SetQuaternionsFromRPH()
        {
            if (HasRPH)
            {
                QuaternionConversions.QuaternionFromRPH(Roll.Value, Pitch.Value, Heading.Value, out double w, out double x, out double y, out double z);
                QW = w;
                QX = x;
                QY = y;
                QZ = z;
                return true;
            }

            return false;
        }

        public bool GetHeading(out double heading)
        {
            if (HasRPH)
            {
                heading = Heading.Value;
                return true;
            }
            else if (HasQuat)
            {
                heading = QuaternionConversions.HeadingFromQuaternions(QW.Value, QX.Value, QY.Value, QZ.Value);
                return true;
            }

            heading = 0.0;
            return false;
        }

        /// <summary>
        /// When no file exists, returns a zero pose carrying the title. The title is not
        /// serialized, so it has to be set again after reading.
        /// </summary>
        public static PoseData GetLastUsedOptions(string applicationTitle)
        {
            PoseData options = new PoseData(applicationTitle);

            if (File.Exists(options.LastUsedOptionsFilePath))
            {
                options = ReadOptionsFile(options.LastUsedOptionsFilePath);
                options.ApplicationTitle = applicationTitle;
            }

            return options;
        }

        private static PoseData ReadOptionsFile(string filePath)
        {
            PoseData options = null;

            TextReader tr = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(PoseData));

                tr = new StreamReader(filePath);
                options = (PoseData)serializer.Deserialize(tr);
            }
            finally
            {
                if (tr != null)
                    tr.Close();
            }

            return options;
        }

        public void StoreOptions()
        {
            WriteOptionsFile(LastUsedOptionsFilePath);
        }

        private void WriteOptionsFile(string filePath)
        {
            TextWriter tw = null;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                XmlSerializer serializer = new XmlSerializer(typeof(PoseData));
                tw = new StreamWriter(filePath);
                serializer.Serialize(tw, this);
            }
            finally
            {
                if (tw != null)
                    tw.Close();
            }
        }

        public enum CalibrationPoseFormat { Connect, Orbit, Terra };

        /// <summary>
        /// Converts pose into the xyz and RPH used by Connect.
        /// RPH remains the same for connect.
        /// </summary>
        public PoseData ConvertToConnectFormat(CalibrationPoseFormat currentFormat)
        {
            switch (currentFormat)
            {
                case CalibrationPoseFormat.Connect:
                    return new PoseData(this);
                case CalibrationPoseFormat.Orbit:
                    {
                        // Refers to this instance, not a copy; it is only read here.
                        var clone = this;
                        if (!HasRPH)
                        {
                            if (!HasQuat)
                                return null;

                            clone = new PoseData(X, Y, Z, QW.Value, QX.Value, QY.Value, QZ.Value, true);
                        }
                        // Orbit to Connect swaps X and Y, negates the new Y and negates all three
                        // angles.
                        return new PoseData(clone.Y, -clone.X, clone.Z, -clone.Roll.Value, -clone.Pitch.Value, -clone.Heading.Value, true);
                    }
                case CalibrationPoseFormat.Terra:
                    {
                        var clone = this;
                        if (!HasRPH)
                        {
                            if (!HasQuat)
                                return null;

                            clone = new PoseData(X, Y, Z, QW.Value, QX.Value, QY.Value, QZ.Value, true);
                        }
                        // Same as Orbit except roll keeps its sign.
                        return new PoseData(clone.Y, -clone.X, clone.Z, clone.Roll.Value, -clone.Pitch.Value, -clone.Heading.Value, true);  
                    }
            }

            return null;
        }

        public static PoseData operator *(Matrix<double> transformationMatrix, PoseData pose)
        {
            return new PoseData(pose).Transform(transformationMatrix);
        }

        public void TransformBy(Matrix<double> transformationMatrix)
        {
            Transform(transformationMatrix);
        }

        private PoseData Transform(Matrix<double> transformationMatrix)
        {
            var rotationMatrix = Matrix<double>.Build.DenseOfRowArrays(
                new double[] { transformationMatrix[0, 0], transformationMatrix[0, 1], transformationMatrix[0, 2] },
                new double[] { transformationMatrix[1, 0], transformationMatrix[1, 1], transformationMatrix[1, 2] },
                new double[] { transformationMatrix[2, 0], transformationMatrix[2, 1], transformationMatrix[2, 2] });
            // Only the upper-left 3x3 is used for the position. The orientation rotation is taken
            // from the inverse, as StaticPoint and TxtFileHandler take it, and normalized.
            var rotation = QuaternionConversions.MathNetQuaternionSystemNumericsQuaternion(QuaternionConversions.QuaternionFrom4x4TransformationMatrix(transformationMatrix.Inverse())).Normalized;
            var translation = DoubleVector.Build.DenseOfArray(new double[] { transformationMatrix[0, 3], transformationMatrix[1, 3], transformationMatrix[2, 3] });

            var position = DoubleVector.Build.DenseOfArray(new double[] { X, Y, Z });
            position = rotationMatrix * position + translation;
            X = position[0];
            Y = position[1];
            Z = position[2];

            // Both representations are rotated independently when present, so they stay consistent
            // only if they matched before.
            if (HasRPH)
            {
                var rph = DoubleVector.Build.DenseOfArray(new double[] { Roll.Value, Pitch.Value, Heading.Value });
                SpatialQuaternion orientation = QuaternionConversions.RPHToQuaternion(rph).Normalized;
                orientation = rotation.RotateRotationQuaternion(orientation);
                rph = QuaternionConversions.QuaternionToRPH(orientation);
                Roll = rph[0];
                Pitch = rph[1];
                Heading = rph[2];
            }

            if (HasQuat)
            {
                // Narrowed to float before building the quaternion, which loses precision.
                var orientation = new SpatialQuaternion((float)QW.Value, (float)QX.Value, (float)QY.Value, (float)QZ.Value).Normalized;
                orientation = rotation.RotateRotationQuaternion(orientation);
                QW = orientation.Real;
                QX = orientation.ImagX;
                QY = orientation.ImagY;
                QZ = orientation.ImagZ;
            }

            return this;
        }
    }
}
