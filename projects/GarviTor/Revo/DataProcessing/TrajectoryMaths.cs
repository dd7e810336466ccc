#region Namespaces
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using GarviTor.Hardware.Mounts;
using GarviTor.Maths.Quaternions;
using GarviTor.Spatial;
using GarviTor.Spatial.DataStructures;
using GarviTor.Spatial.Interpolants;
using GarviTor.Spatial.LASZFiles;
using GarviTor.Spatial.LeverArms;
using GarviTor.Types;
using GarviTor.Utilities.Collections;
using GarviTor.Utilities.DataProcessing;
using MathNet.Numerics;
using GarviTor.Maths.DataProcessing;
using GarviTor.Utilities.Extensions;
#endregion

namespace GarviTor.Revo.DataProcessing
{
	/// <summary>
	/// Stateless helpers for scanner trajectories. Most methods report failure through a false
	/// return and an errorMessage out parameter. Sample-based thresholds assume the fixed rate in
	/// s_ZebSamplingRate.
	/// </summary>
	public static class TrajectoryMaths
	{
		#region Private constants

		/// <summary>
		/// This is the speed in m/s that counts as having started moving. Statics are only sought
		/// after it is first reached, unless statics at the start are requested.
		/// </summary>
		private const double s_MovingVelocity = 0.4;
		/// <summary>
		/// This caps how many of the slowest samples are averaged into a static point.
		/// </summary>
		private const int s_MaximumPointsToAverage = 50;
		/// <summary>
		/// A candidate stop ends only after more than this many consecutive samples at or above the
		/// threshold, which is 11 samples or 0.11 s at 100 Hz.
		/// </summary>
		private const int s_MinimumCountForMoving = 10;
		/// <summary>
		/// Samples per second. It turns per-sample distance into m/s and turns seconds into sample
		/// counts.
		/// </summary>
		private const double s_ZebSamplingRate = 100;
		/// <summary>
		/// The default smoothing window, 200 samples or 2 s at 100 Hz.
		/// </summary>
		private const uint s_SmoothWindowSamples = 200;
		/// <summary>
		/// These are Z lever arms, applied negated, for Revo scanners without and with a camera.
		/// </summary>
		private const double s_RevoNoCameraZOffset = 0.236;
		private const double s_RevoWithCameraZOffset = 0.242;

		/// <summary>
		/// These are base lever arms per mount type. Monopod height or the backpack offset is added
		/// on top in GetHorizonOrbisOffset.
		/// </summary>
		private static readonly ReadOnlyDictionary<MountType, GeoXYZDataPoint> s_HorizonOffsets =
			new ReadOnlyDictionary<MountType, GeoXYZDataPoint>(new Dictionary<MountType, GeoXYZDataPoint>
				{
					{MountType.Handheld, new GeoXYZDataPoint(0.1078, 0.0, -0.1704)},
					{MountType.Monopod, new GeoXYZDataPoint(0.00609, 0.0, -0.16039)},
					{MountType.Backpack, new GeoXYZDataPoint(-0.02929, 0.0, -0.03958)}
				});

		private static readonly ReadOnlyDictionary<MountType, GeoXYZDataPoint> s_OrbisOffsets =
			new ReadOnlyDictionary<MountType, GeoXYZDataPoint>(new Dictionary<MountType, GeoXYZDataPoint>
				{
					{MountType.Handheld, new GeoXYZDataPoint(0.104, 0.0, -0.185)},
					{MountType.Monopod, new GeoXYZDataPoint(0.0, 0.0, -0.06936)},
					{MountType.Backpack, new GeoXYZDataPoint(-0.02929, 0.0, -0.03958)}
				});

		#endregion

		#region Public properties

		/// <summary>
		/// The speed in m/s below which a sample counts as stationary.
		/// </summary>
		public static double DefaultVelocityThreshold => 0.2;

		/// <summary>
		/// Seconds, not samples. Multiplied by the sampling rate, 6 s becomes 600 samples.
		/// </summary>
		public static uint DefaultStaticDuration => 6;

		#endregion

		/// <summary>   Convert from an XY trajectory to XY deltas, delta-heading and speed. </summary>
		public static bool DeltaXYsHeadingAndVelocity(double[] xData,
													  double[] yData,
													  out double[] deltaX,
													  out double[] deltaY,
													  out double[] heading,
													  out double[] velocity,
													  out string errorMessage)
		{
			heading = null;
			velocity = null;
			if (!DeltaXYs(xData, yData, out deltaX, out deltaY, out errorMessage)) return false;
			if (!HeadingFromDeltaXY(deltaX, deltaY, out heading, out errorMessage)) return false;
			if (!VelocityFromDeltaXY(deltaX, deltaY, out velocity, out errorMessage)) return false;

			return true;
		}

		public static bool HeadingFromDeltaXY(double[] deltaX,
											  double[] deltaY,
											  out double[] heading,
											  out string errorMessage)
		{
			errorMessage = string.Empty;
			heading = null;
			if (deltaX == null || deltaX.Length < 1 ||
				deltaY == null || deltaY.Length < 1)
			{
				errorMessage = "Invalid XY data.";
				return false;
			}

			// Atan2(x, y), with x first, measures the heading from +Y towards +X. A step of (1, 0)
			// gives 90 degrees and (0, 1) gives 0. The leading zero delta gives 0.
			heading = deltaX.Zip(deltaY, (x, y) => (Trig.RadianToDegree(Math.Atan2(x, y)))).ToArray();
			return true;
		}

		public static bool VelocityFromDeltaXY(double[] deltaX,
											   double[] deltaY,
											   out double[] velocity,
											   out string errorMessage)
		{
			errorMessage = string.Empty;
			velocity = null;
			if (deltaX == null || deltaX.Length < 1 ||
				deltaY == null || deltaY.Length < 1)
			{
				errorMessage = "Invalid XY data.";
				return false;
			}

			// This is distance per sample, not per second. The first entry is always 0 because of
			// the leading zero delta.
			velocity = deltaX.Zip(deltaY, (x, y) => (Math.Sqrt((x * x) + (y * y)))).ToArray();
			return true;
		}

		/// <summary>   Convert from an XY trajectory to XY deltas with the first point id 0,0. </summary>
		public static bool DeltaXYs(double[] xData, double[] yData, out double[] deltaX, out double[] deltaY, out string errorMessage)
		{
			deltaX = null;
			deltaY = null;
			errorMessage = string.Empty;
			// At least two points are needed to form one real difference.
			if (xData == null || xData.Count() < 2 || yData == null || yData.Count() < 2)
			{
				errorMessage = "Insufficient trajectory data.";
				return false;
			}

			var firstPoints = new double[] { 0.0 };
			// Pairing each value with the next gives n-1 differences. The leading 0 keeps the
			// output length equal to the input, so index i stays aligned with point i. For
			// example, x = [2, 5, 4] gives [0, 3, -1].
			deltaX = firstPoints.Concat(xData.Zip(xData.Skip(1), (i, iPlus1) => (iPlus1 - i))).ToArray();
			deltaY = firstPoints.Concat(yData.Zip(yData.Skip(1), (i, iPlus1) => (iPlus1 - i))).ToArray();
			return true;
		}

		/// <summary>   Linearly interpolate between two Revo trajectory positions to match the event timings. </summary>
		public static bool GetMatchedRevoData(double[] orderedEventTimes,
											  double eventScannerTimeOffset,
											  RevoTrajectoryRPHPoint[] revoTrajectoryPoints,
											  out Dictionary<int, RevoTrajectoryRPHPoint> eventIndexToRevoTrajPosMap,
											  out string errorMessage)
		{
			return GetMatchedRevoData(orderedEventTimes,
									  eventScannerTimeOffset,
									  revoTrajectoryPoints,
									  0,
									  out eventIndexToRevoTrajPosMap,
									  out errorMessage);
		}

		/// <summary>   Linearly interpolate between two Revo trajectory positions to match the event timings. </summary>
		public static bool GetMatchedRevoData(double[] orderedEventTimes,
											  RevoTrajectoryRPHPoint[] revoTrajectoryPoints,
											  int indexOffset,
											  out Dictionary<int, RevoTrajectoryRPHPoint> eventIndexToRevoTrajPosMap,
											  out string errorMessage)
		{
			return GetMatchedRevoData(orderedEventTimes,
									  0,
									  revoTrajectoryPoints,
									  indexOffset,
									  out eventIndexToRevoTrajPosMap,
									  out errorMessage);
		}

