using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MathNet.Numerics;
using GarviTor.Spatial.Transformations;

namespace GarviTor.Spatial.PointMatching
{
	public class PointMatching
	{
		public enum DistanceTypes
		{
			[Description("3D")]
			ThreeD = 0,

			[Description("2D")]
			TwoD = 1
		}

		public static uint DefaultMinimumControlPoints { get { return 4; } }

		// Local control point sets
		private IList<GeoXYZDataPoint> m_ReferenceControlPoints;
		private IList<GeoXYZDataPoint> m_ComparisonControlPoints;

		// Indices of control points that we are working with
		private IList<int> m_ReferenceControlPointIndices;
		private IList<int> m_ComparisonControlPointIndices;

		// Bool to determine if automated control point detection is applied
		private readonly uint m_MinimumControlPoints;
		private readonly uint? m_ExpectedControlPoints;

		// Distance type to use in iteration calculation
		private readonly DistanceTypes m_DistanceType;

		public PointMatching(IList<GeoXYZDataPoint> referenceControlPoints, IList<GeoXYZDataPoint> comparisonControlPoints, uint minimumControlPoints, uint? expectedControlPoints, DistanceTypes distanceType = DistanceTypes.ThreeD)
		{
			// The inputs are copied, so the removals during matching change only these lists and
			// never the caller's.
			m_ReferenceControlPoints = new List<GeoXYZDataPoint>(referenceControlPoints);
			m_ComparisonControlPoints = new List<GeoXYZDataPoint>(comparisonControlPoints);
			m_MinimumControlPoints = minimumControlPoints;
			m_ExpectedControlPoints = expectedControlPoints;
			m_DistanceType = distanceType;
		}

