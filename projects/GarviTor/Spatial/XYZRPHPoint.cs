using System;
using MathNet.Spatial.Units;
using GarviTor.Spatial.PointClouds;

namespace GarviTor.Spatial
{
    /// <summary>
    /// Represents a point that has an associated roll, pitch and heading value.
    /// Note: these properties are not considered in methods such as Norm, Phi, Theta.
    /// They are carried around for uses when associating attributes to the point.
    /// </summary>
    public class XYZRPHPoint : IBasePoint, ICloneablePoint<XYZRPHPoint>
    {
        /// <summary>
        /// X coordinate of the point
        /// </summary>
        private double m_X;
        /// <summary>
        /// X coordinate of the point
        /// </summary>
        public double X
        {
            get { return m_X; }
            // Each coordinate setter clears the cached norm and angles, so cached values never go
            // stale after one coordinate changes.
            set
            {
                m_X = value;
                ClearXYZCalculatedValues();
            }
        }

        /// <summary>
        /// Y coordinate of the point
        /// </summary>
        private double m_Y;
        /// <summary>
        /// Y coordinate of the point
        /// </summary>
        public double Y
        {
            get { return m_Y; }
            set
            {
                m_Y = value;
                ClearXYZCalculatedValues();
            }
        }

        /// <summary>
        /// Z coordinate of the point
        /// </summary>
        private double m_Z;
        /// <summary>
        /// Z coordinate of the point
        /// </summary>
        public double Z
        {
            get { return m_Z; }
            set
            {
                m_Z = value;
                ClearXYZCalculatedValues();
            }
        }

        /// <summary>
        /// Retrieve the XYZ representation of the point.
        /// Unused at the moment on GeoXYZDataPoint -> MathNet.Numerics Conversions are implicit.
        /// </summary>
        public GeoXYZDataPoint XYZ => new GeoXYZDataPoint(X, Y, Z);

        /// <summary>
        /// Roll : Angle in radians from X-Y-plane about the X-axis.
        /// </summary>
        public double Roll { get; set; }
        /// <summary>
        /// Pitch : Angle in radians from X-Y-plane about the Y-axis.
        /// </summary>
        public double Pitch { get; set; }
        /// <summary>
        /// Heading : Angle in radians from X-Z-plane about the Z-axis.
        /// </summary>
        public double Heading { get; set; }
        /// <summary>
        /// Store this point's Norm (Length) and Norm2 (squared length) values to prevent many recalculations.
        /// </summary>
        private double? m_Norm, m_Norm2;
        /// <summary>
        /// Store this point's Theta and Phi values to prevent many recalculations.
        /// </summary>
        private Angle? m_Theta, m_Phi;

        /// <summary>
        /// Construct a new point from cartesian scalar value coordinates.
        /// </summary>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="z">Z coordinate</param>
        /// <param name="roll">Roll : Angle about X-axis</param>
        /// <param name="pitch">Pitch : Angle about Y-axis</param>
        /// <param name="heading">Heading : Angle about Z-axis</param>
        public XYZRPHPoint(double x, double y, double z, double roll = 0, double pitch = 0, double heading = 0)
        {
            X = x;
            Y = y;
            Z = z;
            Roll = roll;
            Pitch = pitch;
            Heading = heading;
        }

        /// <summary>
        /// Construct a copy of an existing XYZRPH point.
        /// </summary>
        /// <param name="other">Point to copy</param>
        public XYZRPHPoint(XYZRPHPoint other)
        {
            // Copies through the setters, so the new point starts with no cached norm or angles.
            X = other.X;
            Y = other.Y;
            Z = other.Z;
            Roll = other.Roll;
            Pitch = other.Pitch;
            Heading = other.Heading;
        }

        /// <summary>
        /// Addition operator : Return a new XYZRPH point with this point's added to it.
        /// If point is also an XYZRPHPoint, other rotation values will also be added.
        /// </summary>
        /// <param name="point">Point to add to this one</param>
        /// <returns></returns>
        public XYZRPHPoint Add(IBasePoint point)
        {
            // Roll, pitch and heading are added only when both points are XYZRPHPoint; otherwise
            // this point's angles are kept unchanged.
            var xyzrph = point as XYZRPHPoint;
            if (xyzrph != null)
            {
                return new XYZRPHPoint(X + xyzrph.X, Y + xyzrph.Y, Z + xyzrph.Z, Roll + xyzrph.Roll,
                    Pitch + xyzrph.Pitch, Heading + xyzrph.Heading);
            }
            return new XYZRPHPoint(X + point.X, Y + point.Y, Z + point.Z, Roll, Pitch, Heading);

        }
        
        /// <summary>
        /// Subtraction operator : Return a new XYZRPH point with this point's subtracted from it.
        /// If point is also an XYZRPHPoint, other rotation values will also be subtracted.
        /// </summary>
        /// <param name="point">Point to subtract from this one</param>
        /// <returns></returns>
        public XYZRPHPoint Subtract(IBasePoint point)
        {
            // As in Add, angles are subtracted only for another XYZRPHPoint; a plain IBasePoint
            // moves the position and keeps this point's angles.
            var xyzrph = point as XYZRPHPoint;
            if (xyzrph != null)
            {
                return new XYZRPHPoint(X - xyzrph.X, Y - xyzrph.Y, Z - xyzrph.Z, Roll - xyzrph.Roll,
                    Pitch - xyzrph.Pitch, Heading - xyzrph.Heading);
            }
            return new XYZRPHPoint(X - point.X, Y - point.Y, Z - point.Z, Roll, Pitch, Heading);
        }
        
