using System;
using System.Collections.Generic;
using System.Linq;

namespace GarviTor.Spatial.PointMatching
{
	/// <summary>
	/// The minimiser class determines the smallest two d data element coordinates
	///		such that there are no duplicate element coordinates, e.g.:
	///		[ x, x, 4 ]					[ 0, 2, 4 ]				blocks:		[ x, 0 ]
	///		[ 4, x, x ]				   -------------->			             [ 4, x ]
	///		[ x, 4, x ]				closest minimimums			             [ x, 0 ]
	///		  Data						 and							 closestMinimums
	///		note that each row or column can only have one minimum value
	///
	///		In the result array -1 indicates no minimum value for that row
	/// </summary>
	public class Minimiser
	{
		/// <summary>
		/// One entry per data row; an entry is null where the row has no match within the
		/// threshold.
		/// </summary>
		public BlockMinimumInfo[] Results { get; private set; }

		/// <summary>
		/// Indexed by row; holds the chosen column or -1. After FindTheMinimums no two rows share a
		/// column.
		/// </summary>
		private int[] m_SelectedColumnIndices;

		private double[,] m_Data;
		private int[][] m_OrderedColumnIndices;
		private int m_DataRowLength;
		private int m_DataColumnLength;
		private const int s_NoMatchValue = -1;
		private double m_MaximumThresholdValue;

		/// <summary>
		/// Returns a fixed size array of the minimum selected columns per row.
		/// The array represents the row index with the column index containing the minimum value
		/// e.g. - [1, 0, 3] means the the overall minimum in row 0 is at column 1,
		///							   in row 1 it is column 0
		///							   in row 2 it is column 3
		/// </summary>
		/// <param name="data"></param>
		public Minimiser(double[,] data) : this(data, double.MaxValue)
		{}

		public Minimiser(double[,] data, double maximumThresholdValue)
		{
			this.m_Data = data;
			this.m_DataRowLength = m_Data.GetLength(0);
			this.m_DataColumnLength = m_Data.GetLength(1);
			this.m_MaximumThresholdValue = maximumThresholdValue;
			// Filled lazily by GetOrderedColumnsForRow, so rows that never lose a conflict are
			// never sorted.
			this.m_OrderedColumnIndices = new int[m_DataRowLength][]; // for use in finding next min element in row
			// Order matters: CreateResult reads the selections FindTheMinimums leaves behind.
			FindTheMinimums();
			CreateResult();
		}

		private int[] InitalMinimums()
		{
			// Find the minimum of each row
			int[] rowColumnMinimums = new int[m_DataRowLength];

			for (int row = 0; row < m_DataRowLength; row++)
			{
				// A row whose values are all double.MaxValue, or NaN, keeps column 0 here, because
				// its default is never overwritten.
				double rowColumnMinimum = double.MaxValue;
				for (int column = 0; column < m_DataColumnLength; column++)
					if (m_Data[row, column] < rowColumnMinimum)
					{
						rowColumnMinimum = m_Data[row, column];
						// Strict less-than keeps the first column on ties, so equal values in a
						// row resolve to the lowest index.
						rowColumnMinimums[row] = column;
					}

				// Now that we have the rows column minimum, we need to see if it is greater than the threshold, if so change to NO MATCH
				if (rowColumnMinimum > m_MaximumThresholdValue || m_DataColumnLength == 0)
					rowColumnMinimums[row] = s_NoMatchValue;
			}
			return rowColumnMinimums;
		}

		private int[] CreateSelectedColumnCount()
		{
			// Store a count of the number of times each column index is used
			int[] columnIndexCount = new int[m_DataColumnLength];
			for (int row = 0; row < m_DataRowLength; row++)
				if (m_SelectedColumnIndices[row] != s_NoMatchValue)
					columnIndexCount[m_SelectedColumnIndices[row]]++;

			return columnIndexCount;
		}

		private int GetFirstDuplicatedColumn(int[] columnIndexCount)
		{
			// Find rows with duplicate columns
			// Get the column index we are trying to resolve
			for (int i = 0; i < columnIndexCount.Length; i++)
				if (columnIndexCount[i] > 1)
					return i;

			// Not reached from FindTheMinimums, which only calls this while some count is above 1.
			return -1;
		}

