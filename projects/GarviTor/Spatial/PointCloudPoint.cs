using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using GarviTor.Spatial.PointClouds;

namespace GarviTor.Spatial
{

	/// <summary>
	/// 	This represents the data for a point in a point cloud
	/// </summary>
	public class PointCloudPoint : IBasePoint, ICloneablePoint<PointCloudPoint>
	{
		#region Private Member Variables

		/// <summary>
		/// The norm
		/// </summary>
		private double? m_Norm;

		/// <summary>
		/// The norm squared
		/// </summary>
		private double? m_Norm2;

		/// <summary>
		/// The theta
		/// </summary>
		private Angle? m_Theta;

		/// <summary>
		/// The phi
		/// </summary>
		private Angle? m_Phi;

		/// <summary>
		/// The x value
		/// </summary>
		private double m_X;

		/// <summary>
		/// The y value
		/// </summary>
		private double m_Y;

		/// <summary>
		/// The z value
		/// </summary>
		private double m_Z;
		#endregion Private Member Variables

		#region Public Member Variables

		/// <summary>
		/// The x value
		/// </summary>
		public double X { get { return m_X; } set { m_X = value; ClearCalculatedValues(); } }

		/// <summary>
		/// The y value
		/// </summary>
		public double Y { get { return m_Y; } set { m_Y = value; ClearCalculatedValues(); } }

		/// <summary>
		/// The z value
		/// </summary>
		public double Z { get { return m_Z; } set { m_Z = value; ClearCalculatedValues(); } }

		/// <summary>
		/// The intensity
		/// </summary>
		/// <value>The intensity.</value>
		/// <remarks>This is value which represents how much energy was reflected in the scan ray.</remarks>
		public ushort Intensity { get; set; }

		/// <summary>
		/// Gets or sets the ID of which scanner was used to produce the points.
		/// </summary>
		/// <value>The scanner ID.</value>
		public ushort SourceID { get; set; }

		/// <summary>
		/// Gets or sets the user data. Application specific dat (needs to be set to bits at index 0, 1 and 7 equal to 0).
		/// </summary>
		/// <value>The user data.</value>
		public byte UserData { get; set; }

		/// <summary>
		/// Gets or sets the GPS time of the return from the LiDAR in a timeof week context.
		/// </summary>
		/// <value>The GPS time of return.</value>
		public double GpsTime { get; set; }

		/// <summary>
		/// Gets or sets the RGB.
		/// </summary>
		/// <value>The RGB.</value>
		public ushort[] RGB { get; set; }

		/// <summary>
		/// Gets or sets the normal x value.
		/// </summary>
		/// <value>The normal x.</value>
		public double NormalX { get; set; }

		/// <summary>
		/// Gets or sets the normal y.
		/// </summary>
		/// <value>The normal y.</value>
		public double NormalY { get; set; }

		/// <summary>
		/// Gets or sets the normal z.
		/// </summary>
		/// <value>The normal z.</value>
		public double NormalZ { get; set; }

		/// <summary>
		/// The point classification
		/// </summary>
		public byte Classification { get; set; }
		#endregion Public Member Variables

		/// <summary>
		/// Constructor setting all member variables
		/// </summary>
		/// <param name="x">The x value.</param>
		/// <param name="y">The y value.</param>
		/// <param name="z">The z value.</param>
		/// <param name="intensity">The intensity.</param>
		/// <param name="sourceID">The ID of the source of the scan.</param>
		/// <param name="userData">Application specific value (needs to be set to bits at index 0, 1 and 7 equal to 0).</param>
		/// <param name="gpsTime">The GPS time of the point from the LiDAR in a time of week context.</param>
		/// <param name="rgb">The RGB value.</param>
		/// <param name="classification">The classification.</param>
		public PointCloudPoint(double x, double y, double z, ushort intensity, ushort sourceID, byte userData, double gpsTime, ushort[] rgb, byte classification)
		{
			X = x;
			Y = y;
			Z = z;

			Intensity = intensity;
			SourceID = sourceID;

			UserData = userData;

			GpsTime = gpsTime;

			// The array is copied, so later changes to the caller's array do not reach this point.
			// A null argument becomes an empty array, so only the RGB setter can make it null.
			if (rgb != null)
				RGB = rgb.ToArray();
			else
				RGB = new ushort[0];

			Classification = classification;
		}