		/// <summary>
		/// This algorithm matches two point sets based on distances between points.
		/// </summary>
		/// <param name="firstMatchingCountReferenceControlPoints">
		///		If "expectedControlPoints" is set and a matching set of that size is 
		///		found this is the set that has produced that count
		/// </param>
		/// <param name="firstMatchingCountComparisonControlPoints">
		///		If "expectedControlPoints" is set and a matching set of that size is 
		///		found this is the set that has produced that count
		/// </param>
		/// <param name="firstMatchingCountReferenceControlPointIndices">
		///		If "expectedControlPoints" is set and a matching set of that size is 
		///		found this is the set that has produced that count. This is the index
		///		list of the used control points.
		/// </param>
		/// <param name="firstMatchingCountComparisonControlPointIndices">
		///		If "expectedControlPoints" is set and a matching set of that size is 
		///		found this is the set that has produced that count. This is the index
		///		list of the used control points.
		/// </param>
		/// <returns></returns>
		public bool MatchPoints(
			out IList<GeoXYZDataPoint> matchedReferenceControlPoints,
			out IList<GeoXYZDataPoint> matchedComparisonControlPoints,
			out IList<GeoXYZDataPoint> firstMatchingCountReferenceControlPoints,
			out IList<GeoXYZDataPoint> firstMatchingCountComparisonControlPoints,
			out IList<int> referenceControlPointIndices,
			out IList<int> comparisonControlPointIndices,
			out IList<int> firstMatchingCountReferenceControlPointIndices,
			out IList<int> firstMatchingCountComparisonControlPointIndices,
			out string errorMessage)
		{
			matchedReferenceControlPoints = null;
			matchedComparisonControlPoints = null;
			firstMatchingCountReferenceControlPoints = null;
			firstMatchingCountComparisonControlPoints = null;
			referenceControlPointIndices = null;
			comparisonControlPointIndices = null;
			firstMatchingCountReferenceControlPointIndices = null;
			firstMatchingCountComparisonControlPointIndices = null;
			errorMessage = "";

			m_ReferenceControlPointIndices = Enumerable.Range(0, m_ReferenceControlPoints.Count()).ToList();
			m_ComparisonControlPointIndices = Enumerable.Range(0, m_ComparisonControlPoints.Count()).ToList();

			double[,] referenceControlPointDistances = DistancesBetweenPoints(m_ReferenceControlPoints);
			double[,] comparisonControlPointDistances = DistancesBetweenPoints(m_ComparisonControlPoints);

			bool matchCountFound = false;
			while (!matchCountFound)
			{
				int numberOfReferenceCps = referenceControlPointDistances.GetLength(0);
				int numberOfReferenceCpDistances = referenceControlPointDistances.GetLength(1);
				int numberOfComparisonCps = comparisonControlPointDistances.GetLength(0);
				int numberOfComparisonCpDistances = comparisonControlPointDistances.GetLength(1);

				// Holds every reference distance against every comparison distance. Size is about
				// R²·C² entries, so memory grows quickly with the point count.
				double[,,,] dataSum = new double[numberOfReferenceCps, numberOfComparisonCps, numberOfReferenceCpDistances, numberOfComparisonCpDistances];
				for (int r = 0; r < numberOfReferenceCps; r++)
					for (int c = 0; c < numberOfComparisonCps; c++)
						for (int rDist = 0; rDist < numberOfReferenceCpDistances; rDist++)
							for (int cDist = 0; cDist < numberOfComparisonCpDistances; cDist++)
							{
								// This equals the absolute difference |a - b|.
								double sumtemp = Math.Sqrt(Math.Pow(referenceControlPointDistances[r, rDist] - comparisonControlPointDistances[c, cDist], 2));
								dataSum[r, c, rDist, cDist] = sumtemp;
							}

				BlockMinimumInfo[,,] cpDist = new BlockMinimumInfo[numberOfReferenceCps, numberOfReferenceCpDistances, 2];
				for (int rCp = 0; rCp < numberOfReferenceCps; rCp++)
					for (int rCpDist = 0; rCpDist < numberOfReferenceCpDistances; rCpDist++)
					{
						double minimumResult = double.MaxValue;
						for (int cCp = 0; cCp < numberOfComparisonCps; cCp++)
							for (int cCpDist = 0; cCpDist < numberOfComparisonCpDistances; cCpDist++)
							{
								double testminimumResult = dataSum[rCp, cCp, rCpDist, cCpDist];
								if (testminimumResult < minimumResult)
								{
									minimumResult = testminimumResult;
									// Slot 0 holds the first strict minimum. Slot 1 is only set on
									// an exact tie, so it may stay null or be left over from an
									// earlier, larger minimum.
									cpDist[rCp, rCpDist, 0] = new BlockMinimumInfo(cCp, cCpDist, testminimumResult);
								}
								else if (testminimumResult == minimumResult)
									cpDist[rCp, rCpDist, 1] = new BlockMinimumInfo(cCp, cCpDist, testminimumResult);
							}
					}

				// its a normal match if counts are the same. otherwise, enter the reduce stage. 
				if (numberOfReferenceCps == numberOfComparisonCps)
				{
					// check if the matching count with threshold is same to its available control point count.
					if (m_ExpectedControlPoints.HasValue)
					{
						// Records the first equal-size set at or below the expected count. Later
						// passes never overwrite it.
						var hasValue = (long)numberOfReferenceCps <= m_ExpectedControlPoints;
						if (hasValue && firstMatchingCountReferenceControlPoints == null)
						{
							firstMatchingCountReferenceControlPoints = new List<GeoXYZDataPoint>(m_ReferenceControlPoints);
							firstMatchingCountComparisonControlPoints = new List<GeoXYZDataPoint>(m_ComparisonControlPoints);
							firstMatchingCountReferenceControlPointIndices = new List<int>(m_ReferenceControlPointIndices);
							firstMatchingCountComparisonControlPointIndices = new List<int>(m_ComparisonControlPointIndices);
						}
					}

					// find controls point that has max count of the minimum matches
					int[] cpMinMatches = CalculateControlPointMinMatches(cpDist, numberOfReferenceCps, numberOfReferenceCpDistances, numberOfComparisonCps);
					// Each comparison point must be counted the greatest possible number of times
					// before the loop stops.
					if (cpMinMatches.All(x=> x == numberOfReferenceCpDistances + numberOfComparisonCpDistances))
					{
						// when all the points are the best matches of at least one of its distances vectors, match it and exit the loop. Otherwise, remove the control point and do it again. 
						matchCountFound = true;
						SetComparisonCpOrderToMatchReference(cpDist, numberOfComparisonCps);
					}
					else
					{
						int minimumMatchesValue = cpMinMatches.Min();
						// The next section of code check if it's sensible to remove the ref or the comparison control points and adjust the array accordingly. 
						// Remove the comparison control points if the minimum value in the array matchTest is unique, or zero
						if (minimumMatchesValue == 0 || cpMinMatches.Count(x => x == minimumMatchesValue) == 1)
						{
							if (!RemoveIncorrectComparisonCps(cpMinMatches, out errorMessage))
								return false;
							comparisonControlPointDistances = DistancesBetweenPoints(m_ComparisonControlPoints);
						}

						// This runs even when comparison points were just removed, so one pass can
						// shrink both sets.
						if (!RemoveIncorrectReferenceCp(cpDist, numberOfReferenceCps, numberOfReferenceCpDistances, out errorMessage))
							return false;
						referenceControlPointDistances = DistancesBetweenPoints(m_ReferenceControlPoints);
					}
				}
				else if (numberOfReferenceCps > numberOfComparisonCps)
				{
					// If the reference array is bigger, we need to remove some of the reference control points. 
					if (!RemoveIncorrectReferenceCp(cpDist, numberOfReferenceCps, numberOfReferenceCpDistances, out errorMessage))
						return false;
					referenceControlPointDistances = DistancesBetweenPoints(m_ReferenceControlPoints);
				}
				else
				{
					// otherwise, remove the comparison control points. 
					int[] cpMinMatches = CalculateControlPointMinMatches(cpDist, numberOfReferenceCps, numberOfReferenceCpDistances, numberOfComparisonCps);
					int minimumMatchesValue = cpMinMatches.Min();

					// The next section of code check if it's sensible to remove the ref or the comparison control points and adjust the array accordingly. 
					// Remove the comparison control points if the minimum value in the array matchTest is unique,or zero and the number of points with the minimum matches exceeds the difference between the number of control points.
					if (minimumMatchesValue != 0 && cpMinMatches.Count( x=>x == minimumMatchesValue) > numberOfComparisonCps - numberOfReferenceCps)
					{
						if (!RemoveIncorrectReferenceCp(cpDist, numberOfReferenceCps, numberOfReferenceCpDistances, out errorMessage))
							return false;
						referenceControlPointDistances = DistancesBetweenPoints(m_ReferenceControlPoints);
					}
					else
					{
						if(!RemoveIncorrectComparisonCps(cpMinMatches, out errorMessage))
							return false;
						comparisonControlPointDistances = DistancesBetweenPoints(m_ComparisonControlPoints);
					}
				}
			}

			// The comparison list is only reordered on success; the reference list keeps its input
			// order, minus the removed points.
			matchedReferenceControlPoints = m_ReferenceControlPoints;
			matchedComparisonControlPoints = m_ComparisonControlPoints;
			referenceControlPointIndices = m_ReferenceControlPointIndices;
			comparisonControlPointIndices = m_ComparisonControlPointIndices;
			return true;
		}