		/// <summary>   Linearly interpolate between two Revo trajectory positions to match the event timings. </summary>
		public static bool GetMatchedRevoData(double[] orderedEventTimes,
											  double eventScannerTimeOffset,
											  RevoTrajectoryRPHPoint[] revoTrajectoryPoints,
											  int indexOffset,
											  out Dictionary<int, RevoTrajectoryRPHPoint> eventIndexToRevoTrajPosMap,
											  out string errorMessage)
		{
			errorMessage = string.Empty;
			// The dictionary is created even on failure, so callers always receive a non-null map.
			eventIndexToRevoTrajPosMap = new Dictionary<int, RevoTrajectoryRPHPoint>(orderedEventTimes?.Length ?? 0);
			if (orderedEventTimes == null || orderedEventTimes.Length < 1)
			{
				errorMessage = "no events specified";
				return false;
			}
			var revoTrajPointsCount = revoTrajectoryPoints?.Length ?? 0;
			if (revoTrajectoryPoints == null || revoTrajPointsCount < 1)
			{
				errorMessage = "no revo trajectory points provided";
				return false;
			}
			var revoTimes = revoTrajectoryPoints.Select(x => (x.TimeStamp)).ToArray();
			if (revoTimes == null || revoTimes.Length < 1)
			{
				errorMessage = "no revo times specified";
				return false;
			}
			// The search position carries over between events as a hint, which relies on
			// orderedEventTimes being ascending.
			var lastIndex = 0;
			for (var i = 0; i < orderedEventTimes.Length; ++i)
			{
				// Subtracting the offset moves the event time onto the trajectory clock before the
				// range test.
				var eventTime = orderedEventTimes[i] - eventScannerTimeOffset;
				// Events outside the trajectory are skipped silently. Their index is simply absent
				// from the map.
				if (eventTime < revoTimes.First() || eventTime > revoTimes.Last())
				{
					continue;
				}
				var newIndex = 0;
				var interpolationFactor = 0.0;
				Interpolation.FindInterpolationPointInSortedArray(revoTimes,
																  eventTime,
																  out newIndex,
																  out interpolationFactor,
																  ref lastIndex);
				var indWithOffset = newIndex + indexOffset;
				// The upper bound is Length - 1 because interpolation reads both this index and
				// the next one.
				if (indWithOffset < 0 || indWithOffset >= revoTrajPointsCount - 1)
				{
					continue;
				}

				var matchedTrajPos = RevoTrajectoryRPHPoint.CreateFromInterpolation(eventTime,
																					revoTrajectoryPoints,
																					indWithOffset,
																					interpolationFactor);
				eventIndexToRevoTrajPosMap[i] = matchedTrajPos;
			}

			return true;
		}

		public static bool SmoothVelocityMperS(IList<RevoTrajectoryPoint> trajectory,
											   uint smoothWindowSamples,
											   out double[] velocities,
											   out string errorMessage)
		{
			return SmoothVelocityMperS(trajectory,
									   s_ZebSamplingRate,
									   smoothWindowSamples,
									   out velocities,
									   out errorMessage);
		}

		public static bool SmoothVelocityMperS(IList<RevoTrajectoryPoint> trajectory,
											   double samplingRate,
											   uint smoothWindowSamples,
											   out double[] velocities,
											   out string errorMessage)
		{
			velocities = null;

			double[] deltaX, deltaY;
			// The point count is checked inside DeltaXYs. A null trajectory throws here instead.
			if (!DeltaXYs(trajectory.Select(x => (x.X)).ToArray(),
						  trajectory.Select(x => (x.Y)).ToArray(),
						  out deltaX,
						  out deltaY,
						  out errorMessage)) return false;

			// Multiplying by the rate turns per-sample distance into m/s. A 0.004 m step at 100 Hz
			// is 0.4 m/s.
			var rawVelocities = deltaX.Zip(deltaY, (x, y) => (Math.Sqrt(x * x + y * y) * samplingRate)).ToArray();
			velocities = Filtering.MovingMeanWindow(rawVelocities, smoothWindowSamples).ToArray();
			if (velocities == null)
			{
				errorMessage = "Invalid parameters when smoothing velocity.";
				return false;
			}
			return true;
		}

		public static bool AlignNormalsToTrajectory(RevoTrajectoryPoint[] trajectoryPoints,
													List<PointCloudPoint> cloudPoints,
													List<GeoXYZDataPoint> normals,
													out string errorMessage)
		{
			if (cloudPoints.IsNullOrEmpty())
			{
				errorMessage = "No cloud points provided for alignment.";
				return false;
			}

			return AlignNormalsToTrajectory(trajectoryPoints,
											cloudPoints.Count(),
											i => (cloudPoints[i].GpsTime),
											i => (cloudPoints[i].X),
											i => (cloudPoints[i].Y),
											i => (cloudPoints[i].Z),
											normals,
											out errorMessage);
		}

		/// <summary>
		/// Please note that this method is a deprecated method used by SplitterWForm - use Processor without Parallelism should be used instead.
		/// </summary>
		public static bool AlignNormalsToTrajectory(RevoTrajectoryPoint[] trajectoryPoints,
													LasPointReaderArrayAndTime cloudPoints,
													int decimationRate,
													List<GeoXYZDataPoint> normals,
													out string errorMessage)
		{
			if (cloudPoints == null || cloudPoints.Count < 1)
			{
				errorMessage = "No cloud points provided for alignment.";
				return false;
			}
			// The loop length comes from normals.Count, and normal i pairs with cloud sample i *
			// decimationRate. With a rate of 4, normal 3 uses cloud point 12, so the cloud must
			// hold at least (normals.Count - 1) * decimationRate + 1 points.
			return AlignNormalsToTrajectory(trajectoryPoints,
											normals.Count,
											i => (cloudPoints.GpsTime[i * decimationRate]),
											i => (cloudPoints.XValues[i * decimationRate]),
											i => (cloudPoints.YValues[i * decimationRate]),
											i => (cloudPoints.ZValues[i * decimationRate]),
											normals,
											out errorMessage);
		}

