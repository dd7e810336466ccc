/*
 * Compares trajectory points field by field against one tolerance, and declares two data types for
 * still spans: a pose with start time, duration, index range and averaged position and
 * orientation, and a settable index range with a duration. The comparer reports equality only,
 * since it returns 0 or -1 and never a positive value.
 */
using System;
using System.Collections;

using GarviTor.Spatial.DataStructures;

namespace GarviTor.Revo.DataProcessing
{
	public class RevoTrajectoryRPHToleranceComparer : IComparer
	{
		private readonly double m_Tolerance;

		public RevoTrajectoryRPHToleranceComparer(double tolerance = 0) { m_Tolerance = tolerance; }

		public int Compare(object x, object y)
		{
			// Null on either side, or an argument that is not a RevoTrajectoryRPHPoint, counts as
			// unequal, even when both arguments are null.
			if (x == null || y == null)
				return -1;
			if (x == y)
				return 0;

			RevoTrajectoryRPHPoint tx = x as RevoTrajectoryRPHPoint;
			if (tx == null)
				return -1;

			RevoTrajectoryRPHPoint ty = y as RevoTrajectoryRPHPoint;
			if (ty == null)
				return -1;

			// Every field must differ by at most the tolerance; with the default of 0 only exact
			// matches return 0, so timestamps 1.0 and 1.0001 already differ.
			if (Math.Abs(tx.TimeStamp - ty.TimeStamp) <= m_Tolerance &&
				Math.Abs(tx.X - ty.X) <= m_Tolerance &&
				Math.Abs(tx.Y - ty.Y) <= m_Tolerance &&
				Math.Abs(tx.Z - ty.Z) <= m_Tolerance &&
				Math.Abs(tx.QW - ty.QW) <= m_Tolerance &&
				Math.Abs(tx.QX - ty.QX) <= m_Tolerance &&
				Math.Abs(tx.QY - ty.QY) <= m_Tolerance &&
				Math.Abs(tx.QZ - ty.QZ) <= m_Tolerance &&
				Math.Abs(tx.Roll - ty.Roll) <= m_Tolerance &&
				Math.Abs(tx.Pitch - ty.Pitch) <= m_Tolerance &&
				Math.Abs(tx.Heading - ty.Heading) <= m_Tolerance)
				return 0;

			return -1;
		}
	}

	public class StationaryPose : StaticPeriod
	{
		public double Duration { get; private set; }

		public PoseData Pose { get; set; }

		public StationaryPose(double startTime, double duration, int startIndex,
							  int endIndex, System.Numerics.Vector3 position,
							  System.Numerics.Quaternion pose)
			: base(startTime, startTime + duration, startIndex, endIndex)
		{
			Duration = duration;
			Pose = new PoseData(position.X, position.Y, position.Z, pose, true);
		}
	}

	public class StationaryPeriod
	{
		public int StartIndex { get; set; }

		public int EndIndex { get; set; }

		public double Duration { get; set; }

		public StationaryPeriod() { }

		public StationaryPeriod(int startIndex, int endIndex, double duration)
		{
			StartIndex = startIndex;
			EndIndex = endIndex;
			Duration = duration;
		}
	}
}