		private double[,] DistancesBetweenPoints(IList<GeoXYZDataPoint> points)
		{
			int numberOfControlPoints = points.Count();
			// Row i lists the distances to every other point, skipping the point itself, so there
			// are n-1 columns. Fewer than one point makes the size negative and throws.
			double[,] distances = new double[numberOfControlPoints, numberOfControlPoints - 1];

			for (int i = 0; i < numberOfControlPoints; i++)
			{
				GeoXYZDataPoint referencePoint = points[i];
				for ( int j = 0, k = 0; j < numberOfControlPoints; j++)
					if (i != j)
					{
						if (m_DistanceType == DistanceTypes.TwoD)
							distances[i, k++] = referencePoint.XYDistanceFrom(points[j]);
						else
							distances[i, k++] = referencePoint.DistanceFrom(points[j]);
					}
			}
			return distances;
		}

		private double[,] AnglesBetweenAllVectors(IList<GeoXYZDataPoint> points)
		{
			int numberOfControlPoints = points.Count();
			double[,] angles = new double[numberOfControlPoints, numberOfControlPoints - 1];

			for (int i = 0; i < numberOfControlPoints; i++)
				for (int j = 0, k = 0; j < numberOfControlPoints; j++)
					if (i != j)
						angles[i, k++] = points[i].AngleBetweenPoints(points[j]);

			return angles;
		}