		private bool GetRowsUsingColumnIndex(int columnIndex, out int firstRowIndex, out int secondRowIndex)
		{
			firstRowIndex = -1;
			secondRowIndex = -1;
			bool firstUsageFound = false;
			// Only the first two users of the column are returned; a third is handled on a later
			// pass of the resolve loop.
			for (int row = 0; row < m_SelectedColumnIndices.Length; row++)
				if (m_SelectedColumnIndices[row] == columnIndex)
				{

					if (!firstUsageFound)
					{
						firstRowIndex = row;
						firstUsageFound = true;
					}
					else
					{
						secondRowIndex = row;
						return true;
					}
				}

			return false;
		}

		private int[] GetOrderedColumnsForRow(int rowIndex)
		{
			if (m_OrderedColumnIndices[rowIndex] == null)
			{
				var rowElements = new double[m_DataColumnLength];
				for (int column = 0; column < m_DataColumnLength; column++)
					rowElements[column] = m_Data[rowIndex, column];

				// Columns above the threshold are dropped, and OrderBy is stable, so equal values
				// stay in ascending column order. Example: [5, 1, 9] with threshold 6 gives [1,
				// 0].
				m_OrderedColumnIndices[rowIndex] = rowElements.Select((x, i) => (x, i)).Where(x => x.x <= m_MaximumThresholdValue).OrderBy(x => x.x).Select(x => x.i).ToArray();
			}

			return m_OrderedColumnIndices[rowIndex];
		}

		private bool IsColumnAlreadyBeingUsed(int referenceRowIndex, int columnIndex, out int duplicateRowIndex)
		{
			for (int rowIndex = 0; rowIndex < m_DataRowLength; rowIndex++)
			{
				// rowIndex is never -1 here, so the second test never skips a row.
				if (referenceRowIndex == rowIndex || rowIndex == s_NoMatchValue) continue;

				if (m_SelectedColumnIndices[rowIndex] == columnIndex)
				{
					// Column already being used by row
					duplicateRowIndex = rowIndex;
					return true;
				}
			}
			duplicateRowIndex = s_NoMatchValue;
			return false;
		}

		/// <summary>
		/// Walks the row's columns from smallest to largest and takes the first one that is free,
		/// or that this row holds with a strictly smaller value than its current user.
		/// </summary>
		private bool FindBestFitColumn(int referenceRowIndex, out int newColumnIndex)
		{
			foreach (int columnIndex in GetOrderedColumnsForRow(referenceRowIndex))
			{
				if (!IsColumnAlreadyBeingUsed(referenceRowIndex, columnIndex, out int duplicateRowIndex))
				{
					// If the column isn't being used by anything, we don't have to worry about it
					newColumnIndex = columnIndex;
					return true;
				}
				else
				{
					// If the referenceRow's column value is less than the duplicate row's column value, choose the referenceRow's column
					// This will bump the duplicate row on the next search
					if (m_Data[referenceRowIndex, columnIndex] < m_Data[duplicateRowIndex, columnIndex])
					{
						newColumnIndex = columnIndex;
						return true;
					}
				}
			}
			newColumnIndex = -1;
			return false;
		}

		private void UpdateMinimum(int referenceRowIndex, int duplicateColumnIndex, ref int[] columnIndexCount)
		{
			if (FindBestFitColumn(referenceRowIndex, out int newColumnIndex))
			{
				// The row leaves the contested column; if it picks the same column again, the
				// decrement and increment cancel out.
				columnIndexCount[duplicateColumnIndex]--;
				columnIndexCount[newColumnIndex]++;
				m_SelectedColumnIndices[referenceRowIndex] = newColumnIndex;
				return;
			}

			// No column to replace this row with - set to NO MATCH for this row
			else
			{
				// The row drops out with no match, which frees the contested column for the other
				// row.
				columnIndexCount[duplicateColumnIndex]--;
				m_SelectedColumnIndices[referenceRowIndex] = s_NoMatchValue;
			}
		}