		/// <summary>
		/// Constructor setting all member variables
		/// </summary>
		/// <param name="x">The x value.</param>
		/// <param name="y">The y value.</param>
		/// <param name="z">The z value.</param>
		/// <param name="intensity">The intensity.</param>
		/// <param name="sourceID">The ID of the source of the scan.</param>
		/// <param name="userData">Application specific value (needs to be set to bits at index 0, 1 and 7 equal to 0).</param>
		/// <param name="gpsTime">The GPS time of the point from the LiDAR in a time of week context.</param>
		/// <param name="rgb">The RGB value.</param>
		public PointCloudPoint(double x, double y, double z, ushort intensity, ushort sourceID, byte userData, double gpsTime, ushort[] rgb)
			: this(x, y, z, intensity, sourceID, userData, gpsTime, rgb, (byte)0) { }

		/// <summary>
		/// Constructor setting all member variables
		/// </summary>
		/// <param name="x">The x value.</param>
		/// <param name="y">The y value.</param>
		/// <param name="z">The z value.</param>
		/// <param name="intensity">The intensity.</param>
		/// <param name="sourceID">The ID of the source of the scan.</param>
		/// <param name="userData">Application specific value (needs to be set to bits at index 0, 1 and 7 equal to 0).</param>
		/// <param name="gpsTime">The GPS time of the point from the LiDAR in a time of week context.</param>
		public PointCloudPoint(double x, double y, double z, ushort intensity, ushort sourceID, byte userData,
			double gpsTime)
			: this(x, y, z, intensity, sourceID, userData, gpsTime, null) { }

		#region Operator Overloads

		/// <summary>
		/// Negates the specified <see cref="PointCloudPoint"/> waypoint.
		/// </summary>
		/// <param name="a">The waypoint to be negated.</param>
		/// <returns>A <see cref="PointCloudPoint"/> waypoint with the opposite direction and the
		/// same magnitude as <paramref name="a"/>.</returns>
		public static PointCloudPoint operator -(PointCloudPoint a)
		{
			// Operators build results through CloneAt, so intensity, source ID, user data, GPS
			// time, RGB and classification come from the left operand, and those of the right one
			// are ignored. Normals are not passed on, so results have zero normals.
			return a.CloneAt(-a.X, -a.Y, -a.Z);
		}