		/// <summary>
		/// This function counts the number of time control points are the minimmum value in its rows and columns
		/// </summary>
		/// <param name="blockMinimums">The coordinates of the all point location minimimums</param>
		/// <param name="numberOfReferenceCps">The number of control points in the reference control points set</param>
		/// <param name="numberOfReferenceCpDistances">The number of distances in each reference control point</param>
		/// <param name="numberOfComparisonStatics">The number of control points in the comparison control points set</param>
		private int[] CalculateControlPointMinMatches(BlockMinimumInfo[,,] blockMinimums, int numberOfReferenceCps, int numberOfReferenceCpDistances, int numberOfComparisonStatics)
		{
			// store the number of the matched points in each control points. 
			int[] aMinimumMatchCount = new int[numberOfComparisonStatics];
			for (int i = 0; i < numberOfReferenceCps; i++)
				for (int j = 0; j < numberOfReferenceCpDistances; j++)
				{
					// this part tries to find how many time control points are the minimmum value in the array dataSum
					aMinimumMatchCount[blockMinimums[i, j, 0].ReferenceIndex]++; 
					// Reads slot 1, which is null unless there was a tie, so without a tie this
					// throws NullReferenceException.
					aMinimumMatchCount[blockMinimums[i, j, 1].ReferenceIndex]++;
				}
			return aMinimumMatchCount;
		}

		/// <summary>
		/// After trying to find the matching control points, this section of code will remove the 
		/// erroneous reference control point which has the maximum number of distance in which 
		/// the value was maxed. DataSum contains the sum of the distances between the real point and
		/// the matrix.
		/// </summary>
		/// <param name="blockMinimums">The coordinates of the all point location minimimums</param>
		/// <param name="numberOfReferenceCps">The number of control points in the reference control points set</param>
		/// <param name="numberOfReferenceCpDistances">The number of distances in each reference control point</param>
		private bool RemoveIncorrectReferenceCp(
			BlockMinimumInfo[,,] blockMinimums,
			int numberOfReferenceCps,
			int numberOfReferenceCpDistances,
			out string errorMessage)
		{
			errorMessage = "";

			// store the number of the reference control points has the maximum minimmum values
			int[] aMaximumMatchCount = new int[numberOfReferenceCps]; 
			for (int j = 0; j < numberOfReferenceCpDistances; j++)
			{
				// if the minimum values of points control points are maximum values, the count of the matched control points will be increased
				double lMaxValue = double.MinValue;
				int lMaxIndex = -1;
				for (int i = 0; i < numberOfReferenceCps; i++)
					if (blockMinimums[i, j, 0].BlockMinimum > lMaxValue)
					{
						lMaxValue = blockMinimums[i, j, 0].BlockMinimum;
						lMaxIndex = i;
					}
				// lMaxIndex stays -1 only when there are no reference points, which makes this
				// index throw.
				aMaximumMatchCount[lMaxIndex]++;
			}

			// find the array of matched count
			int maxMatchedValue = aMaximumMatchCount.Max(); 
			// remove control point that has the highest matched count
			for (int i = aMaximumMatchCount.Length - 1; i >= 0; i--)
				if (aMaximumMatchCount[i] == maxMatchedValue)
				{
					m_ReferenceControlPoints.RemoveAt(i);
					m_ReferenceControlPointIndices.RemoveAt(i);
				}

			// Check if there is not enough control points in the list for re-matching
			if (m_ReferenceControlPoints.Count < m_MinimumControlPoints)
			{
				errorMessage = "Too few control points in the reference data set - cannot process.";
				return false;
			}

			return true;
		}

