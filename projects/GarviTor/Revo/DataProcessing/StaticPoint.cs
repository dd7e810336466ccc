using MathNet.Numerics.LinearAlgebra;

using GarviTor.Maths.Quaternions;
using GarviTor.Spatial;
using GarviTor.Spatial.DataStructures;
using GarviTor.Spatial.PointClouds;

namespace GarviTor.Revo.DataProcessing
{
	/// <summary>
	/// A point that is often used when finding points that are stationary or nearly so during a trajectory.
	/// </summary>
	public class StaticPoint : XYZRPHPoint
	{
		/// <summary>
		/// The time this point represents.
		/// </summary>
		public double Time
		{
			get;
			private set;
		}

		/// <summary>
		/// The velocity of the point
		/// </summary>
		public double Velocity
		{
			get;
			private set;
		}

		/// <summary>
		/// How many points were used to create this point
		/// </summary>
		public int Width
		{
			get;
			private set;
		}

		/// <summary>
		/// Construct the point without time, but with position and velocity
		/// </summary>
		/// <param name="x">X coordinate</param>
		/// <param name="y">Y coordinate</param>
		/// <param name="z">Z coordinate</param>
		/// <param name="velocity">Velocity</param>
		/// <param name="start">Start of points used to create this point.</param>
		/// <param name="end">End of points used to create this point.</param>
		public StaticPoint(double x, double y, double z, double velocity, int start, int end) : base(x, y, z, 0, 0, 0)
		{
			Velocity = velocity;
			// Width is end minus start, so a span from 3 to 7 gives 4.
			Width = end - start;
		}

		/// <summary>
		/// Construct the point with time, position and velocity
		/// </summary>
		/// <param name="x">X coordinate</param>
		/// <param name="y">Y coordinate</param>
		/// <param name="z">Z coordinate</param>
		/// <param name="time">Time stamp</param>
		/// <param name="velocity">Velocity</param>
		/// <param name="start">Start of points used to create this point.</param>
		/// <param name="end">End of points used to create this point.</param>
		public StaticPoint(double x, double y, double z, double time, double velocity, int start, int end) : this(
			x, y, z, velocity, start, end)
		{
			// Time stays 0 when the constructor without time is used.
			Time = time;
		}

		/// <summary>
		/// Construct the point with time, position, orientation and velocity
		/// </summary>
		/// <param name="x">X coordinate</param>
		/// <param name="y">Y coordinate</param>
		/// <param name="z">Z coordinate</param>
		/// <param name="roll">Roll in degrees</param>
		/// <param name="pitch">Pitch in degrees</param>
		/// <param name="heading">Heading in degrees</param>
		/// <param name="time">Time stamp</param>
		/// <param name="velocity">Velocity</param>
		/// <param name="start">Start of points used to create this point.</param>
		/// <param name="end">End of points used to create this point.</param>
		public StaticPoint(double x, double y, double z, double roll, double pitch, double heading, double time,
						   double velocity, int start, int end) : this(x, y, z, time, velocity, start, end)
		{
			// Set after the chained constructors, which pass zero orientation to the base.
			Roll = roll;
			Pitch = pitch;
			Heading = heading;
		}

		/// <summary>
		/// Construct the point from an XYZRPH point, time and velocity.
		/// </summary>
		/// <param name="xYZRPHPoint">The XYZRPH point.</param>
		/// <param name="time">The time of the point.</param>
		/// <param name="velocity">Velocity</param>
		/// <param name="width">Number of points used to create this point.</param>
		public StaticPoint(XYZRPHPoint xYZRPHPoint, double time, double velocity, int width) : base(xYZRPHPoint)
		{
			Time = time;
			Velocity = velocity;
			Width = width;
		}

		/// <summary>
		/// Convert the StaticPoint to PoseData
		/// </summary>
		/// <returns>A new PoseData</returns>
		public PoseData ConvertToPoseData()
		{
			// The final true argument is passed in the same way as in StationaryPose.
			return new PoseData(X, Y, Z, Roll, Pitch, Heading, true);
		}

		/// <summary>
		/// Translate the position in this StaticPoint
		/// </summary>
		/// <param name="translation">The point to translate by.</param>
		public StaticPoint TranslatePoint(GeoXYZDataPoint translation)
		{
			// Passing start 0 and end Width keeps Width unchanged.
			return new StaticPoint(XYZ.X - translation.X, XYZ.Y - translation.Y,
								   XYZ.Z - translation.Z, Roll, Pitch, Heading, Time, Velocity, 0, Width);
		}

		/// <summary>
		/// Transform the position and orientation by a 4x4 transformation matrix.
		/// (For changing the frame of reference)
		/// </summary>
		/// <param name="transformationMatrix">The matrix to transform the coordinate system by</param>
		public StaticPoint TransformPoint(Matrix<double> transformationMatrix)
		{
			double transformedX, transformedY, transformedZ;
			PointUtilities.TransformBy(XYZ.X, XYZ.Y, XYZ.Z,
									   transformationMatrix,
									   out transformedX, out transformedY, out transformedZ);

			var q1 = QuaternionConversions.QuaternionFrom4x4TransformationMatrix(transformationMatrix.Inverse());
			System.Numerics.Quaternion q2 = default;
			QuaternionConversions.QuaternionFromRPH(Roll, Pitch, Heading,
													out q2);
			// The frame rotation is applied on the left of the point's own orientation. Swapping
			// the factors gives a different result.
			var q = q1 * q2;
			QuaternionConversions.RPHFromQuaternions(q, out double roll,
													 out double pitch, out double heading);

			return new StaticPoint(transformedX, transformedY, transformedZ,
								   roll, pitch, heading, Time, Velocity, 0, Width);
		}
	}
}
