using System;
using System.Collections.Generic;
using System.Numerics;
using GarviTor.Maths.Quaternions;
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.Revo.DataProcessing
{
	/// <summary>
	/// One pose of a gs-traj file: each line after the header holds 17 values, the time, x y z,
	/// qw qx qy qz, the colour red green blue, the unit rotation axis and roll, pitch and heading
	/// in radians.
	/// </summary>
	public class GSTrajTrajectoryPoint : RevoTrajectoryPoint
	{
		private const int s_FieldCount = 17;
		private const string s_Header = "time x y z qw qx qy qz red green blue axis_x axis_y axis_z roll pitch heading";

		public double Red { get; private set; }
		public double Green { get; private set; }
		public double Blue { get; private set; }
		public double AxisX { get; private set; }
		public double AxisY { get; private set; }
		public double AxisZ { get; private set; }
		/// <summary>
		/// Roll, pitch and heading in radians.
		/// </summary>
		public double Roll { get; private set; }
		public double Pitch { get; private set; }
		public double Heading { get; private set; }

		public GSTrajTrajectoryPoint(double time, double x, double y, double z, double qw, double qx, double qy, double qz,
			double red, double green, double blue, double axisX, double axisY, double axisZ, double roll, double pitch, double heading)
			: base(time, x, y, z, qw, qx, qy, qz)
		{
			Red = red;
			Green = green;
			Blue = blue;
			AxisX = axisX;
			AxisY = axisY;
			AxisZ = axisZ;
			Roll = roll;
			Pitch = pitch;
			Heading = heading;
		}

		public GSTrajTrajectoryPoint(string fileLine, int pointIndex)
		{
			var v = ParseLine(fileLine, s_FieldCount);
			SetPointData(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], pointIndex);
			Red = v[8];
			Green = v[9];
			Blue = v[10];
			AxisX = v[11];
			AxisY = v[12];
			AxisZ = v[13];
			Roll = v[14];
			Pitch = v[15];
			Heading = v[16];
		}

		/// <summary>
		/// Moves and turns the pose as the base does, and gives the new orientation's axis and
		/// angles; the colour is kept.
		/// </summary>
		public override RevoTrajectoryPoint TransformPoint(Matrix<double> transformationMatrix, Quaternion rotation)
		{
			var moved = base.TransformPoint(transformationMatrix, rotation);
			var q = moved.Pose;
			var axis = Vector3.Normalize(new Vector3(q.X, q.Y, q.Z));
			QuaternionConversions.RPHFromQuaternions(q, out var roll, out var pitch, out var heading);
			const double toRadians = Math.PI / 180d;
			return new GSTrajTrajectoryPoint(moved.TimeStamp, moved.X, moved.Y, moved.Z, moved.QW, moved.QX, moved.QY, moved.QZ,
				Red, Green, Blue, axis.X, axis.Y, axis.Z, roll * toRadians, pitch * toRadians, heading * toRadians);
		}

		public override string AsFileLine() =>
			FormatLine(TimeStamp, X, Y, Z, QW, QX, QY, QZ, Red, Green, Blue, AxisX, AxisY, AxisZ, Roll, Pitch, Heading);

		public static new bool IsAValidTrajectoryFile(string filePath, out string errorMessage) =>
			IsAValidTrajectoryFile(filePath, "gs-traj trajectory", count => count == s_FieldCount, out errorMessage);

		public static bool WriteToFile(string filePath, IEnumerable<GSTrajTrajectoryPoint> trajectoryPoints, out string errorMessage) =>
			WriteToFile(filePath, s_Header, trajectoryPoints, out errorMessage);
	}
}