		private bool RemoveIncorrectComparisonCps(int[] cpMinMatches, out string errorMessage)
		{
			errorMessage = "";
			int minMatchedValue = cpMinMatches.Min();
			// All points tied for the lowest count are removed in one pass.
			for (int i = cpMinMatches.Length - 1; i >= 0; i--)
				if (cpMinMatches[i] == minMatchedValue) 
				{
					m_ComparisonControlPoints.RemoveAt(i);
					m_ComparisonControlPointIndices.RemoveAt(i);
				}

			// Check if there is not enough control points in the list for re-matching
			if (m_ComparisonControlPoints.Count < m_MinimumControlPoints)
			{
				errorMessage = "Too few control points in the comparison data set - cannot process.";
				return false;
			}

			return true;
		}

		private void SetComparisonCpOrderToMatchReference(
			BlockMinimumInfo[,,] blockMinimums,
			int numberOfComparisonCps)
		{
			int numberOfReferenceCpDistances = blockMinimums.GetLength(1);

			// store the tested the references control points while checking data with the comparison control points
			Dictionary<int, int> testedReferenceCp = new Dictionary<int, int>();
			
			for (int j = 0; j < numberOfReferenceCpDistances; j++)
				for (int i = 0; i < blockMinimums.GetLength(2); i ++)
				{
					// Only reference point 0's matches are used to build the comparison order.
					int referenceId = blockMinimums[0, j, i].ReferenceIndex;
					if (testedReferenceCp.ContainsKey(referenceId))
						testedReferenceCp[referenceId]++;
					else
						testedReferenceCp.Add(referenceId, 1);
				}

			// find the list of sorted comparison control points that each of them best matches the first reference control point
			int[] sortedComparisionCpOrderList = new int[numberOfComparisonCps]; 
			// set the most value of comparison control points has the same id as  
			int p = 1;
			foreach (var entry in testedReferenceCp)
				if (entry.Value > 1)
					sortedComparisionCpOrderList[0] = entry.Key;
				else
					sortedComparisionCpOrderList[p++] = entry.Key;

			
			// order the static cps and list list 
			m_ComparisonControlPoints = sortedComparisionCpOrderList.Select(x => m_ComparisonControlPoints[x]).ToList();
			m_ComparisonControlPointIndices = sortedComparisionCpOrderList.Select(x => m_ComparisonControlPointIndices[x]).ToList();
		}

		public static double[] AnglesBetweenPoints(IList<GeoXYZDataPoint> points)
		{
			int numberOfPoints = points.Count;
			double[] angleArray = new double[numberOfPoints - 1];
			double e1 = points[0].X, n1 = points[0].Y;

			for (int n = 1; n < numberOfPoints; n++)
			{
				double deltaE = points[n].X - e1;
				double deltaN = points[n].Y - n1;
				// Atan2(dE, dN) gives a bearing clockwise from north. Example: dE=1, dN=0 gives
				// 90.
				double tempang = Trig.RadianToDegree(Math.Atan2(deltaE, deltaN));
				if (tempang < 0)
					tempang += 360;
				angleArray[n - 1] = tempang;
			}
			return angleArray;
		}
	}
}