        /// <summary>
        /// Scalar Multiplication operator : Return a new XYZRPH point with this point's multiplied by a scalar.
        /// X,Y,Z,Roll,Pitch and Heading all multiplied by a scalar.
        /// </summary>
        /// <param name="scalar">Value to multiply X,Y,Z,Roll,Pitch and Heading by</param>
        /// <returns></returns>
        public XYZRPHPoint Multiply(double scalar)
        {
            // The angles are scaled together with the position, so Multiply(2) also doubles roll,
            // pitch and heading.
            return new XYZRPHPoint(X * scalar, Y * scalar, Z * scalar, Roll * scalar, Pitch * scalar, Heading * scalar);
        }
        
        /// <summary>
        /// Scalar Division operator : Return a new XYZRPH point with this point's divided by a scalar value.
        /// X,Y,Z,Roll,Pitch and Heading all divided by a scalar.
        /// </summary>
        /// <param name="scalar">Scalar value to divide X,Y,Z,Roll,Pitch and Heading by</param>
        /// <returns></returns>
        public XYZRPHPoint Divide(double scalar)
        {
            // Only an exact zero is rejected; a very small divisor can still overflow to infinity.
            if (scalar == 0.0)
            {
                throw new DivideByZeroException("Trying to divide XYZRPHPoint by zero.");
            }
            return Multiply(1.0d / scalar);
        }

        /// <summary>
        /// Creates a copy of this XYZRPH point.
        /// If a point were to subsequently have values changed about itself, other points that
        /// were using its values would change.  Create a copy to avoid this behaviour.
        /// E.g. When editing the result from a calculation function.
        /// </summary>
        /// <returns></returns>
        public XYZRPHPoint Clone()
        {
            // MemberwiseClone also copies the cached norm and angles, which stay valid because the
            // coordinates are identical.
            return (XYZRPHPoint)MemberwiseClone();
        }

        /// <summary>
        /// Returns a new XYZRPH point with the same X,Y,Z location as the provided point.
        /// </summary>
        /// <param name="point">New point to take the position values from</param>
        /// <returns></returns>
        public XYZRPHPoint CloneAt(IBasePoint point)
        {
            return CloneAt(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Returns a new XYZRPH point with the same X,Y,Z location as the provided values.
        /// </summary>
        /// <param name="x">New X location</param>
        /// <param name="y">New Y location</param>
        /// <param name="z">New Z location</param>
        /// <returns></returns>
        public XYZRPHPoint CloneAt(double x, double y, double z)
        {
            // Keeps this point's roll, pitch and heading and only moves the position.
            return new XYZRPHPoint(x, y, z, Roll, Pitch, Heading);
        }

        /// <summary>
        /// Calculate the Norm, or Length of the point.  Provides result in metres.
        /// Utilises a member variable so calculation need only be carried out once.
        /// </summary>
        /// <returns></returns>
        public double Norm()
        {
            if (!m_Norm.HasValue)
            {
                // Shares the cached squared norm, so computing Norm also fills Norm2.
                m_Norm = Math.Sqrt(Norm2());
            }
            return m_Norm.Value;
        }

        /// <summary>
        /// Calculate the squared Norm of the point.  Provides result in metres.
        /// </summary>
        /// <returns></returns>
        public double Norm2()
        {
            if (!m_Norm2.HasValue)
            {
                m_Norm2 = X*X + Y*Y + Z*Z;
            }
            return m_Norm2.Value;
        }

        /// <summary>
        /// Calculate azimuth angle of this point.
        /// </summary>
        /// <returns>Angle result</returns>
        public Angle Phi()
        {
            if (!m_Phi.HasValue)
            {
                m_Phi = PointUtilities.CalculatePhi(this);
            }
            return m_Phi.Value;
        }

        /// <summary>
        /// Update point values to these and clear any calculated norm, theta and phi values.
        /// </summary>
        /// <param name="x">New X coordinate</param>
        /// <param name="y">New Y coordinate</param>
        /// <param name="z">New Z coordinate</param>
        public void SetXYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
            // The setters above already cleared the caches; this extra call changes nothing.
            ClearXYZCalculatedValues();
        }

        /// <summary>
        /// Calculate altitude of this point.
        /// </summary>
        /// <returns>Angle result</returns>
        public Angle Theta()
        {
            if (!m_Theta.HasValue)
            {
                m_Theta = PointUtilities.CalculateTheta(this);
            }
            return m_Theta.Value;
        }

        /// <summary>
        /// Every cached value derived from X, Y and Z must be cleared here so that Norm, Norm2,
        /// Theta and Phi recompute after a move.
        /// </summary>
        private void ClearXYZCalculatedValues()
        {
            m_Norm = null;
            m_Norm2 = null;
            m_Theta = null;
            m_Phi = null;
        }


    }
}
