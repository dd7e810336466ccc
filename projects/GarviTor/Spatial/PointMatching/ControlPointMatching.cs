/*
 * Pairs up two sets of 3D control points by comparing each point's distances to the other points
 * in its own set. MatchPoints repeats a loop: build a reference-by-comparison fitness matrix, drop
 * points that fit nothing, then drop the unassigned point whose best fit is poorest. It stops once
 * both sets are the same size and the Minimiser assignment has no gaps and no missing distances.
 * Each point list has a parallel list of original input indices, and both are shrunk together as
 * shared state used by every helper. On failure, a best-effort assignment is still built for the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GarviTor.Spatial.PointMatching
{
	/// <summary>
	/// Each instance holds mutable matching state, so one MatchPoints run per instance is assumed
	/// by the index lists it rebuilds.
	/// </summary>
	public class ControlPointMatching
	{
		private readonly uint	m_MinimumControlPoints	= 4;			// minimum number of matching points needed
		private readonly double	m_MaxMatchingDistance	= 0.1;			// maximum residual as proportion of range to be accepted
		/// <summary>
		/// When null, no snapshot of the first equal-sized sets is taken.
		/// </summary>
		private readonly uint?	m_ExpectedControlPoints;

		/// <summary>
		/// Working copies that shrink as points are dropped; matrix rows follow the reference list
		/// and columns follow the comparison list.
		/// </summary>
		private IList<GeoXYZDataPoint>	m_ReferenceControlPoints;
		private IList<GeoXYZDataPoint>	m_ComparisonControlPoints;

		/// <summary>
		/// Lower values are treated as better fits, and double.MaxValue marks a pair with no usable
		/// fit; it is rebuilt on every loop pass, so it only matches the lists right after
		/// CalculateBestFits.
		/// </summary>
		private double[,]				m_BestFits;
		private int[,]					m_NumberOfNullDistanceMatches;

		/// <summary>
		/// Entry k holds the original input position of the point now at position k, so every point
		/// removal must remove the same position here.
		/// </summary>
		private IList<int> m_ReferenceControlPointIndices;
		private IList<int> m_ComparisonControlPointIndices;

		private IList<PointMatchWithFitness> m_Matches;

		public ControlPointMatching(IEnumerable<GeoXYZDataPoint> referencePoints, IEnumerable<GeoXYZDataPoint> comparisonPoints, uint minimumControlPoints, double matchThreshold, uint? expectedControlPoints)
		{
			// ToList gives the class its own lists, so removals never touch the caller's
			// sequences.
			m_ReferenceControlPoints	= referencePoints.ToList();
			m_ComparisonControlPoints	= comparisonPoints.ToList();
			m_MinimumControlPoints		= minimumControlPoints;
			m_MaxMatchingDistance		= matchThreshold;
			m_ExpectedControlPoints		= expectedControlPoints;
		}

		public bool MatchPoints( CancellationToken				cancellationToken,
								 out IList<GeoXYZDataPoint>		matchedReferenceControlPoints,	out IList<GeoXYZDataPoint>	matchedComparisonControlPoints,
								 out IList<GeoXYZDataPoint>		firstMatchingCountReferenceControlPoints, 
								 out IList<GeoXYZDataPoint>		firstMatchingCountComparisonControlPoints, 
								 out IList<int>					referenceControlPointIndices,	out IList<int>				comparisonControlPointIndices,
								 out IList<int>					firstMatchingCountReferenceControlPointIndices, 
								 out IList<int>					firstMatchingCountComparisonControlPointIndices, 
								 out string						errorMessage)
		{
			// These outputs alias the live lists, so later removals show through to the caller;
			// only the comparison outputs are replaced with reordered lists at the end.
			matchedReferenceControlPoints			= m_ReferenceControlPoints;
			matchedComparisonControlPoints			= m_ComparisonControlPoints;
			firstMatchingCountReferenceControlPoints= null;
			firstMatchingCountComparisonControlPoints= null;
			firstMatchingCountReferenceControlPointIndices = null;
			firstMatchingCountComparisonControlPointIndices = null;
			errorMessage							= "";

			// Indices are reset here rather than in the constructor, so they always start as
			// 0..n-1 for the current lists.
			m_ReferenceControlPointIndices			= Enumerable.Range(0, m_ReferenceControlPoints.Count).ToList();
			m_ComparisonControlPointIndices			= Enumerable.Range(0, m_ComparisonControlPoints.Count).ToList();
			
			// Same aliasing as above: the reference index output keeps shrinking with
			// m_ReferenceControlPointIndices.
			referenceControlPointIndices			= m_ReferenceControlPointIndices;
			comparisonControlPointIndices			= m_ComparisonControlPointIndices;


			var	isMatchCompleted	= false;
			// Each pass removes at most one batch of points and then recomputes all fits, because
			// every removal changes the distance sets of the remaining points.
			while (!isMatchCompleted && !cancellationToken.IsCancellationRequested)
			{
				// On cancellation this can return with m_BestFits stale or half filled, so the
				// token is checked before the matrix is used.
				CalculateBestFits(cancellationToken);

				if (cancellationToken.IsCancellationRequested)
					break;

				bool	pointsWereRemoved;
				if (!RemovePointsWithNoMatches(out pointsWereRemoved, out errorMessage, cancellationToken))
				{
					// The error from the removal step is kept unless the best-effort assignment
					// itself fails, which in the shown code only happens on cancellation.
					if (!PreparePointsForExit(ref comparisonControlPointIndices, ref matchedComparisonControlPoints, out string getControlPointsError, cancellationToken))			
						errorMessage = getControlPointsError;
				
					return false;
				}

				// The best-fit removal only runs on passes where no empty row or column was found.
				if (!pointsWereRemoved)
				{
					if (!RemovePointsWithLowestProbabiltyBestFit(out pointsWereRemoved, out errorMessage, cancellationToken))
					{
						if (!PreparePointsForExit(ref comparisonControlPointIndices, ref matchedComparisonControlPoints, out string getControlPointsError, cancellationToken))
							errorMessage	= getControlPointsError;
						
						return false;
					}

					// Reaching here means neither removal step found anything to drop on this
					// pass.
					if (!pointsWereRemoved)
					{
						// The control points are now the same size, so we hopefully have a
						// matching apart from a couple of outliers
						if (m_ComparisonControlPoints.Count == m_ReferenceControlPoints.Count)
						{
							if (m_ExpectedControlPoints != null)
							{
								// Only the first pass where the set size is at or below the
								// expected count is captured; later, smaller sets leave the
								// snapshot untouched.
								if (m_ReferenceControlPoints.Count <= m_ExpectedControlPoints
									&& firstMatchingCountReferenceControlPoints == null)
								{
									firstMatchingCountReferenceControlPoints		= new List<GeoXYZDataPoint>(m_ReferenceControlPoints);
									firstMatchingCountComparisonControlPoints		= new List<GeoXYZDataPoint>(m_ComparisonControlPoints);

									firstMatchingCountReferenceControlPointIndices	= new List<int>(m_ReferenceControlPointIndices);
									firstMatchingCountComparisonControlPointIndices	= new List<int>(m_ComparisonControlPointIndices);
								}
							}

							// A fresh Minimiser runs on the current matrix, which matches the
							// current lists because nothing was removed on this pass.
							var minimiser	= new Minimiser(m_BestFits);

							// The null check runs first and || short-circuits, so
							// CheckForUnmatchedDistances never sees a null block.
							if (minimiser.Results.Where(x=> x == null).Count() > 0 || CheckForUnmatchedDistances(minimiser.Results))
							{
								if (!RemoveComparisonPoint(out errorMessage))
								{
									if (!PreparePointsForExit(ref comparisonControlPointIndices, ref matchedComparisonControlPoints, out string getControlPointsError, cancellationToken))
										errorMessage = getControlPointsError;
									
									return false;
								}
							}
							else
							{
								// Finished comparing the values, we should have a perfect link
								SetPoints(minimiser.Results);
								// The comparison outputs follow the order of the non-null
								// Minimiser results, while the reference outputs keep their list
								// order.
								MatchTheCPOrders(minimiser.Results, out comparisonControlPointIndices, out matchedComparisonControlPoints);

								isMatchCompleted	= true;
							}

						}
						else
						{
							// Reached when no point could be removed but the two sets still differ
							// in size.
							throw new Exception("Control point matching failed unexpectedly");
						}
					}
				}
			}

			// Cancellation during any pass ends the loop and overrides a completed match, so a
			// cancelled call always returns false.
			if (cancellationToken.IsCancellationRequested)
			{
				errorMessage	= "Matching has been cancelled";
				return false;
			}

			return true;
		}

		private void RemovePoint(int index, IList<GeoXYZDataPoint> pointList)
		{
			pointList.RemoveAt(index);
		}

		/// <summary>
		/// Removing from the highest index down keeps the lower indices valid; for {1,3} on five
		/// items, item 3 goes first and then item 1.
		/// </summary>
		private void RemovePoints(IEnumerable<int> indices, IList<GeoXYZDataPoint> pointList)
		{
			foreach (var index in indices.OrderByDescending(x => x))
			{
				pointList.RemoveAt(index);
			}
		}

		/// <summary>
		/// Returns false only when a removal leaves a set below the minimum; werePointsRemoved
		/// reports whether either set shrank.
		/// </summary>
		private bool RemovePointsWithNoMatches(out bool werePointsRemoved, out string errorMessage, CancellationToken cancellationToken)
		{
			werePointsRemoved	= false;

			if (RemoveReferencePointsWithNoMatches())
			{
				if (!CheckValidNumberOfPoints(m_ReferenceControlPoints))
				{
					errorMessage = "Too few reference control points - No matches found.";
					return false;
				}

				werePointsRemoved	= true;
			}

			// Comparison columns are still valid after reference rows are removed, because the
			// comparison list has not yet changed and the matrix is read by column.
			if (RemoveComparisonPointsWithNoMatches())
			{
				if (!CheckValidNumberOfPoints(m_ComparisonControlPoints))
				{
					errorMessage = "Too few control points in the comparison set - No matches found.";
					return false;
				}
				
				werePointsRemoved	= true;
			}

			errorMessage			= string.Empty;
			return true;
		}

		private bool RemoveReferencePointsWithNoMatches()
		{
			var	indicesToRemove		= new List<int>();
			
			// A row is dropped only when every column is double.MaxValue; a matrix with no columns
			// therefore marks every row.
			for (var rowIndex = 0; rowIndex < m_BestFits.GetLength(0); rowIndex++)
			{
				var allDistancesMax		= true;

				for (var columnIndex = 0; columnIndex < m_BestFits.GetLength(1); columnIndex++)
				{
					if (m_BestFits[rowIndex, columnIndex] != double.MaxValue)
						allDistancesMax	= false;
				}

				if (allDistancesMax)
					indicesToRemove.Add(rowIndex);
			}

			if (indicesToRemove.Count() > 0)
			{
				RemovePoints(indicesToRemove, m_ReferenceControlPoints);
				// Removes the same positions from the index list in descending order, keeping it
				// parallel with m_ReferenceControlPoints.
				indicesToRemove.OrderByDescending(x => x).ToList().ForEach(x => m_ReferenceControlPointIndices.RemoveAt(x));
				return true;
			}

			return false;
		}

		private bool RemoveComparisonPointsWithNoMatches()
		{
			var indicesToRemove		= new List<int>();
			
			for (var columnIndex = 0; columnIndex < m_BestFits.GetLength(1); columnIndex++)
			{
				var allDistancesMax		= true;

				for (var rowIndex = 0; rowIndex < m_BestFits.GetLength(0); rowIndex++)
				{
					if (m_BestFits[rowIndex, columnIndex] != double.MaxValue)
						allDistancesMax	= false;
				}

				if (allDistancesMax)
					indicesToRemove.Add(columnIndex);
			}

			if (indicesToRemove.Count() > 0)
			{
				RemovePoints(indicesToRemove, m_ComparisonControlPoints);
				indicesToRemove.OrderByDescending(x => x).ToList().ForEach(x => m_ComparisonControlPointIndices.RemoveAt(x));
				return true;
			}

			return false;
		}

		private bool RemovePointsWithLowestProbabiltyBestFit(out bool werePointsRemoved, out string errorMessage, CancellationToken cancellationToken)
		{
			werePointsRemoved			= false;

			// Finds the points the Minimiser left out of its assignment; -1 indices in a result
			// are ignored.
			var minimiser				= new Minimiser(m_BestFits);
			IList<int>	matchedComparisonIndices;
			IList<int>	matchedReferenceIndices;
			GetMatchedIndices(minimiser.Results, out matchedComparisonIndices, out matchedReferenceIndices);

			IList<int>	unMatchedComparisonIndices;
			var	anyUnMatchedComparisonPoints	= GetUnMatchedIndices(m_ComparisonControlPoints, matchedComparisonIndices, out unMatchedComparisonIndices);

			IList<int>	unMatchedReferenceIndices;
			var	anyUnMatchedReferencePoints		= GetUnMatchedIndices(m_ReferenceControlPoints, matchedReferenceIndices, out unMatchedReferenceIndices);

			// When both sides have unmatched points, only the larger set is trimmed; on equal
			// sizes the reference side is chosen.
			if (anyUnMatchedComparisonPoints && anyUnMatchedReferencePoints)
			{
				if (m_ComparisonControlPoints.Count() > m_ReferenceControlPoints.Count())
				{
					anyUnMatchedComparisonPoints	= true;
					anyUnMatchedReferencePoints		= false;
				}
				else
				{
					anyUnMatchedReferencePoints		= true;
					anyUnMatchedComparisonPoints	= false;
				}
			}

			if (anyUnMatchedComparisonPoints)
			{
				int	indexForMinima;
				// The chosen point is the unassigned one whose best fit is largest. For row minima
				// of 0.2 and 0.7, the second point is removed.
				FindComparisonPointWithWorstBestMatch(unMatchedComparisonIndices, out indexForMinima);
				
				if (!RemoveComparisonPoint(indexForMinima, out errorMessage))
					return false;

				werePointsRemoved		= true;
			}
			else if (anyUnMatchedReferencePoints)
			{
				int	indexForMinima;
				FindReferencePointWithWorstBestMatch(unMatchedReferenceIndices, out indexForMinima);
				
				if (!RemoveReferencePoint(indexForMinima, out errorMessage))
					return false;

				werePointsRemoved		= true;
			}

			errorMessage		= string.Empty;
			return true;
		}

		private bool CheckValidNumberOfPoints(IList<GeoXYZDataPoint> points)
		{
			// The unsigned minimum is compared against the current count.
			return points.Count() >= m_MinimumControlPoints;
		}

		private void CalculateBestFits(CancellationToken cancellationToken)
		{
			var	referenceCPDistances	= DistancesBetweenPoints(m_ReferenceControlPoints, cancellationToken);
			if (cancellationToken.IsCancellationRequested)
				return;
			var	comparisonCPDistances	= DistancesBetweenPoints(m_ComparisonControlPoints, cancellationToken);
			if (cancellationToken.IsCancellationRequested)
				return;

			// Rows are reference points and columns are comparison points, both sized to the
			// current lists.
			m_BestFits		= new double[referenceCPDistances.Count(), comparisonCPDistances.Count()];
			m_NumberOfNullDistanceMatches				= new int[referenceCPDistances.Count(), comparisonCPDistances.Count()];

			for (int r = 0; r < referenceCPDistances.Count(); r++)
			{
				for (int c = 0; c < comparisonCPDistances.Count(); c++)
				{
					if (cancellationToken.IsCancellationRequested)
						return;

					// Both the fitness and the count of unmatched distances for the pair are kept;
					// the count is used later by CheckForUnmatchedDistances.
					var fitness		= referenceCPDistances[r].CalculateFitnessValue(comparisonCPDistances[c]);
					m_BestFits[r, c] = fitness.Fitness;
					m_NumberOfNullDistanceMatches[r, c]	= fitness.NumberOfNoMatches;
				}
			}
		}

		private double FindBestReferencePointFitnessValue(int referencePointIndex)
		{
			// Starts at double.MaxValue, so a row that is all MaxValue, or a matrix with no
			// columns, returns MaxValue.
			var minimumFitnessValue				= double.MaxValue;

			for (var	columnIndex = 0;
						columnIndex < m_BestFits.GetLength(1);
						columnIndex++)
			{
				if (m_BestFits[referencePointIndex, columnIndex] < minimumFitnessValue)
					minimumFitnessValue			= m_BestFits[referencePointIndex, columnIndex];
			}

			return minimumFitnessValue;
		}

		/// <summary>
		/// Starting from double.MinValue lets even a MaxValue row be chosen; ties keep the first
		/// index, and -1 with false comes back only for an empty list.
		/// </summary>
		private bool FindReferencePointWithWorstBestMatch(IList<int> indicesToCheck, out int referencePointIndex)
		{
			referencePointIndex			= -1;
			var maxFitnessValue			= double.MinValue;

			foreach (var currentIndex in indicesToCheck)
			{
				var bestFitnessValue	= FindBestReferencePointFitnessValue(currentIndex);
				
				if (bestFitnessValue > maxFitnessValue)
				{
					maxFitnessValue		= bestFitnessValue;
					referencePointIndex	= currentIndex;
				}
			}

			return (referencePointIndex > -1);
		}

		/// <summary>
		/// Same search over every reference row, used when no candidate list is given.
		/// </summary>
		private bool FindReferencePointWithWorstBestMatch(out int referencePointIndex)
		{
			referencePointIndex			= -1;
			var maxFitnessValue			= double.MinValue;

			for (var rowIndex = 0; rowIndex < m_BestFits.GetLength(0); rowIndex++)
			{
				var bestFitnessValue	= FindBestReferencePointFitnessValue(rowIndex);
				
				if (bestFitnessValue > maxFitnessValue)
				{
					maxFitnessValue		= bestFitnessValue;
					referencePointIndex	= rowIndex;
				}
			}

			return (referencePointIndex > -1);
		}

		private double FindBestComparisonPointFitnessValue(int comparisonPointIndex)
		{
			var minimumFitnessValue			= double.MaxValue;

			for (var	rowIndex = 0;
						rowIndex < m_BestFits.GetLength(0);
						rowIndex++)
			{
				if (m_BestFits[rowIndex, comparisonPointIndex] < minimumFitnessValue)
					minimumFitnessValue			= m_BestFits[rowIndex, comparisonPointIndex];
			}

			return minimumFitnessValue;
		}

		/// <summary>
		/// Column counterpart of the reference search: returns the listed comparison point whose
		/// best fit is largest.
		/// </summary>
		private bool FindComparisonPointWithWorstBestMatch(IList<int> indices, out int comparisonPointIndex)
		{
			comparisonPointIndex				= -1;
			var maxFitnessValue					= double.MinValue;

			foreach (var currentIndex in indices)
			{
				var bestFitnessValue = FindBestComparisonPointFitnessValue(currentIndex);

				if (bestFitnessValue > maxFitnessValue)
				{
					maxFitnessValue				= bestFitnessValue;
					comparisonPointIndex		= currentIndex;
				}
			}
			return (comparisonPointIndex > -1);
		}

		private bool FindComparisonPointWithWorstBestMatch(out int comparisonPointIndex)
		{
			comparisonPointIndex				= -1;
			var maxFitnessValue					= double.MinValue;

			for (var columnIndex = 0; columnIndex < m_BestFits.GetLength(1); columnIndex++)
			{
				var bestFitnessValue			= FindBestComparisonPointFitnessValue(columnIndex);

				if (bestFitnessValue > maxFitnessValue)
				{
					maxFitnessValue				= bestFitnessValue;
					comparisonPointIndex		= columnIndex;
				}
			}

			return (comparisonPointIndex > -1);
		}

		/// <summary>
		/// Clears the comparison outputs and then rebuilds them from a fresh assignment; if either
		/// set is empty they keep their current values.
		/// </summary>
		private bool PreparePointsForExit(ref IList<int> comparisonControlPointIndices, ref IList<GeoXYZDataPoint> matchedComparisonControlPoints, out string errorMessage, CancellationToken cancellationToken)
		{
			if (m_ReferenceControlPoints.Any() && m_ComparisonControlPoints.Any())
			{
				comparisonControlPointIndices	= null;
				matchedComparisonControlPoints	= null;

				CalculateBestFits(cancellationToken);

				if (cancellationToken.IsCancellationRequested)
				{
					errorMessage	= "Matching has been cancelled";
					return false;
				}

				var	minimiser		= new Minimiser(m_BestFits);
				SetPoints(minimiser.Results);
				MatchTheCPOrders(minimiser.Results, out comparisonControlPointIndices, out matchedComparisonControlPoints);
			}
			errorMessage	= string.Empty;
			return true;
		}

		/// <summary>
		/// Null blocks are skipped, so each stored match has real indices into the current lists
		/// together with its fitness.
		/// </summary>
		private void SetPoints(BlockMinimumInfo[] blocks)
		{
			m_Matches					= new List<PointMatchWithFitness>();
			foreach (var result in blocks.Where(x => x != null))
			{
				m_Matches.Add(new PointMatchWithFitness(m_ReferenceControlPoints[result.ReferenceIndex], m_ComparisonControlPoints[result.ComparisonIndex], m_BestFits[result.ReferenceIndex, result.ComparisonIndex]));
			}
		}

		/// <summary>
		/// Both outputs stay null when the Minimiser assigned nothing. Otherwise the indices are
		/// mapped back to original input positions through m_ComparisonControlPointIndices.
		/// </summary>
		private void MatchTheCPOrders(BlockMinimumInfo[] results, out IList<int> comparisonControlPointIndices, out IList<GeoXYZDataPoint> matchedComparisonControlPoints)
		{
			comparisonControlPointIndices			= null;
			matchedComparisonControlPoints			= null;

			var tmpIdx = new List<int>();
			foreach (var point in results.Where(x => x != null))
			{
				tmpIdx.Add(point.ComparisonIndex);
			}

			if (tmpIdx.Count > 0)
			{
				matchedComparisonControlPoints		= tmpIdx.Select(x => m_ComparisonControlPoints[x]).ToList();
				comparisonControlPointIndices		= tmpIdx.Select(x => m_ComparisonControlPointIndices[x]).ToList();
			}
		}

		/// <summary>
		/// Collects the reference and comparison indices from non-null results, leaving out any -1
		/// entries.
		/// </summary>
		private void GetMatchedIndices(BlockMinimumInfo[] matches, out IList<int> comparisonIndices, out IList<int> referenceIndices)
		{
			comparisonIndices						= new List<int>();
			referenceIndices						= new List<int>();

			foreach(var point in matches.Where(x => x != null))
			{
				if (point.ComparisonIndex != -1)
					comparisonIndices.Add(point.ComparisonIndex);

				if (point.ReferenceIndex != -1)
					referenceIndices.Add(point.ReferenceIndex);
			}
		}

		/// <summary>
		/// Walks the sorted matched indices alongside 0..n-1. For 5 points and matched {3,0,2}, it
		/// sorts to {0,2,3} and yields unmatched {1,4}; the pointer stays on the last match once it
		/// is reached.
		/// </summary>
		private bool GetUnMatchedIndices(IList<GeoXYZDataPoint> points, IList<int> matchedIndices, out IList<int> unmatchedIndices)
		{
			var	matched			= matchedIndices.OrderBy(x => x).ToArray();
			var	matchedIndex	= 0;
			unmatchedIndices	= new List<int>();

			for (var index = 0; index < points.Count(); index++)
			{
				if (matched[matchedIndex] == index)
				{
					if (matchedIndex < matched.Length - 1)
						matchedIndex++;
				}
				else
				{
					unmatchedIndices.Add(index);
				}
			}
			return unmatchedIndices.Count() > 0;
		}

		/// <summary>
		/// Records each assigned pair's count of unmatched distances against its reference row, and
		/// reports true if any assigned pair has at least one.
		/// </summary>
		private bool CheckForUnmatchedDistances(BlockMinimumInfo[] blocks)
		{
			var rowTotalNoNullValues					= new int[m_ReferenceControlPoints.Count()];

			foreach (var matrix in blocks)
				rowTotalNoNullValues[matrix.ReferenceIndex]	= m_NumberOfNullDistanceMatches[matrix.ReferenceIndex, matrix.ComparisonIndex];

			return rowTotalNoNullValues.Any(x => x > 0);
		}

		/// <summary>
		/// Removes a known position from both the point list and the parallel index list, then
		/// checks the minimum count.
		/// </summary>
		private bool RemoveComparisonPoint(int index, out string errorMessage)
		{
			RemovePoint(index, m_ComparisonControlPoints);
			m_ComparisonControlPointIndices.RemoveAt(index);
			
			if (!CheckValidNumberOfPoints(m_ComparisonControlPoints))
			{
				errorMessage = "Too few control points in the comparison scan - cannot process.";
				return false;
			}

			errorMessage = string.Empty;
			return true;
		}

		/// <summary>
		/// Picks the worst-fitting comparison column across the whole matrix, since this path has
		/// no candidate list.
		/// </summary>
		private bool RemoveComparisonPoint(out string errorMessage)
		{
			if (FindComparisonPointWithWorstBestMatch(out int indexForRemoval))
			{
				RemovePoint(indexForRemoval, m_ComparisonControlPoints);
				m_ComparisonControlPointIndices.RemoveAt(indexForRemoval);

				if (!CheckValidNumberOfPoints(m_ComparisonControlPoints))
				{
					errorMessage	= "Too few control points in the comparison scan - cannot process.";
					return false;
				}
			}
			else
			{
				errorMessage	= "Could not find comparison point to remove";
				return false;
			}

			errorMessage		= string.Empty;			
			return true;
		}

		private bool RemoveReferencePoint(int index, out string message)
		{
			RemovePoint(index, m_ReferenceControlPoints);
			m_ReferenceControlPointIndices.RemoveAt(index);

			if (!CheckValidNumberOfPoints(m_ReferenceControlPoints))
			{
				message = "Too few control points in the reference scan - cannot process.";
				return false;
			}
			message = string.Empty;
			return true;
		}

		private bool RemoveReferencePoint(out string message)
		{
			if (FindReferencePointWithWorstBestMatch(out int indexForRemoval))
			{
				RemovePoint(indexForRemoval, m_ReferenceControlPoints);
				m_ReferenceControlPointIndices.RemoveAt(indexForRemoval);

				if (!CheckValidNumberOfPoints(m_ReferenceControlPoints))
				{
					message		= "Too few control points in the reference scan - cannot process.";
					return false;
				}
			}
			else
			{
				message			= "Could not find reference point to remove";
				return false;
			}
			message				= string.Empty;
			return true;
		}

		/// <summary>
		/// Builds, for each point, its distances to every other point in the same set, giving n-1
		/// distances per point; returns null when cancelled.
		/// </summary>
		private List<PointDistances> DistancesBetweenPoints(IList<GeoXYZDataPoint> points, CancellationToken cancellationToken)
		{
			var pointCount				= points.Count();
			var pointDistances			= new List<PointDistances>();

			for (int i = 0; i < pointCount; i++)
			{
				// A set at the minimum size gives each point m_MinimumControlPoints - 1 distances
				// to the others.
				var distanceToPointsList			= new PointDistances(points[i])
				{
					MaxAcceptableMatchingDistance	= m_MaxMatchingDistance,
					MinimumNumberOfMatchingDistances= (int)m_MinimumControlPoints - 1,
				};

				for (int j = 0; j < pointCount; j++)
				{
					if (cancellationToken.IsCancellationRequested)
						return null;

					// A point's distance to itself is skipped.
					if (i != j)
						distanceToPointsList.AddDistanceTo(points[j]);
				}

				pointDistances.Add(distanceToPointsList);
			}

			return pointDistances;
		}
	}

    /// <summary>
    /// Holds one reference point and the comparison point it was paired with.
    /// </summary>
    public class MatchedPoint : IMatchedPoint
    {
        public GeoXYZDataPoint ReferencePoint { get; }
        public GeoXYZDataPoint ComparisonPoint { get; }

        public MatchedPoint(GeoXYZDataPoint referencePoint, GeoXYZDataPoint comparisonPoint)
        {
            ReferencePoint                  = referencePoint;
            ComparisonPoint                 = comparisonPoint;
        }
    }

}
