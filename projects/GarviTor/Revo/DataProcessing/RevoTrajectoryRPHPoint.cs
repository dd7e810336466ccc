/*
 * Trajectory points that carry roll, pitch and heading alongside the base position and quaternion.
 * Most constructors derive the three angles from the quaternion through GetRPHFromQuaternions.
 * That method can first apply a fixed rotation about Y for horizon data, and can negate pitch and
 * remap heading for the orbit frame. The file loaders check the file, skip the header lines and
 * parse each remaining line into a point. CreateFromFile with a ScannerType sends Flamingo and
 * Hyperion files down the horizon path. Other helpers interpolate between points, difference
 * headings and extract times and poses.
 */
namespace GarviTor.Revo.DataProcessing
{
	using System.Collections.Generic;
	using System.Linq;
	using System.IO;
	using System;
	using System.Numerics;
	using GarviTor.Maths.Quaternions;
	using GarviTor.Spatial;
	using GarviTor.Types;
	using MathNet.Numerics;
	using GarviTor.Utilities.DataProcessing;

	public class RevoTrajectoryRPHPoint : RevoTrajectoryPoint
	{
		/// <summary>
		/// Used to correct overall quaternion rotation to be used in horizon datasets
		/// </summary>
		public static Quaternion HorizonRotation
			=> Quaternion.CreateFromAxisAngle(Vector3.UnitY, (float)MathNet.Numerics.Trig.DegreeToRadian(HorizonRotationAroundYDegrees));

		/// <summary>
		/// Angles of orientation in radians from univeral ref frame - long axis cylinder
		/// </summary>
		public double Roll { get; private set; }
		/// <summary>
		/// Pitch alone has a public setter; being an auto-property, assigning it leaves QW, QX, QY
		/// and QZ as they were.
		/// </summary>
		public double Pitch { get; set; }
		public double Heading { get; private set; }

		/// <summary>
		/// Stores the given angles as they are, with no check that they agree with the quaternion.
		/// </summary>
		public RevoTrajectoryRPHPoint(double time, double x, double y, double z, double qw, double qx, double qy, double qz, double roll,
			double pitch, double heading) : base(time, x, y, z, qw, qx, qy, qz)
		{
			Roll = roll;
			Pitch = pitch;
			Heading = heading;
		}

		/// <summary>
		/// Interpolate between two poses to create new trajectory point of desired <see cref="time"/>
		/// </summary>
		/// <param name="time">Time to be created</param>
		/// <param name="originalPoints">Original array of <see cref="RevoTrajectoryRPHPoint"/> that are bounded by time</param>
		/// <param name="indexOfLowerValue">Index of point immeadely before (or at) <see cref="time"/> in <see cref="originalPoints"/> array.</param>
		/// <param name="interpolationScalor">0 to 1 scaling factor between points (aka 0 to 100% interpolation).</param>
		public static RevoTrajectoryRPHPoint CreateFromInterpolation(double time,
			RevoTrajectoryRPHPoint[] originalPoints, int indexOfLowerValue, double interpolationScalor)
		{
			// indexOfLowerValue + 1 must also be a valid index, so the lower point cannot be the
			// last element.
			RevoTrajectoryRPHPoint lowerPoint = originalPoints[indexOfLowerValue];
			RevoTrajectoryRPHPoint upperPoint = originalPoints[indexOfLowerValue + 1];

			double interpX = Interpolation.InterpolateBetweenPoints(lowerPoint.X, upperPoint.X, interpolationScalor);
			double interpY = Interpolation.InterpolateBetweenPoints(lowerPoint.Y, upperPoint.Y, interpolationScalor);
			double interpZ = Interpolation.InterpolateBetweenPoints(lowerPoint.Z, upperPoint.Z, interpolationScalor);

			Quaternion qStart = default;
			// Orientation is rebuilt from each point's stored roll, pitch and heading rather than
			// from its stored quaternion components.
			QuaternionConversions.QuaternionFromRPH(lowerPoint.Roll, lowerPoint.Pitch, lowerPoint.Heading, out qStart);

			Quaternion qEnd = default;
			QuaternionConversions.QuaternionFromRPH(upperPoint.Roll, upperPoint.Pitch, upperPoint.Heading, out qEnd);

			// Slerp takes a float weight, so a scalar of 0 yields qStart and 1 yields qEnd;
			// position, by contrast, is blended per axis above.
			Quaternion qResult = Quaternion.Slerp(qStart, qEnd, (float)interpolationScalor);
			double rResult, pResult, hResult;
			// The new point's angles are read back from the slerped quaternion, so quaternion and
			// angles of the result stay consistent.
			QuaternionConversions.RPHFromQuaternions(qResult, out rResult, out pResult, out hResult);

			return new RevoTrajectoryRPHPoint(time, interpX, interpY, interpZ, qResult.W, qResult.X, qResult.Y, qResult.Z,
				rResult, pResult, hResult);
		}

