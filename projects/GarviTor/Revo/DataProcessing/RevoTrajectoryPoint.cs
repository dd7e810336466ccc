using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using GarviTor.Spatial.PointClouds;
using GarviTor.Utilities.FileHandling;
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.Revo.DataProcessing
{
	/// <summary>
	/// One pose of a ZEB trajectory text file: after the header line(s), each line holds the
	/// time, the position x y z and the orientation quaternion qw qx qy qz, separated by spaces.
	/// </summary>
	public class RevoTrajectoryPoint
	{
		private const int s_FieldCount = 8;
		private const string s_Header = "time x y z qw qx qy qz";
		private static readonly char[] s_Separators = { ' ', '\t', ',' };

		public static int NumberOfHeaderLines { get; } = 1;

		public double TimeStamp { get; private set; }
		public double X { get; private set; }
		public double Y { get; private set; }
		public double Z { get; private set; }
		public double QW { get; private set; }
		public double QX { get; private set; }
		public double QY { get; private set; }
		public double QZ { get; private set; }
		/// <summary>
		/// Position of the point in its file, counted from zero after the header.
		/// </summary>
		public int Index { get; private set; }

		public RevoTrajectoryPoint(double time, double x, double y, double z, double qw, double qx, double qy, double qz)
		{
			SetPointData(time, x, y, z, qw, qx, qy, qz);
		}

		public RevoTrajectoryPoint(string fileLine, int pointIndex = 0)
		{
			var v = ParseLine(fileLine, s_FieldCount);
			SetPointData(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], pointIndex);
		}

		protected RevoTrajectoryPoint()
		{
		}

		protected void SetPointData(double time, double x, double y, double z, double qw, double qx, double qy, double qz, int index = 0)
		{
			TimeStamp = time;
			X = x;
			Y = y;
			Z = z;
			QW = qw;
			QX = qx;
			QY = qy;
			QZ = qz;
			Index = index;
		}

		/// <summary>
		/// The point moved by the matrix; its orientation turned by the rotation (as
		/// StaticPoint.TransformPoint builds it from the inverse matrix).
		/// </summary>
		public virtual RevoTrajectoryPoint TransformPoint(Matrix<double> transformationMatrix, Quaternion rotation)
		{
			PointUtilities.TransformBy(X, Y, Z, transformationMatrix, out var x, out var y, out var z);
			var q = rotation * Pose;
			return new RevoTrajectoryPoint(TimeStamp, x, y, z, q.W, q.X, q.Y, q.Z) { Index = Index };
		}

		/// <summary>
		/// The orientation as a System.Numerics quaternion.
		/// </summary>
		public Quaternion Pose => new Quaternion((float)QX, (float)QY, (float)QZ, (float)QW);

		public Vector3 PositionVector => new Vector3((float)X, (float)Y, (float)Z);

		public virtual string AsFileLine() => FormatLine(TimeStamp, X, Y, Z, QW, QX, QY, QZ);

		protected static string FormatLine(params double[] values) =>
			string.Join(" ", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));

		/// <summary>
		/// The numbers of a file line; throws FormatException when it holds fewer than required.
		/// </summary>
		protected static double[] ParseLine(string fileLine, int requiredFieldCount)
		{
			var values = fileLine.Split(s_Separators, StringSplitOptions.RemoveEmptyEntries)
								 .Select(f => double.Parse(f, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
			if (values.Length < requiredFieldCount)
				throw new FormatException($"a trajectory line needs {requiredFieldCount} values, this one has {values.Length}");
			return values;
		}

		public static bool IsAValidTrajectoryFile(string filePath, out string errorMessage) =>
			IsAValidTrajectoryFile(filePath, "trajectory", count => count >= s_FieldCount, out errorMessage);

		/// <summary>
		/// Checks that the file can be read and that its first point line holds an accepted number
		/// of values.
		/// </summary>
		protected static bool IsAValidTrajectoryFile(string filePath, string description, Func<int, bool> isValidFieldCount, out string errorMessage)
		{
			if (!FileUtilities.ValidateFileForReading(filePath, description, out errorMessage))
				return false;
			try
			{
				var firstPoint = File.ReadLines(filePath).Skip(NumberOfHeaderLines).FirstOrDefault();
				if (firstPoint == null)
				{
					errorMessage = $"The {description} file holds no points.";
					return false;
				}
				if (!isValidFieldCount(ParseLine(firstPoint, 0).Length))
				{
					errorMessage = $"The file is not a {description} file (wrong number of values on a line).";
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				errorMessage = $"The file is not a {description} file ({ex.Message}).";
				return false;
			}
		}

		public static bool ValidateTrajectoryOutputPath(string outputFilePath, out string errorMessage)
		{
			if (string.IsNullOrWhiteSpace(outputFilePath))
			{
				errorMessage = "No output trajectory file given.";
				return false;
			}
			return FolderUtilities.CreateFolderForFile(outputFilePath, "output trajectory", out errorMessage);
		}

		public static bool CreateFromFile(string trajectoryFile, out RevoTrajectoryPoint[] trajectoryPoints, out string errorMessage)
		{
			trajectoryPoints = null;
			if (!IsAValidTrajectoryFile(trajectoryFile, out errorMessage))
				return false;
			try
			{
				trajectoryPoints = File.ReadLines(trajectoryFile).Skip(NumberOfHeaderLines)
									   .Select((line, index) => new RevoTrajectoryPoint(line, index)).ToArray();
				return true;
			}
			catch (Exception ex)
			{
				trajectoryPoints = null;
				errorMessage = $"Trajectory file error ({ex.Message})";
				return false;
			}
		}

		public static bool WriteToFile(string filePath, IEnumerable<RevoTrajectoryPoint> trajectoryPoints, out string errorMessage) =>
			WriteToFile(filePath, s_Header, trajectoryPoints, out errorMessage);

		protected static bool WriteToFile(string filePath, string header, IEnumerable<RevoTrajectoryPoint> trajectoryPoints, out string errorMessage)
		{
			if (!ValidateTrajectoryOutputPath(filePath, out errorMessage))
				return false;
			try
			{
				File.WriteAllLines(filePath, new[] { header }.Concat(trajectoryPoints.Select(p => p.AsFileLine())));
				return true;
			}
			catch (Exception ex)
			{
				errorMessage = $"Trajectory file write error ({ex.Message})";
				return false;
			}
		}
	}
}
