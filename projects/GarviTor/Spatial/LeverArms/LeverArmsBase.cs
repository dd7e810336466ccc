/*
 * Shifts a series of positions by a fixed lever-arm offset that is turned by each epoch's roll,
 * pitch and heading. LeverArmsBase holds the offset and parallel per-epoch arrays. Its public
 * ApplyLeverArms checks them and passes each point, with its three angles, to the abstract
 * per-point overload. Each subclass supplies that overload and differs in the order of the three
 * axis rotations, the sign given to each angle, and how the rotated components are mapped onto X
 * and Y. Angles are read in degrees.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using System.Linq;

namespace GarviTor.Spatial.LeverArms
{
    /// <summary>
    /// This abstract base class holds all the common code for how we need to circulate the lever arms around.
    /// Implimenting the AppyLeverArms function and the Z direction of positive causes a lot of different rotations.
    /// </summary>
    public abstract class LeverArmsBase
    {
        /// <summary>
        /// Body-frame offset as a three-element vector; subclasses multiply rotation matrices by it
        /// and use the product, so this vector is reused unchanged for every point.
        /// </summary>
        protected Vector<double> m_LeverArms;
        /// <summary>
        /// Parallel per-epoch arrays: index i of roll, pitch and heading gives the attitude used to
        /// shift point i.
        /// </summary>
        protected GeoXYZDataPoint[] m_Xyz;
        protected double[] m_Roll;
        protected double[] m_Pitch;
        protected double[] m_Heading;

        /// <summary>
        /// Returns the shifted point for one epoch; the public ApplyLeverArms calls it once per
        /// index, in order.
        /// </summary>
        protected abstract GeoXYZDataPoint ApplyLeverArms(GeoXYZDataPoint xyz, double roll, double pitch, double heading);

        public LeverArmsBase(double leverArmX, double leverArmY, double leverArmZ, GeoXYZDataPoint[] xyz,
            double[] roll, double[] pitch, double[] heading)
        {
            m_LeverArms = Vector<double>.Build.DenseOfArray(new[]
            {
                leverArmX,
                leverArmY,
                leverArmZ
            });
            // Arrays are kept by reference, so changes a caller makes to them before
            // ApplyLeverArms runs are seen by it.
            m_Xyz = xyz;
            m_Roll = roll;
            m_Pitch = pitch;
            m_Heading = heading;
        }

        public LeverArmsBase(Vector<double> leverArms, GeoXYZDataPoint[] xyz,
            double[] roll, double[] pitch, double[] heading)
        {
            m_LeverArms = leverArms;
            m_Xyz = xyz;
            m_Roll = roll;
            m_Pitch = pitch;
            m_Heading = heading;
        }

        public bool ApplyLeverArms(out GeoXYZDataPoint[] shiftedXYZ, out string errorMessage)
        {
            errorMessage = string.Empty;
            shiftedXYZ = null;

            var numXYZ = m_Xyz.Count();

            // An empty point array fails before the attitude arrays are looked at, so the message
            // names the missing points.
            if (numXYZ < 1)
            {
                errorMessage = "Cannot apply lever arm corrections as no XYZ points.";
                return false;
            }

            // Every attitude array must be present and exactly as long as the points; for example,
            // 100 points with 99 headings fail. On any failure shiftedXYZ stays null.
            if (m_Roll == null || m_Roll.Length != numXYZ ||
                m_Pitch == null || m_Pitch.Length != numXYZ || 
                m_Heading == null || m_Heading.Length != numXYZ)
            {
                errorMessage = "Cannot apply lever arm corrections - invalid trajectory data.";
                return false;
            }

            shiftedXYZ = new GeoXYZDataPoint[numXYZ];
            for (int i = 0; i < numXYZ; i++)
            {
                // Input points are not altered; results go into a new array in the same order as
                // the inputs.
                shiftedXYZ[i] = ApplyLeverArms(m_Xyz[i], m_Roll[i], m_Pitch[i], m_Heading[i]);
            }
            return true;
        }
    }

    public class LeverArmsYXZ : LeverArmsBase
    {
        public LeverArmsYXZ(double leverArmX, double leverArmY, double leverArmZ, GeoXYZDataPoint[] xyz,
            double[] roll, double[] pitch, double[] heading) : base(leverArmX, leverArmY, leverArmZ, xyz, roll, pitch, heading) {}

        /// <summary>
        /// Rotates about Y by the negated pitch, then about X by roll, then about Z by heading, and
        /// adds component 1 to X and component 0 to Y. Example: arm (1,0,0) with heading 90 and
        /// zero roll and pitch becomes (0,1,0), so the point moves +1 in X. LeverArmsYXZStd moves
        /// the same point +1 in Y, and it also uses the opposite pitch sign.
        /// </summary>
        protected override GeoXYZDataPoint ApplyLeverArms(GeoXYZDataPoint xyz, double roll, double pitch, double heading)
        {
            // in a yxz rotation order
            var pitchShiftArm = Matrix3D.RotationAroundYAxis(Angle.FromDegrees(-pitch)) * m_LeverArms;
            var rollShiftArm = Matrix3D.RotationAroundXAxis(Angle.FromDegrees(roll)) * pitchShiftArm;
            var headingShiftArm = Matrix3D.RotationAroundZAxis(Angle.FromDegrees(heading)) * rollShiftArm;

            return new GeoXYZDataPoint(xyz.X + headingShiftArm[1],
                xyz.Y + headingShiftArm[0],
                xyz.Z + headingShiftArm[2]);
        }
    }

    public class LeverArmsYZX : LeverArmsBase
    {
        public LeverArmsYZX(double leverArmX, double leverArmY, double leverArmZ, GeoXYZDataPoint[] xyz,
            double[] roll, double[] pitch, double[] heading) : base(leverArmX, leverArmY, leverArmZ, xyz, roll, pitch, heading) {}

        /// <summary>
        /// Roll is applied last here, after the negated pitch about Y and heading about Z.
        /// Components 1 and 0 are subtracted from X and Y while Z is added. Example: arm (1,0,0)
        /// with heading 90 only becomes (0,1,0), moving the point -1 in X.
        /// </summary>
        protected override GeoXYZDataPoint ApplyLeverArms(GeoXYZDataPoint xyz, double roll, double pitch, double heading)
        {
            var pitchShiftArm = Matrix3D.RotationAroundYAxis(Angle.FromDegrees(-pitch)) * m_LeverArms;
            var headingShiftArm = Matrix3D.RotationAroundZAxis(Angle.FromDegrees(heading)) * pitchShiftArm;
            var rollShiftArm = Matrix3D.RotationAroundXAxis(Angle.FromDegrees(roll)) * headingShiftArm;

            return new GeoXYZDataPoint(xyz.X - rollShiftArm[1],
                xyz.Y - rollShiftArm[0],
                xyz.Z + rollShiftArm[2]);
        }
    }

    public class LeverArmsZYX : LeverArmsBase
    {
        public LeverArmsZYX(double leverArmX, double leverArmY, double leverArmZ, GeoXYZDataPoint[] xyz,
            double[] roll, double[] pitch, double[] heading) : base(leverArmX, leverArmY, leverArmZ, xyz, roll, pitch, heading) {}

        /// <summary>
        /// Every angle is negated and heading is applied first; roll turns about the Y axis and
        /// pitch about X. Components are then added to X, Y and Z without swapping. Example: arm
        /// (1,0,0) with heading 90 only becomes (0,-1,0), moving the point -1 in Y.
        /// </summary>
        protected override GeoXYZDataPoint ApplyLeverArms(GeoXYZDataPoint xyz, double roll, double pitch, double heading)
        {
            // in a zyx rotation order
            var headingShiftArm = Matrix3D.RotationAroundZAxis(Angle.FromDegrees(-heading)) * m_LeverArms;
            var rollShiftArm = Matrix3D.RotationAroundYAxis(Angle.FromDegrees(-roll)) * headingShiftArm;
            var pitchShiftArm = Matrix3D.RotationAroundXAxis(Angle.FromDegrees(-pitch)) * rollShiftArm;

            return new GeoXYZDataPoint(xyz.X + pitchShiftArm[0],
                xyz.Y + pitchShiftArm[1],
                xyz.Z + pitchShiftArm[2]);
        }
    }

    /// <summary>
    /// A copy of the YZX calculation, using the YXZ order, rather than the custom rotation in the original code.
    /// </summary>
    public class LeverArmsYXZStd : LeverArmsBase
    {
        public LeverArmsYXZStd(double leverArmX, double leverArmY, double leverArmZ, GeoXYZDataPoint[] xyz,
            double[] roll, double[] pitch, double[] heading) : base(leverArmX, leverArmY, leverArmZ, xyz, roll, pitch, heading) {}

        /// <summary>
        /// Applies positive pitch about Y, then roll about X, then heading about Z, and adds
        /// components straight to X, Y and Z. Example: arm (1,0,0) with heading 90 only moves the
        /// point +1 in Y.
        /// </summary>
        protected override GeoXYZDataPoint ApplyLeverArms(GeoXYZDataPoint xyz, double roll, double pitch, double heading)
        {
            var pitchShiftArm = Matrix3D.RotationAroundYAxis(Angle.FromDegrees(pitch)) * m_LeverArms;
            var rollShiftArm = Matrix3D.RotationAroundXAxis(Angle.FromDegrees(roll)) * pitchShiftArm;
            var headingShiftArm = Matrix3D.RotationAroundZAxis(Angle.FromDegrees(heading)) * rollShiftArm;

            return new GeoXYZDataPoint(xyz.X + headingShiftArm[0],
                xyz.Y + headingShiftArm[1],
                xyz.Z + headingShiftArm[2]);
        }
    }
}