		public RevoTrajectoryRPHPoint(double time, double x, double y, double z, double qw, double qx, double qy, double qz, bool isHorizon = false, bool isOrbitFrame = false)
			: base(time, x, y, z, qw, qx, qy, qz)
		{
			// With both flags left false, the angles come straight from the quaternion with no
			// horizon rotation and no orbit-frame flip.
			GetRPHFromQuaternions(QW, QX, QY, QZ, isHorizon, isOrbitFrame, out double roll, out double pitch, out double heading);
			Roll = roll;
			Pitch = pitch;
			Heading = heading;
		}

		public RevoTrajectoryRPHPoint(string fileLine, bool isHorizon, bool useOrbitFrame = false) : base(fileLine)
		{
			// The base constructor parses the line first, so QW to QZ are already set when the
			// angles are derived here.
			GetRPHFromQuaternions(QW, QX, QY, QZ, isHorizon, useOrbitFrame, out double roll, out double pitch, out double heading);
			Roll = roll;
			Pitch = pitch;
			Heading = heading;
		}

		/// <summary>
		/// Leaves all values unset; SetPointData can fill them afterwards.
		/// </summary>
		protected RevoTrajectoryRPHPoint()
		{
		}

		protected static void GetRPHFromQuaternions(double qw, double qx, double qy, double qz, bool isHorizon, bool useOrbitFrame, out double roll, out double pitch, out double heading)
		{
			double rotationalQw = qw;
			double rotationalQx = qx;
			double rotationalQy = qy;
			double rotationalQz = qz;
			if (isHorizon)
			{
				// System.Numerics.Quaternion takes (x, y, z, w), hence the reordering; the values
				// drop to float precision before the fixed Y rotation is applied on the right.
				var qHorizon = new Quaternion((float)qx, (float)qy, (float)qz, (float)qw) * HorizonRotation;

				rotationalQw = qHorizon.W;
				rotationalQx = qHorizon.X;
				rotationalQy = qHorizon.Y;
				rotationalQz = qHorizon.Z;
			}

			// The squares are computed once and shared by the three angle extractions below.
			double qwSquared = Math.Pow(rotationalQw, 2);
			double qxSquared = Math.Pow(rotationalQx, 2);
			double qySquared = Math.Pow(rotationalQy, 2);
			double qzSquared = Math.Pow(rotationalQz, 2);

			heading = QuaternionConversions.HeadingFromQuaternions(rotationalQw, rotationalQx, rotationalQy, rotationalQz,
				qwSquared,
				qxSquared, qySquared, qzSquared);
			roll = QuaternionConversions.RollFromQuaternions(rotationalQw, rotationalQx, rotationalQy, rotationalQz, qwSquared,
				qxSquared,
				qySquared, qzSquared);

			// The orbit frame negates pitch here and remaps heading below; roll is never changed
			// by it.
			double flipOrbitFrame = useOrbitFrame ? -1.0 : 1.0;
			pitch = flipOrbitFrame * QuaternionConversions.PitchFromQuaternions(rotationalQw, rotationalQx, rotationalQy, rotationalQz,
				qwSquared,
				qxSquared, qySquared, qzSquared);

			heading = FlipHeadingIfRequired(useOrbitFrame, heading);
		}

		private static double FlipHeadingIfRequired(bool flipHeading, double heading)
		{
			if (flipHeading)
			{
				heading = FlipHeading(heading);
			}

			return heading;
		}

		protected void SetPointData(double time, double x, double y, double z, double qw, double qx, double qy, double qz, double roll,
			double pitch, double heading, int index = 0)
		{
			// Sets the base fields first, then the three angles.
			SetPointData(time, x, y, z, qw, qx, qy, qz, index);
			Roll = roll;
			Pitch = pitch;
			Heading = heading;
		}

		private static double FlipHeading(double heading)
		{
			// Headings in [-180, -90] map to -270 - h, for example -120 becomes -150. Every other
			// value maps to 90 - h, for example 30 becomes 60 and -30 becomes 120.
			if (heading <= -90 && heading >= -180)
			{
				heading = -270d - heading;
			}
			else
			{
				heading = 90d - heading;
			}

			return heading;
		}

		[Obsolete("This should be replaced with CreateFromFileForHorizon() with useOrbitFrame=true")]
		public static bool CreateFromHorizonFile(string trajectoryFile, out RevoTrajectoryRPHPoint[] trajectoryPoints,
			out string errorMessage)
			=> CreateFromFile(trajectoryFile, out trajectoryPoints, out errorMessage, true, true);