		public static bool AlignNormalsToTrajectory(RevoTrajectoryPoint[] trajectoryPoints,
													int pointsInCloud,
													Func<int, double> getTime,
													Func<int, double> getX,
													Func<int, double> getY,
													Func<int, double> getZ,
													List<GeoXYZDataPoint> normals,
													out string errorMessage)
		{
			errorMessage = string.Empty;
			if (trajectoryPoints.IsNullOrEmpty())
			{
				errorMessage = "No trajectory points provided for alignment.";
				return false;
			}
			if (normals.IsNullOrEmpty())
			{
				errorMessage = "No normals provided for alignment.";
				return false;
			}

			// Failures inside the getters, such as an index past the end of a cloud array, are
			// caught and returned as false with the exception message. Normals flipped before the
			// failure stay flipped.
			try
			{
				// The cloud and trajectory clocks are aligned by assuming the first cloud point
				// and the first trajectory point share a moment. The offset is the difference of
				// those two times, so the first bin boundary equals getTime(0).
				var gpsOffset = trajectoryPoints[0].TimeStamp - getTime(0);
				var pointA = trajectoryPoints[0];
				var nextTime = pointA.TimeStamp - gpsOffset;
				var stepCount = trajectoryPoints.Length;
				// skip fist few points not covered by the traj
				var pointsNotCovered = 0;
				while (getTime(pointsNotCovered) < nextTime) pointsNotCovered++;

				// Each pass collects the cloud points timed before trajectory point f+1 and tests
				// them against the scanner position at point f. Cloud points timed after the last
				// trajectory point are never visited and keep their normals.
				for (var f = 0; f < stepCount - 1; ++f)
				{
					var prevPos = pointA;
					pointA = trajectoryPoints[f + 1];
					nextTime = pointA.TimeStamp - gpsOffset;

					// get all the indices of points in slam cloud that have a time 
					// between point A and B 
					var ptStartIndexInBin = new List<int>();
					// Cloud points are consumed in time order, so each one lands in exactly one
					// bin. The cloud times must be non-decreasing for the binning to hold. Once
					// every cloud point is used, the method returns true at once and skips the
					// remaining trajectory.
					while (getTime(pointsNotCovered) < nextTime)
					{
						ptStartIndexInBin.Add(pointsNotCovered++);
						if (pointsNotCovered >= pointsInCloud)
						{
							return true;
						}
					}

					// if there were any points bin them up for computation of nrmVec
					if (ptStartIndexInBin.Count > 0)
					{
						// for each point in the trajectory
						foreach (var ptInCloudInd in ptStartIndexInBin)
						{
							// Check if we need to fix the scanner
							var scPt = normals[ptInCloudInd];
							// This is the vector from the cloud point to the scanner position at
							// the start of the bin.
							var cx = prevPos.X - getX(ptInCloudInd);
							var cy = prevPos.Y - getY(ptInCloudInd);
							var cz = prevPos.Z - getZ(ptInCloudInd);

							// The angle from Atan2(|c x n|, c . n) lies in [0, pi]. It exceeds
							// pi/2 exactly when the dot product is negative, meaning the normal
							// faces away from the scanner and is negated. For example, c = (1,0,0)
							// and n = (-1,0,0) give a dot of -1, an angle of pi, and a flip.
							var fx = cy * scPt.Z - cz * scPt.Y;
							var fy = cz * scPt.X - cx * scPt.Z;
							var fz = cx * scPt.Y - cy * scPt.X;
							var magC = Math.Sqrt(fx * fx + fy * fy + fz * fz);

							var magA = cx * scPt.X + cy * scPt.Y + cz * scPt.Z;
							var smth = Math.Atan2(magC, magA);
							var angle = smth;
							if (angle > Math.PI / 2 || angle < -Math.PI / 2)
							{
								normals[ptInCloudInd] = -normals[ptInCloudInd];
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				errorMessage = $"Error trying to align cloud to trajectory. ({e.Message})";
				return false;
			}
			return true;
		}

		/// <summary>   Searches for stops along a trajectory based on delta velocity. </summary>
		/// <returns>   false if it fails, true if it succeeds. </returns>
		public static bool FindUniqueStatics(string zebTrajectoryFile,
											 double? velocityThreshold,
											 uint? minimumStaticDurationS,
											 bool removeDuplicates,
											 out RevoTrajectoryRPHPoint[] trajectoryPoints,
											 out double[] velocities,
											 out IList<StaticPoint> controlPoints,
											 out string errorMessage)
		{
			return FindUniqueStatics(zebTrajectoryFile,
									 s_SmoothWindowSamples,
									 velocityThreshold,
									 minimumStaticDurationS,
									 removeDuplicates,
									 out trajectoryPoints,
									 out velocities,
									 out controlPoints,
									 out errorMessage);
		}

		/// <summary>   Searches for stops along a trajectory based on delta velocity. </summary>
		/// <returns>   false if it fails, true if it succeeds. </returns>
		public static bool FindUniqueStatics(string zebTrajectoryFile,
											 uint smoothWindowSamples,
											 double? velocityThreshold,
											 uint? minimumStaticDurationS,
											 bool removeDuplicates,
											 out RevoTrajectoryRPHPoint[] trajectoryPoints,
											 out double[] velocities,
											 out IList<StaticPoint> controlPoints,
											 out string errorMessage)
		{
			controlPoints = null;
			velocities = null;
			if (!RevoTrajectoryRPHPoint.CreateFromFile(zebTrajectoryFile, out trajectoryPoints, out errorMessage))
				return false;
			if (!SmoothVelocityMperS(trajectoryPoints,
									 s_ZebSamplingRate,
									 smoothWindowSamples,
									 out velocities,
									 out errorMessage))
				return false;
			if (!GetStaticLocations(trajectoryPoints,
									velocities,
									velocityThreshold,
									minimumStaticDurationS,
									out controlPoints,
									out errorMessage))
				return false;
			if (removeDuplicates)
			{
				if (!RemoveDuplicates(ref controlPoints, out errorMessage))
					return false;
			}
			return true;
		}

		/// <summary>   Searches for stops along a trajectory based on delta velocity. </summary>
		/// <returns>   false if it fails, true if it succeeds. </returns>
		public static bool FindUniqueStatics(string zebTrajectoryFile,
											 double? velocityThreshold,
											 uint? minimumStaticDurationS,
											 bool removeDuplicates,
											 out RevoTrajectoryPoint[] trajectoryPoints,
											 out double[] velocities,
											 out IList<StaticPoint> controlPoints,
											 out string errorMessage)
		{
			return FindUniqueStatics(zebTrajectoryFile,
									 s_SmoothWindowSamples,
									 velocityThreshold,
									 minimumStaticDurationS,
									 removeDuplicates,
									 out trajectoryPoints,
									 out velocities,
									 out controlPoints,
									 out errorMessage);
		}

		/// <summary>   Searches for stops along a trajectory based on delta velocity. </summary>
		/// <returns>   false if it fails, true if it succeeds. </returns>
		public static bool FindUniqueStatics(string zebTrajectoryFile,
											 uint smoothWindowSamples,
											 double? velocityThreshold,
											 uint? minimumStaticDurationS,
											 bool removeDuplicates,
											 out RevoTrajectoryPoint[] trajectoryPoints,
											 out double[] velocities,
											 out IList<StaticPoint> controlPoints,
											 out string errorMessage)
		{
			controlPoints = null;
			velocities = null;
			errorMessage = string.Empty;
			if (!RevoTrajectoryPoint.CreateFromFile(zebTrajectoryFile, out trajectoryPoints, out errorMessage))
				return false;
			if (!SmoothVelocityMperS(trajectoryPoints,
									 s_ZebSamplingRate,
									 smoothWindowSamples,
									 out velocities,
									 out errorMessage))
				return false;
			if (!GetStaticLocations(trajectoryPoints,
									velocities,
									velocityThreshold,
									minimumStaticDurationS,
									out controlPoints,
									out errorMessage))
				return false;
			if (removeDuplicates)
			{
				if (!RemoveDuplicates(ref controlPoints, out errorMessage))
					return false;
			}
			return true;
		}

		/// <summary>   Searches for stops along a trajectory based on delta velocity. </summary>
		public static bool GetStaticLocations(RevoTrajectoryPoint[] trajectoryPoints,
											  double[] velocities,
											  double? velocityThreshold,
											  uint? minimumStaticDurationS,
											  out IList<StaticPoint> staticPositionInfo,
											  out string errorMessage)
		{
			return GetStaticLocations(trajectoryPoints,
									  velocities,
									  velocityThreshold,
									  minimumStaticDurationS,
									  false,
									  false,
									  out staticPositionInfo,
									  out errorMessage);
		}

		/// <summary>   Searches for stops along a trajectory based on delta velocity. </summary>
		public static bool GetStaticLocations(RevoTrajectoryPoint[] trajectoryPoints,
											  double[] velocities,
											  double? velocityThreshold,
											  uint? minimumStaticDurationS,
											  bool includeStaticsAtStart,
											  bool includeStaticsAtEnd,
											  out IList<StaticPoint> staticPositionInfo,
											  out string errorMessage)
		{
			var localVelocityThreshold = velocityThreshold ?? DefaultVelocityThreshold;
			// This converts seconds to samples, for example 6 s to 600. The trajectory must hold
			// at least that many points.
			var localMinimumStaticDurationS = (int)(s_ZebSamplingRate * (minimumStaticDurationS ?? DefaultStaticDuration));
			staticPositionInfo = new List<StaticPoint>();
			errorMessage = string.Empty;
			if (trajectoryPoints == null || trajectoryPoints.Length < localMinimumStaticDurationS)
			{
				errorMessage = "Insufficient points in trajectory to search for static locations.";
				return false;
			}

			var hasMovedAway = false;
			var currentStaticFirstIndex = -1;
			var pointsOnCurrentStatic = new List<(RevoTrajectoryPoint, double)>();

			// determine the locations under the delta-velocity threshold
			var aboveCount = 0;
			var n = trajectoryPoints.Length;
			for (var i = 0; i < n; ++i)
			{
				// first extract the current point
				var currentVelocity = velocities[i];

				// check if we only want statics that occur after the Revo has started moving
				if (!includeStaticsAtStart && !hasMovedAway)
				{
					// Samples are ignored until the smoothed speed first reaches 0.4 m/s. This
					// keeps a stop at the very start of the recording from being reported unless
					// includeStaticsAtStart is set.
					if (currentVelocity < s_MovingVelocity)
						continue;
					hasMovedAway = true;
				}

				// check if this is a new potential static point
				if (currentStaticFirstIndex < 0)
				{
					// we're waiting for the first moment moment where velocity is low enough for this to be static
					if (currentVelocity < localVelocityThreshold)
					{
						// ok so this is a potential static point
						pointsOnCurrentStatic.Add((trajectoryPoints[i], currentVelocity));
						currentStaticFirstIndex = i;
						// The fast-sample counter restarts for each new candidate.
						aboveCount = 0; // will increment if above threshold instead
					}
				}
				else
				{
					// we are currently iterating through potential static points
					if (currentVelocity < localVelocityThreshold)
					{
						pointsOnCurrentStatic.Add((trajectoryPoints[i], currentVelocity));
						aboveCount = 0;
					}
					else
					{
						// we are currently iterating through a potential static point and the velocity
						// is high, so its time to decide if we add it as a point
						if (++aboveCount > s_MinimumCountForMoving)
						{
							// determine if this is a minimum duration thing
							// at this point, we dont actually know if this is going to be a valid static period,
							// nor where the static period ends. because we have to count the number of points
							// to determine if its a valid static period. we only count back the minimum count
							// for a moving point, so the point at which things start being fast again
							var countOfPointsInStatic = pointsOnCurrentStatic.Count;
							// The count holds only the slow samples. Up to 10 fast samples in a
							// row are skipped without ending the candidate. The candidate closes
							// at i, the 11th consecutive fast sample. With the defaults, it must
							// have gathered at least 600 slow samples (6 s at 100 Hz).
							if (countOfPointsInStatic >= localMinimumStaticDurationS)
							{
								// yeah so this was a valid static period, so we want to get all the points in it,
								// average them and add that as the actual point
								// we need to take the count of points in the static period take the average x,y,z
								// and we also need to take the median time index. so lets do it
								staticPositionInfo.Add(CreateStaticPoint(pointsOnCurrentStatic,
																		 countOfPointsInStatic,
																		 currentStaticFirstIndex,
																		 i));
							}

							// reset potential static
							pointsOnCurrentStatic.Clear();
							// After a reset, a new candidate begins at the next slow sample.
							currentStaticFirstIndex = -1;
						}
					}
				}
			}

			// An unfinished candidate at the end of the data is kept only on request. The strict >
			// 0 also excludes a candidate that began at index 0.
			if (includeStaticsAtEnd &&
				currentStaticFirstIndex > 0 &&
				pointsOnCurrentStatic.Count >= localMinimumStaticDurationS)
			{
				staticPositionInfo.Add(CreateStaticPoint(pointsOnCurrentStatic,
														 pointsOnCurrentStatic.Count,
														 currentStaticFirstIndex,
														 trajectoryPoints.Length - 1));
			}
			return true;
		}

		/// <summary>   Searches for locations along a trajectory at specified time stamps. </summary>
		public static void GetStaticLocations(RevoTrajectoryPoint[] trajectoryPoints,
											  IList<StaticPeriod> staticPeriods,
											  double[] velocities,
											  out IList<StaticPoint> staticPositionInfo)
		{
			// determine the locations at the specified time
			var pointsOnCurrentStatic = new List<(RevoTrajectoryPoint, double)>();
			staticPositionInfo = new List<StaticPoint>();
			foreach (var currentPeriod in staticPeriods)
			{
				// Both indices are inclusive and must be valid for both arrays.
				for (var i = currentPeriod.StartIndex; i <= currentPeriod.EndIndex; i++)
				{
					pointsOnCurrentStatic.Add((trajectoryPoints[i], velocities[i]));
				}

				// yeah so this was a valid static period, so we want to get all the points in it,
				// average them and add that as the actual point
				// we need to take the count of points in the static period take the average x,y,z
				// and we also need to take the median time index. so lets do it
				staticPositionInfo.Add(CreateStaticPoint(pointsOnCurrentStatic,
														 currentPeriod.EndIndex - currentPeriod.StartIndex + 1,
														 currentPeriod.StartIndex,
														 currentPeriod.EndIndex));

				// reset potential static
				pointsOnCurrentStatic.Clear();
			}
		}

		/// <summary>   Searches for stops along a trajectory based on delta velocity. </summary>
		private static bool GetStaticLocations(RevoTrajectoryRPHPoint[] trajectoryPoints,
											   double[] velocities,
											   double? velocityThreshold,
											   uint? minimumStaticDurationS,
											   out IList<StaticPoint> staticPositionInfo,
											   out string errorMessage)
		{
			var localVelocityThreshold = velocityThreshold ?? DefaultVelocityThreshold;
			var localMinimumStaticDurationS = (int)(s_ZebSamplingRate * (minimumStaticDurationS ?? DefaultStaticDuration));
			staticPositionInfo = new List<StaticPoint>();
			errorMessage = string.Empty;
			if (trajectoryPoints == null || trajectoryPoints.Length < localMinimumStaticDurationS)
			{
				errorMessage = "Insufficient points in trajectory to search for static locations.";
				return false;
			}

			var hasMovedAway = false;
			var currentStaticFirstIndex = -1;
			var pointsOnCurrentStatic = new List<Tuple<RevoTrajectoryRPHPoint, double>>();
			var countAboveThreshold = 0;

			// determine the locations under the delta-velocity threshold
			var n = trajectoryPoints.Length;
			for (var i = 0; i < n; ++i)
			{
				// first extract the current point
				var currentVelocity = velocities[i];

				if (!hasMovedAway)
				{
					if (currentVelocity < s_MovingVelocity) continue; // the revo might have been sitting in the middle of the street for a little time
					hasMovedAway = true;
				}

				// check if this is a new potential static point
				if (currentStaticFirstIndex < 0)
				{
					// we're waiting for the first moment moment where velocity is low enough for this to be static
					if (currentVelocity < localVelocityThreshold)
					{
						// ok so this is a potential static point
						pointsOnCurrentStatic.Add(Tuple.Create(trajectoryPoints[i], currentVelocity));
						currentStaticFirstIndex = i;
						countAboveThreshold = 0; // will increment if above threshold instead
					}
				}
				else
				{
					// we are currently iterating through potential static points
					if (currentVelocity < localVelocityThreshold)
					{
						pointsOnCurrentStatic.Add(Tuple.Create(trajectoryPoints[i], currentVelocity));
						countAboveThreshold = 0;
					}
					else
					{
						// we are currently iterating through a potential static point and the velocity
						// is high, so its time to decide if we add it as a point
						if (++countAboveThreshold > s_MinimumCountForMoving)
						{
							// determine if this is a minimum duration thing
							// at this point, we dont actually know if this is going to be a valid static period,
							// nor where the static period ends. because we have to count the number of points
							// to determine if its a valid static period. we only count back the minimum count
							// for a moving point, so the point at which things start being fast again
							var countOfPointsInStatic = pointsOnCurrentStatic.Count;
							// This overload needs 10 extra slow samples beyond the minimum
							// duration. It then drops 10 collected entries, from index count-11
							// through count-2, before averaging.
							if (countOfPointsInStatic >= localMinimumStaticDurationS + s_MinimumCountForMoving)
							{
								// yeah so this was a valid static period, so we want to get all the points in it,
								// average them and add that as the actual point
								// we need to take the count of points in the static period take the average x,y,z
								// and we also need to take the median time index. so lets do it
								pointsOnCurrentStatic.RemoveRange(countOfPointsInStatic - s_MinimumCountForMoving - 1,
																  s_MinimumCountForMoving);
								var reducePointCountToAtThisStep =
									countOfPointsInStatic > s_MaximumPointsToAverage
										? s_MaximumPointsToAverage
										: countOfPointsInStatic;
								// Only the slowest samples, at most 50, feed the averages. The
								// median time comes from those same samples re-sorted by time,
								// taking element count/2. With 50 samples, that is element 25.
								var orderedPoints = pointsOnCurrentStatic
													.OrderBy(x => x.Item2)
													.Take(reducePointCountToAtThisStep);
								// ReSharper disable PossibleMultipleEnumeration
								var medianTime =
									orderedPoints
										.OrderBy(x => x.Item1.TimeStamp)
										.ElementAt(reducePointCountToAtThisStep / 2)
										.Item1.TimeStamp;
								var avgX = orderedPoints.Average(x => x.Item1.X);
								var avgY = orderedPoints.Average(x => x.Item1.Y);
								var avgZ = orderedPoints.Average(x => x.Item1.Z);
								var avgRoll = orderedPoints.Average(x => x.Item1.Roll);
								var avgPitch = orderedPoints.Average(x => x.Item1.Pitch);
								var avgHeading = orderedPoints.Average(x => x.Item1.Heading);
								var avgVelocity = orderedPoints.Average(x => x.Item2);
								// ReSharper restore PossibleMultipleEnumeration
								staticPositionInfo.Add(new StaticPoint(avgX,
																	   avgY,
																	   avgZ,
																	   avgRoll,
																	   avgPitch,
																	   avgHeading,
																	   medianTime,
																	   avgVelocity,
																	   currentStaticFirstIndex,
																	   i));
							}

							// reset potential static
							pointsOnCurrentStatic.Clear();
							currentStaticFirstIndex = -1;
						}
					}
				}
			}
			return true;
		}

		private static StaticPoint CreateStaticPoint(List<(RevoTrajectoryPoint, double)> pointsOnCurrentStatic,
													 int countOfPointsInStatic,
													 int currentStaticFirstIndex,
													 int currentStaticFinalIndex)
		{
			var reducePointCountToAtThisStep =
				countOfPointsInStatic > s_MaximumPointsToAverage
					? s_MaximumPointsToAverage
					: countOfPointsInStatic;
			var orderedPoints = pointsOnCurrentStatic
								.OrderBy(x => x.Item2)
								.Take(reducePointCountToAtThisStep);
			// The deferred query is re-enumerated by each Average, re-sorting the points every
			// time.
			var medianTime =
				orderedPoints
					.OrderBy(x => x.Item1.TimeStamp)
					.ElementAt(reducePointCountToAtThisStep / 2)
					.Item1.TimeStamp;
			var avgX = orderedPoints.Average(x => x.Item1.X);
			var avgY = orderedPoints.Average(x => x.Item1.Y);
			var avgZ = orderedPoints.Average(x => x.Item1.Z);
			var avgVelocity = orderedPoints.Average(x => x.Item2);
			var staticPoint =
				new StaticPoint(avgX,
								avgY,
								avgZ,
								medianTime,
								avgVelocity,
								currentStaticFirstIndex,
								currentStaticFinalIndex);

			return staticPoint;
		}

		/// <summary>   Removes any nearby control points (gets rid of double calibrations). </summary>
		private static bool RemoveDuplicates(ref IList<StaticPoint> staticPositionInfo, out string errorMessage)
		{
			errorMessage = string.Empty;
			var duplicatePoints = new List<int>();
			// Point i is marked for removal unless it is strictly wider than a neighbour within
			// 0.1 m. In that case the neighbour is marked instead and the scan for i stops.
			var n = staticPositionInfo.Count;
			for (var i = 0; i < n; ++i)
			{
				if (duplicatePoints.Contains(i)) continue;

				for (var j = 0; j < n; ++j)
				{
					if (i == j) continue;

					if (staticPositionInfo[i].XYZ.DistanceFrom(staticPositionInfo[j].XYZ) <= 0.1)
					{
						// they are the same point!
						if (staticPositionInfo[i].Width > staticPositionInfo[j].Width)
						{
							duplicatePoints.Add(j);
							break;
						}
						duplicatePoints.Add(i);
					}
				}
			}
			// The filter uses the original positions, since the marks are indices.
			staticPositionInfo = staticPositionInfo.Where((x, i) => (!duplicatePoints.Contains(i))).ToList();
			return true;
		}

		public static IEnumerable<double> GetTimesWithinTrajectory(IEnumerable<RevoTrajectoryPoint> trajectoryPoints,
																   IEnumerable<double> timesToCheck)
		{
			return GetTimesWithinTrajectory(trajectoryPoints,
											timesToCheck,
											x => (x.Min()),
											x => (x.Max()));
		}

		/// <summary>
		/// First and Last are taken as the time bounds, so the points must be in time order.
		/// </summary>
		public static IEnumerable<double> GetTimesWithinTimeOrderedTrajectory(IEnumerable<RevoTrajectoryPoint> trajectoryPoints,
																			  IEnumerable<double> timesToCheck)
		{
			return GetTimesWithinTrajectory(trajectoryPoints,
											timesToCheck,
											x => (x.First()),
											x => (x.Last()));
		}

		private static IEnumerable<double> GetTimesWithinTrajectory(IEnumerable<RevoTrajectoryPoint> trajectoryPoints,
																	IEnumerable<double> timesToCheck,
																	Func<IEnumerable<RevoTrajectoryPoint>,
																		RevoTrajectoryPoint> minimumFinder,
																	Func<IEnumerable<RevoTrajectoryPoint>,
																		RevoTrajectoryPoint> maximumFinder)
		{
			if (trajectoryPoints.IsNullOrEmpty() || timesToCheck.IsNullOrEmpty())
			{
				// Null or empty input returns timesToCheck as given.
				return timesToCheck;
			}

			var minTrajectoryTime = minimumFinder(trajectoryPoints).TimeStamp;
			var maxTrajectoryTime = maximumFinder(trajectoryPoints).TimeStamp;

			// The bounds are inclusive and the filter is deferred, so it runs on each enumeration.
			return timesToCheck.Where(x => x >= minTrajectoryTime && x <= maxTrajectoryTime);
		}

		public static bool GetUserEventControlPointsOnTrajectory(
			CubicHermiteSpline<GeoXYZDataPoint> trajectoryCubicHermiteSpline,
			ref List<double> userEventTimestamps,
			out List<ControlPoint> userEventControlPoints,
			out string errorMessage,
			Action<string> onProgressUpdate = null)
		{
			userEventControlPoints = new List<ControlPoint>();

			// Only events inside the spline's inclusive input range are interpolated.
			var validEventTimes =
				userEventTimestamps.Where(x => x >= trajectoryCubicHermiteSpline.InputRangeStart &&
											   x <= trajectoryCubicHermiteSpline.InputRangeEnd)
								   .ToList();

			// Interpolate on the given positions
			if (!trajectoryCubicHermiteSpline.InterpolateList(validEventTimes,
															  out var userEventPositions,
															  out errorMessage))
				return false;

			// Labels number the kept events only, so U1 is the first kept event, not necessarily
			// the first recorded one.
			userEventControlPoints = userEventPositions.Select((x, i) =>
				(new ControlPoint($"U{i + 1}", x))).ToList();

			onProgressUpdate?.Invoke($"{validEventTimes.Count} out of {userEventTimestamps.Count} user events were kept..");

			if (validEventTimes.Count < userEventTimestamps.Count)
			{
				// Log the discarded user events
				onProgressUpdate?.Invoke($"The other {userEventTimestamps.Count - validEventTimes.Count} user events were discarded:");
				var discardedTimestamps = userEventTimestamps.Where(x =>
					x < trajectoryCubicHermiteSpline.InputRangeStart ||
					x > trajectoryCubicHermiteSpline.InputRangeEnd).ToList();
				foreach (var discardedTimestamp in discardedTimestamps)
				{
					onProgressUpdate?.Invoke($"At {discardedTimestamp} - recorded " +
						(discardedTimestamp < trajectoryCubicHermiteSpline.InputRangeStart ?
							"before trajectory start" : "after trajectory end") + ".");
				}
			}

			// The caller's list is replaced by the kept times, so its index i matches control
			// point i.
			userEventTimestamps = validEventTimes;

			errorMessage = "";
			return true;
		}

		/// <summary>   Searches for stationary periods along a trajectory: determines the time window corresponding to each user event. </summary>
		/// <param name="zebTrajectoryFile">            Pathname of the ZEB trajectory file. </param>
		/// <param name="userEventTimestamps">          User event timestamps. </param>
		/// <param name="windowExtentBeforeUserEvent">  Window extent in seconds before a user event (more negative = earlier). </param>
		/// <param name="windowExtentAfterUserEvent">   Window extent in seconds after a user event. </param>
		/// <param name="minimumStaticDurationS">       Minimum duration for a static period. </param>
		/// <param name="trajectoryPoints">             [out] List of trajectory points that were read from the trajectory file. </param>
		/// <param name="staticPeriods">                [out] List of triplets, denoting period of interest (time stamp of user event,
		/// 											start stamp and end stamp of static period) </param>
		/// <param name="errorMessage">                 [out] Error message. </param>
		/// <returns>   True if the total operation succeeds, false if it fails. </returns>
		public static bool FindStatics(string zebTrajectoryFile,
									   List<double> userEventTimestamps,
									   double windowExtentBeforeUserEvent,
									   double windowExtentAfterUserEvent,
									   uint minimumStaticDurationS,
									   out RevoTrajectoryPoint[] trajectoryPoints,
									   out IList<StaticPeriod> staticPeriods,
									   out string errorMessage)
		{
			// check parameters
			staticPeriods = null;
			trajectoryPoints = null;
			if (userEventTimestamps == null || userEventTimestamps.Count == 0)
			{
				errorMessage = "No user events found";
				return false;
			}

			// read trajectory data 
			if (!RevoTrajectoryPoint.CreateFromFile(zebTrajectoryFile, out trajectoryPoints, out errorMessage))
				return false;

			// get the windows surrounding the events of interest
			return GetStaticPeriods(trajectoryPoints,
									userEventTimestamps,
									windowExtentBeforeUserEvent,
									windowExtentAfterUserEvent,
									minimumStaticDurationS,
									out staticPeriods,
									out errorMessage);
		}

		/// <summary>
		/// 	Searches for stationary periods along a trajectory.
		/// </summary>
		/// <param name="zebTrajectoryFile">        Pathname of the ZEB trajectory file. </param>
		/// <param name="smoothWindowSamples">      Sample rate for smoothing the trajectory. </param>
		/// <param name="velocityThreshold">        Maximum velocity to consider part of a stationary period. </param>
		/// <param name="minimumStaticDurationS">   Minimum duration a stationary period will last for. </param>
		/// <param name="includeStaticsAtStart">    True to include, false to exclude the statics at start. </param>
		/// <param name="includeStaticsAtEnd">      True to include, false to exclude the statics at end. </param>
		/// <param name="trajectoryPoints">         [out] List of full set of trajectory points found in the trajectory file. </param>
		/// <param name="velocities">               [out] The velocities found when processing the trajectory file. </param>
		/// <param name="staticPeriods">            [out] List of detected stationary periods. </param>
		/// <param name="errorMessage">             [out] Error message. </param>
		/// <returns>   True if it succeeds, false if it fails. </returns>
		public static bool FindStatics(string zebTrajectoryFile,
									   uint smoothWindowSamples,
									   double velocityThreshold,
									   uint minimumStaticDurationS,
									   bool includeStaticsAtStart,
									   bool includeStaticsAtEnd,
									   out RevoTrajectoryPoint[] trajectoryPoints,
									   out double[] velocities,
									   out IList<StaticPeriod> staticPeriods,
									   out string errorMessage)
		{
			staticPeriods = null;
			velocities = null;

			// read trajectory data and smooth velocities
			if (!RevoTrajectoryPoint.CreateFromFile(zebTrajectoryFile, out trajectoryPoints, out errorMessage))
				return false;
			if (!SmoothVelocityMperS(trajectoryPoints,
									 s_ZebSamplingRate,
									 smoothWindowSamples,
									 out velocities,
									 out errorMessage))
				return false;

			return GetStaticPeriods(trajectoryPoints,
									velocities,
									velocityThreshold,
									minimumStaticDurationS,
									includeStaticsAtStart,
									includeStaticsAtEnd,
									out staticPeriods,
									out errorMessage);
		}

		/// <summary>
		/// 	Searches for stationary periods along a trajectory.
		/// </summary>
		/// <param name="zebTrajectoryFile">            Pathname of the ZEB trajectory file. </param>
		/// <param name="smoothWindowSamples">          Sample rate for smoothing the trajectory. </param>
		/// <param name="velocityThreshold">            Maximum velocity to consider part of a stationary period. </param>
		/// <param name="minimumStaticDurationS">       Minimum duration a stationary period will last for. </param>
		/// <param name="includeStaticsAtStart">        True to include, false to exclude the statics at start. </param>
		/// <param name="includeStaticsAtEnd">          True to include, false to exclude the statics at end. </param>
		/// <param name="userEventTimestamps">          User event timestamps. </param>
		/// <param name="windowExtentBeforeUserEvent">  Window extent in seconds before a user event (more negative = earlier). </param>
		/// <param name="windowExtentAfterUserEvent">   Window extent in seconds after a user event. </param>
		/// <param name="trajectoryPoints">             [out] List of full set of trajectory points found in the trajectory file. </param>
		/// <param name="velocities">                   [out] The velocities found when processing the trajectory file. </param>
		/// <param name="staticPeriods">                [out] List of detected stationary periods. </param>
		/// <param name="correspondingUserEvents">      [out] List of user events that correspond to the static periods that were found. </param>
		/// <param name="errorMessage">                 [out] Error message. </param>
		/// <returns>   True if it succeeds, false if it fails. </returns>
		public static bool FindStatics(string zebTrajectoryFile,
									   uint smoothWindowSamples,
									   double velocityThreshold,
									   uint minimumStaticDurationS,
									   bool includeStaticsAtStart,
									   bool includeStaticsAtEnd,
									   List<double> userEventTimestamps,
									   double windowExtentBeforeUserEvent,
									   double windowExtentAfterUserEvent,
									   out RevoTrajectoryPoint[] trajectoryPoints,
									   out double[] velocities,
									   out IList<StaticPeriod> staticPeriods,
									   out List<double> correspondingUserEvents,
									   out string errorMessage)
		{
			staticPeriods = null;
			trajectoryPoints = null;
			correspondingUserEvents = null;
			// check parameters
			if (userEventTimestamps == null || userEventTimestamps.Count == 0)
			{
				errorMessage = "No user events found";
				velocities = null;
				return false;
			}

			// find statics
			IList<StaticPeriod> tmpStaticPeriods;
			if (!FindStatics(zebTrajectoryFile,
							 smoothWindowSamples,
							 velocityThreshold,
							 minimumStaticDurationS,
							 includeStaticsAtStart,
							 includeStaticsAtEnd,
							 out trajectoryPoints,
							 out velocities,
							 out tmpStaticPeriods,
							 out errorMessage))
				return false;

			// check if our user events are in any of the static periods that we've found
			// if so, then adjust the static period to take the time before and after the user event into account
			return VerifyStaticPeriodsAgainstUserEvents(tmpStaticPeriods,
														userEventTimestamps,
														trajectoryPoints,
														windowExtentBeforeUserEvent,
														windowExtentAfterUserEvent,
														out staticPeriods,
														out correspondingUserEvents,
														out _,
														out errorMessage);
		}

		public static bool FindStaticAndEventPeriods(string zebTrajectoryFile,
													 uint smoothWindowSamples,
													 double velocityThreshold,
													 uint minimumStaticDurationS,
													 bool includeStaticsAtStart,
													 bool includeStaticsAtEnd,
													 List<double> userEventTimestamps,
													 double windowExtentBeforeUserEvent,
													 double windowExtentAfterUserEvent,
													 bool requireStationary,
													 out RevoTrajectoryPoint[] trajectoryPoints,
													 out double[] velocities,
													 out IList<StaticPeriod> staticAndEventPeriods,
													 out List<double> correspondingUserEvents,
													 out string errorMessage)
		{
			staticAndEventPeriods = null;
			trajectoryPoints = null;
			// check parameters
			if (userEventTimestamps == null || userEventTimestamps.Count == 0)
			{
				errorMessage = "No user events found";
				velocities = null;
				correspondingUserEvents = null;
				return false;
			}

			if (!FindStatics(zebTrajectoryFile,
							 smoothWindowSamples,
							 velocityThreshold,
							 minimumStaticDurationS,
							 includeStaticsAtStart,
							 includeStaticsAtEnd,
							 out trajectoryPoints,
							 out velocities,
							 out var stationaryPeriodInfo,
							 out errorMessage))
			{
				correspondingUserEvents = null;
				return false;
			}

			if (!VerifyStaticPeriodsAgainstUserEvents(stationaryPeriodInfo,
													  userEventTimestamps,
													  trajectoryPoints,
													  windowExtentBeforeUserEvent,
													  windowExtentAfterUserEvent,
													  out stationaryPeriodInfo,
													  out var assignedUserEvents,
													  out var eventTimesUnassigned,
													  out errorMessage))
			{
				correspondingUserEvents = null;
				return false;
			}

			// Events that fall in no detected stop get a fixed window around them, unless a
			// stationary period is required. In that case they are left out of the result.
			if (!requireStationary && eventTimesUnassigned.Count > 0)
			{
				if (!GetStaticPeriods(trajectoryPoints,
									  eventTimesUnassigned,
									  windowExtentBeforeUserEvent,
									  windowExtentAfterUserEvent,
									  minimumStaticDurationS,
									  out var movingPeriods,
									  out errorMessage))
				{
					correspondingUserEvents = null;
					return false;
				}

				var allPeriods = stationaryPeriodInfo.ToList();
				allPeriods.AddRange(movingPeriods);
				stationaryPeriodInfo = allPeriods;
				assignedUserEvents.AddRange(eventTimesUnassigned);
			}

			staticAndEventPeriods = stationaryPeriodInfo
									.Select((x, i) => (x, i))
									.OrderBy(x => assignedUserEvents[x.i])
									.Select(x => x.x).ToList();

			// Sorting the events on their own keeps them aligned with the periods sorted by the
			// same keys above.
			correspondingUserEvents = assignedUserEvents.OrderBy(x => x).ToList();

			return true;
		}

		/// <summary>   Searches for stationary periods along a trajectory. </summary>
		/// <param name="trajectoryPoints">             [in] List of trajectory points that were read from the trajectory file. </param>
		/// <param name="userEventTimestamps">          [in] User event timestamps. </param>
		/// <param name="windowExtentBeforeUserEvent">  [in] Window extent in seconds before a user event (more negative = earlier). </param>
		/// <param name="windowExtentAfterUserEvent">   [in] Window extent in seconds after a user event. </param>
		/// <param name="staticPeriodsVerified">        [out] Duration surrounding of the stationary period centred on the event timestamp. </param>
		/// <param name="correspondingUserEvents">      [out] The user events coinciding with the verified static periods. </param>
		/// <param name="eventTimesUnassigned">         [out] The event times unassigned. </param>
		/// <param name="errorMessage">                 [out] Error message. </param>
		/// <returns>   True if it succeeds, false if it fails. </returns>
		public static bool VerifyStaticPeriodsAgainstUserEvents(
			IList<StaticPeriod> trajectoryStaticPeriods,
			List<double> userEventTimestamps,
			RevoTrajectoryPoint[] trajectoryPoints,
			double windowExtentBeforeUserEvent,
			double windowExtentAfterUserEvent,
			out IList<StaticPeriod> staticPeriodsVerified,
			out List<double> correspondingUserEvents,
			out List<double> eventTimesUnassigned,
			out string errorMessage)
		{
			staticPeriodsVerified = new List<StaticPeriod>();
			correspondingUserEvents = new List<double>();
			eventTimesUnassigned = new List<double>();

			if (userEventTimestamps == null || userEventTimestamps.Count == 0)
			{
				errorMessage = "No user events found";
				return false;
			}

			foreach (var userEventTimestamp in userEventTimestamps)
			{
				var eventRangeAssigned = false;

				foreach (var staticPeriod in trajectoryStaticPeriods)
				{
					// X is stationary period, O is event
					//      XXXXXOOOOOOOOOOOXXXXXXXXX
					if (staticPeriod.StartTime <= userEventTimestamp &&
						userEventTimestamp <= staticPeriod.EndTime)
					{
						// where to start and end - we want to adjust based on the window extents
						var actualStartTime = staticPeriod.StartTime;
						var actualStartIndex = staticPeriod.StartIndex;
						// The window can only widen. The start moves earlier when the detected
						// stop begins after event minus windowExtentBeforeUserEvent. For example,
						// an event at 100 s with a 5 s extent and a stop starting at 97 s gives a
						// start of 95 s.
						if (windowExtentBeforeUserEvent > 0 && staticPeriod.StartTime
							> userEventTimestamp - windowExtentBeforeUserEvent)
						{
							actualStartTime = userEventTimestamp - windowExtentBeforeUserEvent;
							// The result is the first sample at or after the new start time.
							// Array.FindIndex returns -1 when there is no such sample.
							actualStartIndex = Array.FindIndex(trajectoryPoints,
															   y => (y.TimeStamp >= actualStartTime));
						}
						var actualEndTime = staticPeriod.EndTime;
						var actualEndIndex = staticPeriod.EndIndex;
						if (windowExtentAfterUserEvent > 0 && staticPeriod.EndTime
							< userEventTimestamp + windowExtentAfterUserEvent)
						{
							actualEndTime = userEventTimestamp + windowExtentAfterUserEvent;
							var tmpEndIndex = Array.FindIndex(trajectoryPoints,
															  y => (y.TimeStamp > actualEndTime));
							actualEndIndex = tmpEndIndex != -1 ? tmpEndIndex - 1 : trajectoryPoints.Length - 1;
						}

						staticPeriodsVerified.Add(new StaticPeriod(actualStartTime,
																   actualEndTime,
																   actualStartIndex,
																   actualEndIndex));
						correspondingUserEvents.Add(userEventTimestamp);

						eventRangeAssigned = true;
						// Each event takes the first period that contains it. One period can
						// therefore be returned once for each event that falls inside it.
						break;
					}
				}

				if (!eventRangeAssigned)
				{
					eventTimesUnassigned.Add(userEventTimestamp);
				}
			}

			errorMessage = string.Empty;
			return true;
		}

		private static void SplitStationaryPeriods(List<double> userEventTimestamps,
												   IList<StaticPeriod> staticPeriods,
												   RevoTrajectoryPoint[] trajectoryPoints,
												   double windowExtentBeforeUserEvent,
												   double windowExtentAfterUserEvent,
												   out List<StaticPeriod> eventBasedPeriods,
												   out List<double> unassignedEventTimes)
		{
			eventBasedPeriods = new List<StaticPeriod>();
			var eventTimesUnassigned = userEventTimestamps.ToList();

			// We need to break up movement that isn't stationary into the periods of interest.
			var totalTimeInterestedIn = windowExtentBeforeUserEvent + windowExtentAfterUserEvent;

			// So for each period
			foreach (var staticPeriod in staticPeriods)
			{
				var eventsInPeriod = new List<double>();

				// Let's get the unassigned events in the existing period first
				foreach (var currentEventTime in eventTimesUnassigned)
				{
					if (currentEventTime >= staticPeriod.StartTime && currentEventTime <= staticPeriod.EndTime)
					{
						eventsInPeriod.Add(currentEventTime);
					}
				}

				// Take them out of the unassigned list
				eventsInPeriod.ForEach(x => eventTimesUnassigned.Remove(x));

				// A period containing no events produces no entry.
				if (eventsInPeriod.Count == 1)
				{
					// Trivial case, only one event in this stationary period so just take that stationary period as the main event
					eventBasedPeriods.Add(staticPeriod);
				}
				else if (eventsInPeriod.Count > 1)
				{
					// We need to break up from start to each event
					var currStart = staticPeriod.StartTime;
					var currStartIndex = staticPeriod.StartIndex;
					// Looking backwards
					for (var i = 1; i < eventsInPeriod.Count; ++i)
					{
						var currEvent = eventsInPeriod[i];
						var prevEvent = eventsInPeriod[i - 1];

						var timeBetweenEvents = currEvent - prevEvent;
						// Either create a new period that allows us to encompass the time we're interested in
						var endTimeOfPeriodSplit = currEvent - windowExtentBeforeUserEvent;

						// or split the period in half
						if (timeBetweenEvents < totalTimeInterestedIn)
						{
							endTimeOfPeriodSplit = prevEvent + 0.5 * timeBetweenEvents;
						}

						var endOfPeriodSplitIndex = Array.FindIndex(trajectoryPoints,
																	y => (y.TimeStamp > endTimeOfPeriodSplit)) - 1;

						// Add the split
						eventBasedPeriods.Add(new StaticPeriod(currStart, endTimeOfPeriodSplit, currStartIndex, endOfPeriodSplitIndex));

						// Set up for next run
						currStart = endTimeOfPeriodSplit;
						// The next piece starts on the boundary sample of the previous piece, so
						// adjacent pieces share that index.
						currStartIndex = endOfPeriodSplitIndex;
					}

					// Add the final split
					eventBasedPeriods.Add(new StaticPeriod(currStart, staticPeriod.EndTime, currStartIndex, staticPeriod.EndIndex));
				}
			}

			unassignedEventTimes = eventTimesUnassigned;
		}

		/// <summary>
		/// 	Searches for stationary periods along a trajectory.
		/// </summary>
		/// <param name="trajPoints">               List of trajectory points. </param>
		/// <param name="userEventTimestamps">      User event timestamps. </param>
		/// <param name="secondsBeforeEvent">       The seconds before the event to validate as stationary. </param>
		/// <param name="secondsAfterEvent">        The seconds after the event to validate as stationary. </param>
		/// <param name="eventPeriods">             [out] Duration surrounding of the stationary period centred on the event timestamp. </param>
		/// <param name="eventPositions">           [out] The positions corresponding to the event timestamps. </param>
		/// <param name="errorMessage">             Error message. </param>
		/// <returns>   True if it succeeds, false if it fails. </returns>
		public static bool CreateStaticPeriods(RevoTrajectoryPoint[] trajPoints,
											   List<double> userEventTimestamps,
											   double secondsBeforeEvent,
											   double secondsAfterEvent,
											   out List<StaticPeriod> eventPeriods,
											   out List<GeoXYZDataPoint> eventPositions,
											   out string errorMessage)
		{
			var trajectoryTimes = trajPoints.Select(x => (x.TimeStamp));
			// This checks only the total span against one window. It does not check that each
			// event fits.
			if (trajectoryTimes.Max() - trajectoryTimes.Min() < (secondsBeforeEvent + secondsAfterEvent))
			{
				eventPeriods = null;
				eventPositions = null;
				errorMessage = "Insufficient points in trajectory to create static period around user events.";
				return false;
			}
			eventPeriods = new List<StaticPeriod>();
			eventPositions = new List<GeoXYZDataPoint>();
			foreach (var eventOfInterest in userEventTimestamps)
			{
				// where to start and end
				var startTime = eventOfInterest - secondsBeforeEvent;
				var endTime = eventOfInterest + secondsAfterEvent;
				// The index is -1 when the window starts after the last sample.
				var startIndex = Array.FindIndex(trajPoints,
												 y => (y.TimeStamp >= startTime));
				var tmpEndIndex = Array.FindIndex(trajPoints,
												  y => (y.TimeStamp > endTime));
				var endIndex = tmpEndIndex != -1 ? tmpEndIndex - 1 : trajPoints.Length - 1;
				eventPeriods.Add(new StaticPeriod(startTime, endTime, startIndex, endIndex));
				// The position is taken at the window's first sample, not at the event time.
				eventPositions.Add(new GeoXYZDataPoint(trajPoints[startIndex].X,
													   trajPoints[startIndex].Y,
													   trajPoints[startIndex].Z));
			}
			errorMessage = string.Empty;
			return true;
		}

		private static bool GetStaticPeriods(RevoTrajectoryPoint[] trajPoints,
											 List<double> userEventTimestamps,
											 double windowExtentBeforeUserEvent,
											 double windowExtentAfterUserEvent,
											 uint minimumStaticDurationS,
											 out IList<StaticPeriod> staticPeriods,
											 out string errorMessage)
		{
			var localMinimumStaticDurationS = (int)(s_ZebSamplingRate * (minimumStaticDurationS));
			if (trajPoints == null || trajPoints.Length < localMinimumStaticDurationS)
			{
				errorMessage = "Insufficient points in trajectory to search for static locations.";
				staticPeriods = null;
				return false;
			}

			staticPeriods = userEventTimestamps.Select(x =>
			{
				// where to start and end
				var startTime = x - windowExtentBeforeUserEvent;
				// The window always extends at least minimumStaticDurationS past the event. An
				// event at x with a 2 s after-extent and a 6 s minimum ends at x + 6.
				var endTime = Math.Max(x + windowExtentAfterUserEvent, x + minimumStaticDurationS);
				var startIndex = Array.FindIndex(trajPoints,
												 y => (y.TimeStamp >= startTime));
				var tmpEndIndex = Array.FindIndex(trajPoints,
												  y => (y.TimeStamp > endTime));
				var endIndex = tmpEndIndex != -1 ? tmpEndIndex - 1 : trajPoints.Length - 1;
				return new StaticPeriod(startTime, endTime, startIndex, endIndex);
			}).ToList();

			errorMessage = string.Empty;
			return true;
		}

		private static bool GetStaticPeriods(RevoTrajectoryPoint[] trajectoryPoints,
											 double[] velocities,
											 double velocityThreshold,
											 uint minimumStaticDurationS,
											 bool includeStaticsAtStart,
											 bool includeStaticsAtEnd,
											 out IList<StaticPeriod> staticPeriods,
											 out string errorMessage)
		{
			staticPeriods = new List<StaticPeriod>();
			errorMessage = string.Empty;
			var localMinimumStaticDurationS = (int)(s_ZebSamplingRate * (minimumStaticDurationS));
			if (trajectoryPoints == null || trajectoryPoints.Length < localMinimumStaticDurationS)
			{
				errorMessage = "Insufficient points in trajectory to search for static locations.";
				return false;
			}

			var hasMovedAway = false;
			var currentStaticFirstIndex = -1;
			var countAboveThreshold = 0;

			var n = trajectoryPoints.Length;
			for (var i = 0; i < n; ++i)
			{
				// first extract the current point
				var currentVelocity = velocities[i];

				// check if we only want statics that occur after the Revo has started moving
				if (!includeStaticsAtStart && !hasMovedAway)
				{
					if (currentVelocity < s_MovingVelocity)
						continue;
					hasMovedAway = true;
				}

				// check if this is a new potential static point
				if (currentStaticFirstIndex < 0)
				{
					// we're waiting for the first moment moment where velocity is low enough for this to be static
					if (currentVelocity < velocityThreshold)
					{
						// ok so this is a potential static point
						currentStaticFirstIndex = i;
						countAboveThreshold = 0; // will increment if above threshold instead
					}
				}
				else
				{
					// we are currently iterating through potential static points
					if (currentVelocity < velocityThreshold)
					{
						countAboveThreshold = 0;
					}
					else
					{
						// we are currently iterating through a potential static point and the velocity
						// is high, so its time to decide if we add it as a point
						if (++countAboveThreshold > s_MinimumCountForMoving)
						{
							// determine if this is a minimum duration thing
							// at this point, we dont actually know if this is going to be a valid static period,
							// nor where the static period ends. because we have to count the number of points
							// to determine if its a valid static period. we only count back the minimum count
							// for a moving point, so the point at which things start being fast again
							var countOfPointsInStatic = i - currentStaticFirstIndex;
							if (countOfPointsInStatic >= localMinimumStaticDurationS + s_MinimumCountForMoving)
							{
								// At this point i is the 11th consecutive fast sample, and the
								// period end is set 10 samples back from it.
								var endIndex = i - s_MinimumCountForMoving;
								staticPeriods.Add(new StaticPeriod(trajectoryPoints[currentStaticFirstIndex].TimeStamp,
																   trajectoryPoints[endIndex].TimeStamp,
																   currentStaticFirstIndex,
																   endIndex));
							}

							// reset potential static
							currentStaticFirstIndex = -1;
						}
					}
				}
			}
			// This counts the samples from the open candidate's start to just before the trailing
			// fast samples.
			var doneMovingPointCount = n - currentStaticFirstIndex - countAboveThreshold;
			if (includeStaticsAtEnd &&
				currentStaticFirstIndex > 0 &&
				doneMovingPointCount >= localMinimumStaticDurationS)
			{
				// Trailing fast samples, up to 10, are left out of the final period.
				var endIndex = n - 1 - countAboveThreshold;
				staticPeriods.Add(new StaticPeriod(trajectoryPoints[currentStaticFirstIndex].TimeStamp,
												   trajectoryPoints[endIndex].TimeStamp,
												   currentStaticFirstIndex,
												   endIndex));
			}
			return true;
		}

		#region Apply offsets to statics

		/// <summary>
		/// Moves a position by lever arms for one scanner family, choosing the attitude convention
		/// of the result.
		/// </summary>
		public delegate bool LeverArmsApplier(XYZRPHPoint originalPoint,
											  GeoXYZDataPoint leverArms,
											  out XYZRPHPoint offsetPoint,
											  out string errorMessage);

		public static bool ApplyScannerOffsets(MountDetails mountDetails,
											   IList<RevoTrajectoryRPHPoint> referencePoints,
											   out IList<StaticPoint> offsetStaticPoints,
											   out string errorMessage)
		{
			// These points have no velocity or index range, so those fields are zero.
			var staticPoints = referencePoints.Select(x => (
				new StaticPoint(x.X, x.Y, x.Z, x.Roll, x.Pitch, x.Heading, x.TimeStamp, 0.0, 0, 0))).ToList();
			return ApplyScannerOffsets(mountDetails, staticPoints, out offsetStaticPoints, out errorMessage);
		}

		public static bool ApplyScannerOffsets(MountDetails mountDetails,
											   IList<DiagnosticsUserEvent> referencePoints,
											   out IList<StaticPoint> offsetStaticPoints,
											   out string errorMessage)
		{
			var staticPoints = referencePoints.Select(x => (
						new StaticPoint(x.Position.X, x.Position.Y, x.Position.Z, x.Roll, x.Pitch, x.Heading, x.Time,
									0.0, 0, 0))).ToList();
			return ApplyScannerOffsets(mountDetails, staticPoints, out offsetStaticPoints, out errorMessage);
		}

		public static bool ApplyScannerOffsets(MountDetails mountDetails,
											   IList<StaticPoint> staticPoints,
											   out IList<StaticPoint> offsetStaticPoints,
											   out string errorMessage)
		{
			offsetStaticPoints = null;
			// An Unknown scanner type is rejected here, before any lever arms are looked up.
			if (mountDetails == null || mountDetails.ScannerType == ScannerType.Unknown)
			{
				errorMessage = "Unknown scanner type.";
				return false;
			}

			if (!GetLeverArmsAndApplier(mountDetails,
										out var leverArms,
										out var leverArmsApplier,
										out errorMessage)) return false;

			offsetStaticPoints = new List<StaticPoint>();
			foreach (var originalPoint in staticPoints)
			{
				// The first failing point aborts the loop. The out list is left holding the points
				// offset so far.
				if (!leverArmsApplier(originalPoint, leverArms, out var offsetReferencePoint, out errorMessage))
					return false;

				// Time, velocity and width carry over unchanged, so only position and attitude
				// reflect the lever arm.
				offsetStaticPoints.Add(new StaticPoint(offsetReferencePoint,
													   originalPoint.Time,
													   originalPoint.Velocity,
													   originalPoint.Width));
			}

			errorMessage = string.Empty;
			return true;
		}

		public static GeoXYZDataPoint GetHorizonOrbisOffset(MountDetails mountDetails)
		{
			// Any scanner type other than Horizon, including HorizonTilt, reads the Orbis table. A
			// mount type missing from the table throws KeyNotFoundException.
			var rawOffset = mountDetails.ScannerType == ScannerType.Horizon
				? s_HorizonOffsets[mountDetails.MountType]
				: s_OrbisOffsets[mountDetails.MountType];
			var leverArms = rawOffset;
			if (mountDetails.MountType == MountType.Monopod)
			{
				// The monopod height lowers the arm in Z. For a Horizon on a monopod at 1.5, Z
				// becomes -0.16039 - 1.5 = -1.66039.
				leverArms += new GeoXYZDataPoint(0, 0, -mountDetails.MonopodHeight);
			}
			else if (mountDetails.MountType == MountType.Backpack)
			{
				// On a backpack, the user-entered scanner offset is added to the base table
				// values.
				leverArms += new GeoXYZDataPoint(mountDetails.ScannerOffset.X,
												 mountDetails.ScannerOffset.Y,
												 mountDetails.ScannerOffset.Z);
			}
			return leverArms;
		}

		public static bool GetLeverArmsAndApplier(MountDetails mountDetails,
												  out GeoXYZDataPoint leverArms,
												  out LeverArmsApplier leverArmsApplier,
												  out string errorMessage)
		{
			leverArms = null;
			leverArmsApplier = null;
			errorMessage = string.Empty;
			if (mountDetails == null)
			{
				errorMessage = "No mount details to apply lever arms.";
				return false;
			}

			// Get type of scanner and lever arms of antenna from point
			switch (mountDetails.ScannerType)
			{
				case ScannerType.HorizonTilt:
				case ScannerType.Horizon:
					leverArms = GetHorizonOrbisOffset(mountDetails);
					leverArmsApplier = ApplyLeverArmsWithTilt;
					return true;
				case ScannerType.ZebRevoZed:
				case ScannerType.ZebRevo:
				case ScannerType.ZebRevoZedXl:
				case ScannerType.ZebRevoXl:
					// Revo models are offset only in Z. Models with a camera use the slightly
					// larger drop.
					leverArms = new GeoXYZDataPoint(0.0,
													0.0,
													mountDetails.ScannerType == ScannerType.ZebRevo ||
													mountDetails.ScannerType == ScannerType.ZebRevoXl
														? -s_RevoNoCameraZOffset
														: -s_RevoWithCameraZOffset);
					leverArmsApplier = ApplyLeverArmsWithoutTilt;
					return true;
				default:
					errorMessage = "Unknown scanner type.";
					return false;
			}
		}

		public static bool ApplyLeverArmsWithTilt(XYZRPHPoint originalPoint,
												  GeoXYZDataPoint leverArms,
												  out XYZRPHPoint offsetPoint,
												  out string errorMessage)
		{
			// The quaternion is made from roll, pitch and heading.
			var scannerQuaternion = default(System.Numerics.Quaternion);
			QuaternionConversions.QuaternionFromRPH(originalPoint.Roll,
													originalPoint.Pitch,
													originalPoint.Heading,
													out scannerQuaternion);

			// Quaternion multiplication does not commute, so swapping these operands changes the
			// rotated lever arm.
			var quaternionReferenceToScanner = scannerQuaternion * RevoTrajectoryRPHPoint.HorizonRotation;

			if (!QuaternionLeverArms.RotateAndApplyLeverArms(originalPoint.XYZ,
															 leverArms,
															 quaternionReferenceToScanner,
															 out var offsetXyz,
															 out errorMessage))
			{
				offsetPoint = null;
				return false;
			}

			// The output attitude is converted to the Horizon convention so it matches the
			// rotation used above.
			RevoTrajectoryRPHPoint.HorizonRPHFromRevoRPH(originalPoint.Roll,
														 originalPoint.Pitch,
														 originalPoint.Heading,
														 out var roll,
														 out var pitch,
														 out var heading);
			offsetPoint = new XYZRPHPoint(offsetXyz.X, offsetXyz.Y, offsetXyz.Z, roll, pitch, heading);
			return true;
		}

		public static bool ApplyLeverArmsWithoutTilt(XYZRPHPoint originalPoint,
													 GeoXYZDataPoint leverArms,
													 out XYZRPHPoint offsetPoint,
													 out string errorMessage)
		{
			var scannerQuaternion = default(System.Numerics.Quaternion);
			QuaternionConversions.QuaternionFromRPH(originalPoint.Roll,
													originalPoint.Pitch,
													originalPoint.Heading,
													out scannerQuaternion);

			if (!QuaternionLeverArms.RotateAndApplyLeverArms(originalPoint.XYZ,
															 leverArms,
															 scannerQuaternion,
															 out var offsetXyz,
															 out errorMessage))
			{
				offsetPoint = null;
				return false;
			}

			// Without tilt, the attitude passes through unchanged and only the position moves.
			offsetPoint = new XYZRPHPoint(offsetXyz.X,
										  offsetXyz.Y,
										  offsetXyz.Z,
										  originalPoint.Roll,
										  originalPoint.Pitch,
										  originalPoint.Heading);
			return true;
		}

		#endregion
	}
}