		private void FindTheMinimums()
		{
			m_SelectedColumnIndices = InitalMinimums();
			int[] selectedColumnIndexCount = CreateSelectedColumnCount();
			// Each pass moves one row to a larger value or to no match, so the loop stops once no
			// column has two users.
			while (selectedColumnIndexCount.Any(x => x > 1)) // there are still duplicated column indices
			{
				// Get the column index we are trying to resolve
				int duplicateColumnIndex = GetFirstDuplicatedColumn(selectedColumnIndexCount);
				GetRowsUsingColumnIndex(duplicateColumnIndex, out int row1idx, out int row2idx);
				// On a tie the lower-index row is the one that moves, so it gives way.
				if (m_Data[row1idx, duplicateColumnIndex] >= m_Data[row2idx, duplicateColumnIndex])
					UpdateMinimum(row1idx, duplicateColumnIndex, ref selectedColumnIndexCount);
				else
					UpdateMinimum(row2idx, duplicateColumnIndex, ref selectedColumnIndexCount);
			}
		}

		private void CreateResult()
		{
			Results = new BlockMinimumInfo[m_DataRowLength];
			for (int rowIndex = 0; rowIndex < m_DataRowLength; rowIndex++)
			{
				int columnIndex = m_SelectedColumnIndices[rowIndex];
				if (columnIndex != s_NoMatchValue)
				{
					double minimumValue = m_Data[rowIndex, columnIndex];
					// Kept as a guard: resolved columns come from the threshold-filtered list, but
					// the two-user check here still allows a resolve step to be skipped.
					if (minimumValue <= m_MaximumThresholdValue)
						Results[rowIndex] = new BlockMinimumInfo(rowIndex, columnIndex, minimumValue);
				}
			}
		}
	}

	public class PointDistancesFitness
	{
		public double Fitness { get;private set; }
		public int NumberOfNoMatches { get; private set; }

		public PointDistancesFitness(double fitness, int numberOfNoMatches)
		{
			Fitness = fitness;
			NumberOfNoMatches = numberOfNoMatches;
		}
	}

	public class PointDistances
	{
		public int Count { get; private set; }
		public double MaxAcceptableMatchingDistance { get; set; } = double.MaxValue;
		public int MinimumNumberOfMatchingDistances { get; set; } = 3;

		private GeoXYZDataPoint m_Point;

		public IReadOnlyList<double> Distances => m_Distances;
		private List<double> m_Distances;

		/// <summary>
		/// Gives NaN for an empty sequence. The caller only reaches it once enough matches exist.
		/// </summary>
		private readonly Func<IEnumerable<double>, double> m_RootMeanSquared = data => Math.Sqrt(data.Sum(x => x * x) / data.Count());

		public PointDistances(GeoXYZDataPoint point)
		{
			m_Point = point;
			m_Distances = new List<double>();
		}

		public void AddDistanceTo(GeoXYZDataPoint point)
		{
			m_Distances.Add(m_Point.DistanceFrom(point));
			Count++;
		}

		public PointDistancesFitness CalculateFitnessValue(PointDistances comparisonPointDistances)
		{
			// Euclidean distance
			double[,] differences = new double[Count, comparisonPointDistances.Count];
			for (int i = 0; i < Count; i++)
				for (int j = 0; j < comparisonPointDistances.Count; j++)
					differences[i, j] = Math.Abs(m_Distances[i] - comparisonPointDistances.Distances[j]);

			Minimiser minimiser = new Minimiser(differences, MaxAcceptableMatchingDistance);
			int numberOfNoMatches = minimiser.Results.Where(x => x == null).Count();
			// The check uses one less than the minimum number of points, because a point needs at
			// least one other point to give a distance. With the default of 3, at least two
			// matched distances are required.
			if (minimiser.Results.Length - numberOfNoMatches < MinimumNumberOfMatchingDistances - 1)
				return new PointDistancesFitness(double.MaxValue, numberOfNoMatches);

			// Each unmatched row adds 1, so fewer matches always gives a larger (worse) fitness.
			// For example, an RMS of 0.2 with one unmatched row gives 1.2.
			double fitness = m_RootMeanSquared(minimiser.Results.Where(x => x != null).Select(x => x.BlockMinimum)) + numberOfNoMatches;
			return new PointDistancesFitness(fitness, numberOfNoMatches);
		}
	}

	public class BlockMinimumInfo
	{
		public int ReferenceIndex { get; set; }
		public int ComparisonIndex { get; set; }
		public double BlockMinimum { get; set; }

		public BlockMinimumInfo(int referenceIndex, int comparisonIndex, double blockMinimum)
		{
			ReferenceIndex = referenceIndex;
			ComparisonIndex = comparisonIndex;
			BlockMinimum = blockMinimum;
		}
	}
}