		public static bool CreateFromFile(ScannerType scannerType, string trajectoryFile,
			out RevoTrajectoryRPHPoint[] trajectoryPoints, out string errorMessage)
		{
			// Only these two scanner types take the horizon path, with orbit frame off; every
			// other type loads without the horizon rotation.
			if (scannerType == ScannerType.Flamingo || scannerType == ScannerType.Hyperion)
			{
				if (!CreateFromFileForHorizon(trajectoryFile, out trajectoryPoints, out errorMessage))
				{
					return false;
				}
			}
			else if (!CreateFromFile(trajectoryFile, out trajectoryPoints, out errorMessage))
			{
				return false;
			}

			return true;
		}

		public static bool CreateFromFileForHorizon(string trajectoryFile, out RevoTrajectoryRPHPoint[] trajectoryPoints,
			out string errorMessage) => CreateFromFileForHorizon(trajectoryFile, false, out trajectoryPoints, out errorMessage);

		public static bool CreateFromFileForHorizon(string trajectoryFile, bool useOrbitFrame,
			out RevoTrajectoryRPHPoint[] trajectoryPoints, out string errorMessage)
			=> CreateFromFile(trajectoryFile, out trajectoryPoints, out errorMessage, true, useOrbitFrame);

		public static bool CreateFromFile(string trajectoryFile, out RevoTrajectoryRPHPoint[] trajectoryPoints,
			out string errorMessage) => CreateFromFile(trajectoryFile, out trajectoryPoints, out errorMessage, false, false);

		private static bool CreateFromFile(string trajectoryFile, out RevoTrajectoryRPHPoint[] trajectoryPoints,
			out string errorMessage, bool isHorizon, bool useOrbitFrame)
		{
			// Stays null on any failure, because ToArray throws before the assignment happens.
			trajectoryPoints = null;
			errorMessage = string.Empty;

			if (!IsAValidTrajectoryFile(trajectoryFile, out errorMessage))
			{
				return false;
			}

			try
			{
				// Reads the whole file into memory. One line that fails to parse aborts the entire
				// load, and its exception message is wrapped into errorMessage.
				trajectoryPoints = File.ReadAllLines(trajectoryFile).Skip(NumberOfHeaderLines).Select(line => new RevoTrajectoryRPHPoint(line, isHorizon, useOrbitFrame)).ToArray();
				return true;
			}
			catch (Exception ex)
			{
				errorMessage = string.Format("Trajectory file error ({0})", ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Headings must be in units of degrees and then will be correct for difference between -180 and +180 - assumes you are going in the same direction (i.e. cannot tell if clockwise or anticlockwise deltaHeadings).
		/// </summary>
		public static bool CreateDeltaHeading(double[] headings, out double[] deltaHeadings, out string errorMessage)
		{
			errorMessage = string.Empty;
			deltaHeadings = null;

			// At least two headings are needed, since n headings yield n - 1 deltas.
			if (headings == null || headings.Length <= 1)
			{
				errorMessage = "Insufficient heading data - cannot calculate rate of change.";
				return false;
			}

			// Each delta is the later heading minus the earlier one, for example 170 then -170
			// gives -340 before CoerceAngleTo180 is applied.
			deltaHeadings = headings.Zip(headings.Skip(1), (i, iPlus1) => (iPlus1) - (i))
				.Select((delta) => Angles.CoerceAngleTo180(delta))
				.ToArray();

			return true;
		}

		public static bool ReadTimeAndPoseFromFile(string trajectoryFile, out List<double> times,
			out List<XYZRPHPoint> poses, out string errorMessage)
		{
			// On failure both lists are returned empty rather than null.
			times = new List<double>();
			poses = new List<XYZRPHPoint>();

			// Always uses the plain, non-horizon load, whatever scanner produced the file.
			if (!CreateFromFile(trajectoryFile, out RevoTrajectoryRPHPoint[] trajectory, out errorMessage))
			{
				return false;
			}

			times = trajectory.Select(x => x.TimeStamp).ToList();
			poses = trajectory.Select(x => new XYZRPHPoint(x.X, x.Y, x.Z, x.Roll, x.Pitch, x.Heading)).ToList();

			return true;
		}

		public static double HorizonRotationAroundYDegrees { get; } = 20;

		/// <summary>
		/// Round-trips the given angles through a quaternion and then applies the horizon rotation,
		/// with the orbit-frame flip off.
		/// </summary>
		public static void HorizonRPHFromRevoRPH(double revoRoll, double revoPitch, double revoHeading,
			out double horizonRoll, out double horizonPitch, out double horizonHeading)
		{
			Quaternion q = default;
			QuaternionConversions.QuaternionFromRPH(revoRoll, revoPitch, revoHeading, out q);
			GetRPHFromQuaternions(q.W, q.X, q.Y, q.Z, true, false, out horizonRoll, out horizonPitch,
				out horizonHeading);
		}
	}
}