		/// <summary>
		/// Adds the specified <see cref="PointCloudPoint"/> waypoint to another one.
		/// </summary>
		/// <param name="a">The waypoint to which to add.</param>
		/// <param name="b">The waypoint that is to be added.</param>
		/// <returns>The sum of the two <see cref="PointCloudPoint"/> waypoints.</returns>
		public static PointCloudPoint operator +(PointCloudPoint a, IBasePoint b)
		{
			// Only the coordinates of b are read, so it can be any IBasePoint.
			return a.CloneAt(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		}

		/// <summary>
		/// Subtracts the specified <see cref="PointCloudPoint"/> waypoint to another one.
		/// </summary>
		/// <param name="a">The waypoint from which to subtract.</param>
		/// <param name="b">The waypoint that is to be subtrated.</param>
		/// <returns>
		/// The difference of the two <see cref="PointCloudPoint"/> waypoint.
		/// </returns>
		public static PointCloudPoint operator -(PointCloudPoint a, IBasePoint b)
		{
			return a.CloneAt(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		}

		/// <summary>
		/// Multiplies the specified waypoint by the specified value.
		/// </summary>
		/// <param name="a">The waypoint to be multiplied.</param>
		/// <param name="b">The multiplier.</param>
		/// <returns>
		/// The product of the waypoint and the multiplier.
		/// </returns>
		public static PointCloudPoint operator *(PointCloudPoint a, double b)
		{
			return a.CloneAt(a.X * b, a.Y * b, a.Z * b);
		}

		/// <summary>
		/// Divides the specified <see cref="PointCloudPoint"/> waypoint by the specified value.
		/// </summary>
		/// <param name="a">The waypoint to be divided.</param>
		/// <param name="b">The divisor.</param>
		/// <returns>
		/// The quotient of the waypoint and the divisor.
		/// </returns>
		public static PointCloudPoint operator /(PointCloudPoint a, double b)
		{
			// Division multiplies by the reciprocal: (2, 4, 6) / 4 gives (0.5, 1, 1.5). A divisor
			// of 0 yields infinite or NaN coordinates, not an exception.
			double factor = 1 / b;
			return a * factor;
		}

		#endregion

		#region Hidden Base Operations
		/// <summary>
		/// Adds the specified point to this
		/// </summary>
		/// <returns>The result of adding the points together</returns>
		/// <param name="point">The other point.</param>
		public PointCloudPoint Add(IBasePoint point)
		{
			return this + point;
		}

		/// <summary>
		/// Subtracts the specified point from this
		/// </summary>
		/// <returns>The result of subtracting the passed point.</returns>
		/// <param name="point">The other point.</param>
		public PointCloudPoint Subtract(IBasePoint point)
		{
			return this - point;
		}

		/// <summary>
		/// Multiplies this point by the scalar
		/// </summary>
		/// <returns>The result of multipyling this point with the scalar.</returns>
		/// <param name="scalar">The other point</param>
		public PointCloudPoint Multiply(double scalar)
		{
			return this * scalar;
		}

		/// <summary>
		/// Divides this point by the scalar
		/// </summary>
		/// <returns>The result of dividing this point with the scalar.</returns>
		/// <param name="scalar">The other point.</param>
		public PointCloudPoint Divide(double scalar)
		{
			return this / scalar;
		}

		/// <summary>
		/// Sets the xyz.
		/// </summary>
		/// <param name="x">The x coordinate.</param>
		/// <param name="y">The y coordinate.</param>
		/// <param name="z">The z coordinate.</param>
		public void SetXYZ(double x, double y, double z)
		{
			// Setting X, Y or Z through their properties also clears the cached norm and angles.
			X = x;
			Y = y;
			Z = z;
			ClearCalculatedValues();
		}

		/// <summary>
		/// Gets the norm of the point squared.
		/// </summary>
		/// <returns>The norm of the point squared.</returns>
		public double Norm2()
		{
			// Computed once and reused until X, Y or Z changes.
			if (!m_Norm2.HasValue)
				m_Norm2 = (X * X + Y * Y + Z * Z);
			return m_Norm2.Value;
		}

		/// <summary>
		/// Gets the norm (magnitude) of the point.
		/// </summary>
		/// <returns>The norm (magnitude) of the point.</returns>
		public double Norm()
		{
			if (!m_Norm.HasValue)
				m_Norm = Math.Sqrt(Norm2());
			return m_Norm.Value;
		}

		/// <summary>
		/// Clone the instance
		/// </summary>
		/// <returns>The copy</returns>
		public PointCloudPoint Clone()
		{
			// The constructor copies RGB, so the clone has its own array. Normals are not passed
			// and start at zero.
			return new PointCloudPoint(X, Y, Z, Intensity, SourceID, UserData, GpsTime, RGB, Classification);
		}

		/// <summary>
		/// Clone the instance at new point location
		/// </summary>
		/// <returns>The copy</returns>
		/// <param name="point">The location for the new point</param>
		public PointCloudPoint CloneAt(IBasePoint point)
		{
			return CloneAt(point.X, point.Y, point.Z);
		}

		/// <summary>
		/// Clone the instance at new point location
		/// </summary>
		/// <returns>The copy</returns>
		/// <param name="x">The new x</param>
		/// <param name="y">The new y</param>
		/// <param name="z">The new z</param>
		public PointCloudPoint CloneAt(double x, double y, double z)
		{
			// Same as Clone apart from position, including the zero normals.
			return new PointCloudPoint(x, y, z, Intensity, SourceID, UserData, GpsTime, RGB, Classification);
		}
		#endregion Hidden Base Operations

		/// <summary>
		/// Gets the theta.
		/// </summary>
		/// <returns>The theta.</returns>
		public Angle Theta()
		{
			// Cached after the first call. Setting X, Y or Z resets it.
			if (!m_Theta.HasValue)
				m_Theta = PointUtilities.CalculateTheta(this);
			return m_Theta.Value;
		}

		/// <summary>
		/// Gets the phi.
		/// </summary>
		/// <returns>The phi.</returns>
		public Angle Phi()
		{
			if (!m_Phi.HasValue)
				m_Phi = PointUtilities.CalculatePhi(this);
			return m_Phi.Value;
		}

		/// <summary>
		/// Clears the calculated values on modification.
		/// </summary>
		private void ClearCalculatedValues()
		{
			// All four caches depend on X, Y and Z, so they are cleared together.
			m_Norm = null;
			m_Norm2 = null;
			m_Theta = null;
			m_Phi = null;
		}
	}

	/// <summary>
	/// This contains comparison checks for PointCloudPoint
	/// </summary>
	public class PointCloudPointToleranceComparer : System.Collections.IComparer
	{
		/// <summary>
		/// The tolerance
		/// </summary>
		private readonly double m_Tolerance;

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="tolerance">The tolerance.</param>
		public PointCloudPointToleranceComparer(double tolerance = 0.0)
		{
			// The inclusive tolerance applies to coordinates and GPS time alike. A negative value
			// makes every distinct pair compare unequal.
			m_Tolerance = tolerance;
		}

		/// <summary>
		/// Compares the two objects
		/// </summary>
		/// <returns>0 if they equal, -1 if not.</returns>
		/// <param name="first">First.</param>
		/// <param name="second">Second.</param>
		public int Compare(object first, object second)
		{
			// Any null, even two, gives -1, unlike GeoXYZToleranceComparer, where two nulls are
			// equal.
			if (first == null || second == null)
				return -1;
			if (first == second)
				return 0;

			var objectOne = first as PointCloudPoint;
			if (objectOne == null)
				return -1;

			var objectTwo = second as PointCloudPoint;
			if (objectTwo == null)
				return -1;

			// Compare the positions
			if (Math.Abs(objectOne.X - objectTwo.X) <= m_Tolerance &&
				Math.Abs(objectOne.Y - objectTwo.Y) <= m_Tolerance &&
				Math.Abs(objectOne.Z - objectTwo.Z) <= m_Tolerance &&
				Math.Abs(objectOne.GpsTime - objectTwo.GpsTime) <= m_Tolerance &&
				objectOne.Intensity == objectTwo.Intensity &&
				objectOne.SourceID == objectTwo.SourceID &&
				objectOne.UserData == objectTwo.UserData &&
				objectOne.Classification == objectTwo.Classification)
			{
				// Reached only when coordinates and GPS time are within tolerance and intensity,
				// source ID, user data and classification match exactly. Normals are never
				// compared. Two null RGB arrays count as equal; one null does not.
				if (objectOne.RGB == null && objectTwo.RGB == null)
					return 0;
				if (objectOne.RGB == null || objectTwo.RGB == null)
					return -1;
				if (objectOne.RGB == objectTwo.RGB)
					return 0;
				// Channels must match in count and order. Two empty arrays, as built from a null
				// rgb, are equal.
				if (objectOne.RGB.SequenceEqual(objectTwo.RGB))
					return 0;
			}
			// The comparer never returns 1, so it suits equality tests, not sorting.
			return -1;
		}
	}

	/// <summary>
	/// This contains comparison checks for PointCloudPoint
	/// </summary>
	public class ReducedPointCloudPointToleranceComparer : System.Collections.IComparer
	{
		/// <summary>
		/// The tolerance
		/// </summary>
		private readonly double m_Tolerance;

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="tolerance">The tolerance.</param>
		public ReducedPointCloudPointToleranceComparer(double tolerance = 0.0)
		{
			m_Tolerance = tolerance;
		}

		/// <summary>
		/// Compares the two objects
		/// </summary>
		/// <returns>0 if they equal, -1 if not.</returns>
		/// <param name="first">First.</param>
		/// <param name="second">Second.</param>
		public int Compare(object first, object second)
		{
			// Any null, even two, gives -1.
			if (first == null || second == null)
				return -1;
			if (first == second)
				return 0;

			var objectOne = first as PointCloudPoint;
			if (objectOne == null)
				return -1;

			var objectTwo = second as PointCloudPoint;
			if (objectTwo == null)
				return -1;

			// Compare the positions
			if (Math.Abs(objectOne.X - objectTwo.X) <= m_Tolerance &&
				Math.Abs(objectOne.Y - objectTwo.Y) <= m_Tolerance &&
				Math.Abs(objectOne.Z - objectTwo.Z) <= m_Tolerance &&
				Math.Abs(objectOne.GpsTime - objectTwo.GpsTime) <= m_Tolerance)
				return 0;
			// This comparer looks only at coordinates and GPS time, with one shared tolerance.
			// With tolerance 0.001, two points at the same place whose GPS times differ by 0.0005
			// compare as 0, even if intensity, classification or RGB differ.
			return -1;
		}
	}
}
