/*
 * Finds spans where a trajectory is nearly still and reports an averaged pose for each. A search
 * copies the chosen section plus padding, turns each pair of neighbouring points into a linear and
 * an angular speed sample, median-filters both series, and cuts each series into periods that stay
 * below its speed threshold for long enough. Linear and angular periods are intersected, and
 * around the slowest sample of each overlap, points close to it in position and in the rotation
 * isolated about the x axis are averaged into a StationaryPose. Each step reads arrays the
 * previous step left in fields, so the steps run in a fixed order, and every search replaces
 * StationaryPoses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using GarviTor.Maths.DataProcessing;
using GarviTor.Maths.Quaternions;
using GarviTor.Spatial.DataStructures;
using GarviTor.Utilities.Collections;

namespace GarviTor.Revo.DataProcessing
{
	/// <summary>
	/// Supplies methods used to find stationary points in a trajectory. Stationary points
	/// are found when the speed of displacement stays small and the device displacement is
	/// small for a minimum time. The average poses are also calculate for each stationary
	/// point.
	/// </summary>
	public class StationaryPointFinder
	{
		/// <summary>
		/// Seconds a linear still period must exceed, and also the shortest span of points that may
		/// be averaged into a pose.
		/// </summary>
		private const double s_LinearRestTime = 5.0;
		private const double s_AngularRestTime = 2.5;
		/// <summary>
		/// Shortest overlap in seconds between a linear and an angular period, and the shortest
		/// time range a time-bounded search accepts.
		/// </summary>
		private const double s_CombinedRestTime = 2.5;

		// Separation distance for points to be 10cm.
		private const double s_DistanceThresholdSquared = 0.1 * 0.1;

		// The maximum angular displacement is about 11 and a half degrees
		private const double s_AngularDisplacementThresholdSquared = 0.2 * 0.2;

		// Threshold is about 0.3km/h
		private const double s_LinearSpeedThreshold = 0.1;

		// Threshold is about 8.5deg/s
		private const double s_AngularSpeedThreshold = 0.15;

		/// <summary>
		/// Width in samples of the centred median filter applied to both speed series.
		/// </summary>
		private const int s_WindowSize = 101;

		private readonly RevoTrajectoryRPHPoint[] m_AllTrajectoryPoints;
		private readonly Action<string> m_ProgressUpdater;

		/// <summary>
		/// Padded copy of the section being searched; all sample and point indices used by the
		/// private steps are relative to this array.
		/// </summary>
		private RevoTrajectoryRPHPoint[] m_TrajectoryPointsInSearch;

		private double[] m_FilteredLinearVelocities;
		private double[] m_FilteredHeadingVelocities;
		private double[] m_FilteredAngularVelocities;

		/// <summary>
		/// One sample per consecutive pair of search points, so it is one shorter than the search
		/// array; sample i lies between points i and i + 1.
		/// </summary>
		public double[] LinearVelocities
		{
			get;
			private set;
		}

		public double[] HeadingVelocities
		{
			get;
			private set;
		}

		public double[] AngularVelocities
		{
			get;
			private set;
		}

		/// <summary>
		/// Midpoint time of each point pair, aligned index for index with the speed arrays.
		/// </summary>
		public double[] VelocityTimes
		{
			get;
			private set;
		}

		public double[] FilteredLinearVelocities
		{
			get
			{
				return m_FilteredLinearVelocities;
			}
		}

		public double[] FilteredHeadingVelocities
		{
			get
			{
				return m_FilteredHeadingVelocities;
			}
		}

		public double[] FilteredAngularVelocities
		{
			get
			{
				return m_FilteredAngularVelocities;
			}
		}

		/// <summary>
		/// Rebuilt at the start of every search, so it holds only the poses of the latest run.
		/// </summary>
		public List<StationaryPose> StationaryPoses
		{
			get;
			private set;
		}

		/// <summary>
		/// Keeps a reference to the caller's array; progressUpdater may be null because every call
		/// goes through ?.Invoke.
		/// </summary>
		public StationaryPointFinder(RevoTrajectoryRPHPoint[] trajectoryPoints, Action<string> progressUpdater)
		{
			m_AllTrajectoryPoints = trajectoryPoints;
			m_ProgressUpdater = progressUpdater;
		}

		public bool FindStationaryPoses(out string errorMessage)
		{
			if (!EmptyTrajectoryPointCheck(out errorMessage))
				return false;

			return FindStationaryPosesWithIndices(0, m_AllTrajectoryPoints.Length - 1,
												  out errorMessage);
		}

		/// <summary>
		/// Find the points revisited and hovered over during a trajectory.
		/// </summary>
		/// <param name="stationaryPoses">The list of points that were revisited and hovered over.</param>
		/// <param name="errorMessage">Any error message.</param>
		/// <returns>True if no error with the process found.</returns>
		public bool FindStationaryPoses(double startTime, double endTime,
										out List<StationaryPose> stationaryPoses,
										out string errorMessage)
		{
			stationaryPoses = new List<StationaryPose>();

			if (!EmptyTrajectoryPointCheck(out errorMessage))
				return false;

			if (endTime - startTime < s_CombinedRestTime)
			{
				errorMessage = "The time covered by the trajectory section to search is too small.";
				return false;
			}

			int startIndex = 0;
			int endIndex = m_AllTrajectoryPoints.Length - 1;
			// The section reaches back to the last point at or before startTime.
			if (startTime > m_AllTrajectoryPoints.First().TimeStamp)
				startIndex = Array.FindLastIndex(m_AllTrajectoryPoints,
												 x => x.TimeStamp <= startTime);

			// The section ends at the first point after endTime; timestamps 0, 1, 2, 3 with
			// endTime 1.5 give index 2.
			if (endTime < m_AllTrajectoryPoints.Last().TimeStamp)
				endIndex = Array.FindIndex(m_AllTrajectoryPoints, x => x.TimeStamp > endTime);

			if (!FindStationaryPosesWithIndices(startIndex, endIndex, out errorMessage))
				return false;

			stationaryPoses = StationaryPoses;
			return true;
		}

		private bool FindStationaryPosesWithIndices(int startIndex, int endIndex,
													out string errorMessage)
		{
			StationaryPoses = new List<StationaryPose>();

			// At least three points are needed, so a section of indices 0 and 1 alone fails here.
			if (endIndex <= startIndex + 1)
			{
				errorMessage = "Insufficient points in data section to search for stationary points.";
				return false;
			}

			// Still spans are kept only within the section itself, not in its padding.
			double firstTime = m_AllTrajectoryPoints[startIndex].TimeStamp;
			// Both times are read before padding so that poses found in the padding can be
			// rejected later.
			double lastTime = m_AllTrajectoryPoints[endIndex].TimeStamp;

			// Pads by up to 50 points on each side, clamped to the array, so the centred
			// 101-sample filter has real neighbours near the section ends.
			startIndex = Math.Max(0, startIndex - 50);
			endIndex = Math.Min(m_AllTrajectoryPoints.Length - 1, endIndex + 50);
			int searchLength = endIndex - startIndex + 1;

			m_TrajectoryPointsInSearch = m_AllTrajectoryPoints.Skip(startIndex).Take(searchLength).ToArray();

			m_ProgressUpdater?.Invoke("Calculating linear and angular velocities...");
			if (!GetVelocities(out errorMessage))
				return false;


			m_ProgressUpdater?.Invoke("Filtering linear velocities...");
			if (!Filtering.CentredMedianFilter(LinearVelocities, s_WindowSize, out m_FilteredLinearVelocities, out errorMessage))
				return false;

			m_ProgressUpdater?.Invoke("Filtering angular velocities...");
			if (!Filtering.CentredMedianFilter(AngularVelocities, s_WindowSize, out m_FilteredAngularVelocities, out errorMessage))
				return false;

			m_ProgressUpdater?.Invoke("Finding stationary points in linear velocities...");
			// Linear periods must stay below 0.1 and last more than 5 s; an empty result ends the
			// search with an error.
			if (!GetStationaryPeriods(FilteredLinearVelocities, s_LinearSpeedThreshold, VelocityTimes, s_LinearRestTime, out List<StationaryPeriod> candidateLinearStationaryPoints, out errorMessage))
				return false;

			if (candidateLinearStationaryPoints.IsNullOrEmpty())
			{
				errorMessage = "No stationary linear periods found.";
				return false;
			}

			m_ProgressUpdater?.Invoke("Finding stationary points in angular velocities...");
			if (!GetStationaryPeriods(FilteredAngularVelocities, s_AngularSpeedThreshold, VelocityTimes, s_AngularRestTime, out List<StationaryPeriod> candidateAngularStationaryPeriods, out errorMessage))
				return false;

			if (candidateAngularStationaryPeriods.IsNullOrEmpty())
			{
				errorMessage = "No stationary angular periods found.";
				return false;
			}

			// Only overlaps of linear and angular periods survive, so a pose needs both low speed
			// and low rotation rate.
			List<StationaryPeriod> combinedStationaryPeriods = FindCombinedStationaryPeriods(candidateLinearStationaryPoints, candidateAngularStationaryPeriods);

			// The padded startIndex is passed so that pose indices can be mapped back to the full
			// trajectory.
			if (!FindAveragePoseInEachStationaryPeriod(combinedStationaryPeriods, startIndex, firstTime, lastTime, out errorMessage))
				return false;

			errorMessage = string.Empty;
			return true;
		}

		private bool EmptyTrajectoryPointCheck(out string errorMessage)
		{
			if (m_AllTrajectoryPoints.IsNullOrEmpty())
			{
				errorMessage = "No trajectory points to process.";
				return false;
			}

			if (m_AllTrajectoryPoints.Length < 2)
			{
				errorMessage = "Need more than 1 trajectory point to find the stationary points.";
				return false;
			}

			errorMessage = string.Empty;
			return true;
		}

		private bool GetVelocities(out string errorMessage)
		{
			if (m_TrajectoryPointsInSearch.IsNullOrEmpty())
			{
				errorMessage = "No trajectory points to process.";
				return false;
			}

			if (m_TrajectoryPointsInSearch.Length < 2)
			{
				errorMessage = "Need more than 1 trajectory point to calculate the velocities.";
				return false;
			}

			List<double> linearVelocities = new List<double>(m_TrajectoryPointsInSearch.Length - 1);
			List<double> angularVelocities = new List<double>(m_TrajectoryPointsInSearch.Length - 1);
			List<double> timesForVelocity = new List<double>(m_TrajectoryPointsInSearch.Length - 1);
			for (int i = 1; i < m_TrajectoryPointsInSearch.Length; ++i)
			{
				// Speeds divide by this difference, so a zero difference is handled before any
				// division.
				double timeDifference = m_TrajectoryPointsInSearch[i].TimeStamp - m_TrajectoryPointsInSearch[i - 1].TimeStamp;
				// Points with equal time stamps would divide by zero, so their sample repeats the
				// previous one, keeping sample i between points i and i + 1.
				if (timeDifference == 0)
				{
					linearVelocities.Add(linearVelocities.Count > 0 ? linearVelocities.Last() : 0.0);
					angularVelocities.Add(angularVelocities.Count > 0 ? angularVelocities.Last() : 0.0);
					timesForVelocity.Add(m_TrajectoryPointsInSearch[i].TimeStamp);
					continue;
				}

				double xDifference = m_TrajectoryPointsInSearch[i].X - m_TrajectoryPointsInSearch[i - 1].X;
				double yDifference = m_TrajectoryPointsInSearch[i].Y - m_TrajectoryPointsInSearch[i - 1].Y;
				double zDifference = m_TrajectoryPointsInSearch[i].Z - m_TrajectoryPointsInSearch[i - 1].Z;

				linearVelocities.Add(Math.Sqrt(xDifference * xDifference + yDifference * yDifference + zDifference * zDifference) / timeDifference);
				// The sample is stamped halfway between its two points, e.g. points at 10.0 s and
				// 10.2 s give 10.1 s.
				timesForVelocity.Add((m_TrajectoryPointsInSearch[i].TimeStamp + m_TrajectoryPointsInSearch[i - 1].TimeStamp) * 0.5);

				// Angular speed is the length of the rotation vector between the two poses,
				// derived for the x axis, divided by the time step.
				var angularDiffQ = IsolateForwardAxisRotation(m_TrajectoryPointsInSearch[i].Pose,
															  m_TrajectoryPointsInSearch[i - 1].Pose);
				Vector3 angularDisplacement = SystemQuaternionMaths.QuaternionToRotationVector(angularDiffQ);
				angularVelocities.Add((angularDisplacement / (float)timeDifference).Length());
			}

			LinearVelocities = linearVelocities.ToArray();
			AngularVelocities = angularVelocities.ToArray();
			VelocityTimes = timesForVelocity.ToArray();

			errorMessage = string.Empty;
			return true;
		}

		private Quaternion IsolateForwardAxisRotation(Quaternion q1, Quaternion q2)
		{
			return SystemQuaternionMaths.IsolateAxisRotation(q1,
															 q2,
															 new Vector3(1, 0, 0));
		}

		private bool GetStationaryPeriods(double[] velocities, double velocityThreshold, double[] times,
										  double minimumDuration, out List<StationaryPeriod> stationaryPeriods,
										  out string errorMessage)
		{
			stationaryPeriods = new List<StationaryPeriod>();

			if (velocities == null || times == null)
			{
				errorMessage = "Error trying to find stationary periods - no data to search.";
				return false;
			}

			if (velocities.Length != times.Length)
			{
				errorMessage = "Error trying to find stationary periods - velocity and time array length mismatch.";
				return false;
			}

			StationaryPeriod stationaryPeriod = new StationaryPeriod();
			// The loop stops at Length - 2, so the last sample is never tested here and the period
			// still open afterwards is closed after the loop.
			for (int i = 0; i < velocities.Length - 1; ++i)
			{
				stationaryPeriod.EndIndex = i;
				// A sample counts as moving when it is not below the threshold, which includes
				// NaN, and it closes the open period only when that period spans at least two
				// indices. With threshold 0.1 and speeds 0.05, 0.05, 0.2, the period 0..2 closes
				// at i = 2, times[2] - times[0] is tested, and a new period opens at 3.
				if (!(velocities[i] < velocityThreshold) && stationaryPeriod.StartIndex != stationaryPeriod.EndIndex)
				{
					stationaryPeriod.Duration = times[stationaryPeriod.EndIndex] - times[stationaryPeriod.StartIndex];
					if (stationaryPeriod.Duration > minimumDuration)
						stationaryPeriods.Add(stationaryPeriod);

					stationaryPeriod = new StationaryPeriod(i + 1, i + 1, 0);
				}
			}

			// The trailing period is measured up to its last EndIndex and must also strictly
			// exceed minimumDuration.
			stationaryPeriod.Duration = times[stationaryPeriod.EndIndex] - times[stationaryPeriod.StartIndex];
			if (stationaryPeriod.Duration > minimumDuration)
				stationaryPeriods.Add(stationaryPeriod);

			errorMessage = string.Empty;
			return true;
		}

		private List<StationaryPeriod> FindCombinedStationaryPeriods(List<StationaryPeriod> stationaryLinearPeriods,
																	 List<StationaryPeriod> stationaryAngularPeriods)
		{
			var combinedStationaryPeriods = new List<StationaryPeriod>();
			foreach (var linearStationaryPeriod in stationaryLinearPeriods)
			{
				StationaryPeriod combinedStationaryPeriod = new StationaryPeriod();
				foreach (var angularStationarPeriod in stationaryAngularPeriods)
				{
					// Overlap is the later start to the earlier end: linear 10..80 and angular
					// 30..120 give 30..80.
					int potentialStartIndex = Math.Max(linearStationaryPeriod.StartIndex, angularStationarPeriod.StartIndex);
					int potentialEndIndex = Math.Min(linearStationaryPeriod.EndIndex, angularStationarPeriod.EndIndex);

					double potentialDuration = VelocityTimes[potentialEndIndex] - VelocityTimes[potentialStartIndex];
					// Pairs that do not overlap give a start after the end and a negative
					// duration, which never beats the initial 0, so only the longest overlap for
					// each linear period is kept.
					if (potentialDuration > combinedStationaryPeriod.Duration)
						combinedStationaryPeriod = new StationaryPeriod(potentialStartIndex, potentialEndIndex, potentialDuration);
				}

				// Each linear period yields at most one combined period, kept only if it lasts at
				// least 2.5 s.
				if (combinedStationaryPeriod.Duration >= s_CombinedRestTime)
					combinedStationaryPeriods.Add(combinedStationaryPeriod);
			}

			return combinedStationaryPeriods;
		}

		private bool FindAveragePoseInEachStationaryPeriod(List<StationaryPeriod> combinedStationaryPeriods,
														   int startIndex, double firstTime, double lastTime, out string errorMessage)
		{
			errorMessage = string.Empty;
			// Remember that velocities are only between two points. Velocity at i is between i and i + 1
			foreach (var combStat in combinedStationaryPeriods)
			{
				// try and find the point at the minimum linear velocity.
				int minVelocityIndex = combStat.StartIndex;
				// Scans samples from StartIndex up to but not including EndIndex for the lowest
				// filtered linear speed; ties keep the earlier index.
				double minVelocity = FilteredLinearVelocities[minVelocityIndex];
				for (int i = minVelocityIndex + 1; i < combStat.EndIndex; ++i)
				{
					// To save time we only check linear velocity for minimum because that is generally
					// the most important case to find.
					if (FilteredLinearVelocities[i] < minVelocity)
					{
						minVelocity = FilteredLinearVelocities[i];
						minVelocityIndex = i;
					}
				}

				// Sample i lies between points i and i + 1, so the centre is the later point of
				// the slowest pair.
				Vector3 centerPoint = m_TrajectoryPointsInSearch[minVelocityIndex + 1].PositionVector;
				Quaternion centerPose = m_TrajectoryPointsInSearch[minVelocityIndex + 1].Pose;

				int idxStart = minVelocityIndex;
				int idxEnd = minVelocityIndex;
				// Add the points after the minimum linear velocity until they are too far from the point.
				for (int i = minVelocityIndex + 1; i < m_TrajectoryPointsInSearch.Length - 1; ++i)
				{
					// Point i + 1 is measured against the centre; the first point beyond 0.1 m or
					// past the rotation threshold stops the growth, and idxEnd keeps the last
					// sample whose point passed.
					Vector3 centerToCurrentPoint = centerPoint - m_TrajectoryPointsInSearch[i + 1].PositionVector;
					var angularDiff = IsolateForwardAxisRotation(centerPose,
																 m_TrajectoryPointsInSearch[i + 1].Pose);
					Vector3 angularDisplacement = SystemQuaternionMaths.QuaternionToRotationVector(angularDiff);

					if (centerToCurrentPoint.LengthSquared() > s_DistanceThresholdSquared ||
						angularDisplacement.LengthSquared() > s_AngularDisplacementThresholdSquared)
					{
						break;
					}

					idxEnd = i;
				}

				// Add the points before the minimum linear velocity until they are too far from the point.
				for (int i = minVelocityIndex - 1; i >= 0; --i)
				{
					// Walks backwards the same way, first checking point minVelocityIndex, the
					// centre's predecessor; idxStart can reach 0.
					Vector3 centerToCurrentPoint = centerPoint - m_TrajectoryPointsInSearch[i + 1].PositionVector;
					var angularDiff = IsolateForwardAxisRotation(centerPose,
																 m_TrajectoryPointsInSearch[i + 1].Pose);
					Vector3 angularDisplacement = SystemQuaternionMaths.QuaternionToRotationVector(angularDiff);

					if (centerToCurrentPoint.LengthSquared() > s_DistanceThresholdSquared ||
						angularDisplacement.LengthSquared() > s_AngularDisplacementThresholdSquared)
					{
						break;
					}

					idxStart = i;
				}

				// This ensures that the points to average span the space for at least some amount of time
				// and are within the little search area in the trajectory.
				double durationToAverage = m_TrajectoryPointsInSearch[idxEnd + 1].TimeStamp - m_TrajectoryPointsInSearch[idxStart + 1].TimeStamp;
				// Spans shorter than 5 s, or whose sample times fall outside the requested section
				// and so into the padding, produce no pose.
				if (durationToAverage < s_LinearRestTime || VelocityTimes[idxStart] < firstTime ||
					VelocityTimes[idxEnd] > lastTime)
					continue;


				// Ready to average now.
				List<Quaternion> quatsToAverage = new List<Quaternion>();
				Vector3 averageTranslation = new Vector3();
				for (int i = idxStart; i <= idxEnd; ++i)
				{
					averageTranslation += m_TrajectoryPointsInSearch[i + 1].PositionVector;
					quatsToAverage.Add(m_TrajectoryPointsInSearch[i + 1].Pose);
				}
				// Position is the plain mean of the points idxStart + 1 through idxEnd + 1.
				averageTranslation /= idxEnd - idxStart + 1;

				Quaternion averageRotation = default;
				// A failed quaternion average ends the whole search, leaving the poses added so
				// far in StationaryPoses.
				if (!SystemQuaternionMaths.AverageQuaternion(quatsToAverage, out averageRotation, out errorMessage))
					return false;

				// Adding the padded startIndex maps the range back to full-trajectory indices; a
				// padded start of 150 and an idxStart of 9 give point 160.
				StationaryPoses.Add(new StationaryPose(VelocityTimes[idxStart], durationToAverage,
													   idxStart + 1 + startIndex, idxEnd + 1 + startIndex,
													   averageTranslation, averageRotation));
			}

			errorMessage = string.Empty;
			return true;
		}
	}
}
