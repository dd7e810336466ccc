using GarviTor.Utilities.Collections;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarviTor.Maths.DataProcessing
{
    /// <summary>
    /// Smoothing, median and random decimation filters for sequences of doubles.
    /// </summary>
    public static class Filtering
    {
        /// <summary>
        /// Returns null for an empty input or a zero width. Every index gets a value, and windows
        /// shrink at the ends. Example: width 4 takes 2 points before and 1 after, and width 3
        /// takes 1 on each side.
        /// </summary>
        public static IEnumerable<double> MovingMeanWindow(IEnumerable<double> values, uint windowWidth)
        {
            if (windowWidth < 1 || values == null || values.Count() < 1)
                return null;

            int pointsBefore = (int)(windowWidth / 2);
            int pointsAfter = (int)((windowWidth - 1) / 2);

            var indices = Enumerable.Range(0, values.Count());

            return indices.Select(x =>
            {
                int start = Math.Max(0, x - pointsBefore);
                int end = Math.Min(values.Count() - 1, x + pointsAfter);
                // Each output enumerates values again from the start, so cost grows with count
                // times width. Pass a materialised collection.
                return values.Skip(start).Take(end - start + 1).Average();
            }).ToList();
        }

        /// <summary>
        /// Simple, fast random decimation method that only decimates
        /// </summary>
        /// <param name="original">Input data</param>
        /// <param name="decimatedCount">Expected number of points in output</param>
        /// <returns>True if decimation succeeds</returns>
        public static bool Decimate<T>(IList<T> original, int decimatedCount, out IList<T> decimated, out string errorMessage)
        {
            errorMessage = "";
            decimated = null;
            if (original == null || original.Count < 1)
            {
                errorMessage = "No points to decimate.";
                return false;
            }

            if (decimatedCount < 1)
            {
                errorMessage = "Decimation value must be greater than zero.";
                return false;
            }

            int original_count = original.Count;
            // No randomness is used when no reduction is needed. A copy is returned so the caller
            // can change it freely.
            if (original_count <= decimatedCount)
            {
                decimated = new List<T>(original);
                // No decimation necessary
                return true;
            }

            MathNet.Numerics.Random.MersenneTwister mtwister = new MathNet.Numerics.Random.MersenneTwister();

            decimated = new List<T>(decimatedCount);

            // Each item is kept with probability decimatedCount / original_count. The output only
            // averages decimatedCount items and its size differs between runs. Example: keeping
            // 250 of 1000 gives threshold 0.75.
            double decimationThreshold = 1 - (double)decimatedCount / (double)original_count;

            foreach (T item in original)
            {
                if (mtwister.NextDouble() > decimationThreshold)
                {
                    decimated.Add(item);
                }
            }
            return true;
        }

        /// <summary>
        /// Operates a median filter on a list of values, using a window of width "windowSize". When "windowSize" is even a mean average is used at the
        /// window edges, in which case the window width is "windowSize + 1".
        /// </summary>
        /// <param name="dataToFilter">Input list of doubles</param>
        /// <param name="windowSize">Width of window to take a median of. Resultant width used at window edges.</param>
        /// <param name="filteredData">Output filtered data</param>
        /// <param name="errorMessage">Error message if the computation fails</param>
        /// <returns>True if computation succeeds</returns>
        public static bool CentredMedianFilter(double[] dataToFilter, int windowSize, out double[] filteredData, out string errorMessage)
        {
            filteredData = null;

            if (dataToFilter.IsNullOrEmpty())
            {
                errorMessage = "No data to apply median filter to.";
                return false;
            }
            int length = dataToFilter.Length;
            filteredData = new double[length];

            // The window is capped at the data length so the fixed-window phase never reads past
            // the end.
            if (length < windowSize)
                windowSize = length;

            // For an odd windowSize w, the window is centred with w/2 points on each side.
            // Example: w=5 gives winBefore 2 and winAfter 2.
            int winBefore = windowSize / 2;
            int winAfter = windowSize - 1 - winBefore;

            int index = 0;

            // Process increasing window size before each point
            int w = 1;
            // The first winBefore points use growing odd-width windows (1, 3, 5, ...) anchored at
            // index 0, so each one stays centred on its point.
            while (index < winBefore)
            {
                filteredData[index] = dataToFilter.Take(w).Median();
                ++index;
                w += 2;
            }

            int j = 0;
            w = windowSize;

            // Process fixed median window
            while (index < length - 1 - winAfter)
            {
                filteredData[index] = dataToFilter.Skip(j).Take(w).Median();
                ++index;
                ++j;
            }

            // Process decreasing window size after each point
            while (index < length)
            {
                // The last points use shrinking windows, so each one stays centred as it nears the
                // end.
                filteredData[index] = dataToFilter.Skip(j).Take(w).Median();
                ++index;
                w -= 2;
                j += 2;
            }
            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Operates a median filter on a list of values, using a window of width "windowSize". The median is taken at an offset
        /// from the point being filtered. The result is the first offset of the median window.
        /// </summary>
        /// <param name="dataToFilter">Input list of doubles</param>
        /// <param name="windowSize">Width of window to take a median of. Window also widens as index increases.</param>
        /// <param name="filteredData">Output filtered data</param>
        /// <param name="errorMessage">Error message if the computation fails</param>
        /// <returns>True if computation succeeds</returns>
        public static bool OffsetMedianFilter(double[] dataToFilter, int windowSize, out double[] filteredData, out string errorMessage)
        {
            // The window trails the current index. It grows until it reaches windowSize, then
            // slides forward one point at a time.
            filteredData = null;

            if (dataToFilter.IsNullOrEmpty())
            {
                errorMessage = "No data to apply median filter to.";
                return false;
            }

            filteredData = new double[dataToFilter.Length];

            int skipCount = 0;
            int takeCount = 0;
            for (int index = 0; index < dataToFilter.Length; index++)
            {
                // After windowSize points the window width stays the same and only its start
                // moves.
                if (index >= windowSize)
                {
                    skipCount++;
                }
                else
                {
                    takeCount++;
                }
                filteredData[index] = dataToFilter.Skip(skipCount).Take(takeCount).Median();
            }
            errorMessage = string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Simple and fast random decimation for streaming data. Only reduces in size.
    /// </summary>
    public class Decimater<T>
    {
        /// <summary>
        /// Target number of outputs: pointsInOriginal / decimationRate, using integer division.
        /// </summary>
        public int DecimatedCount { get; private set; }

        private MathNet.Numerics.Random.MersenneTwister m_Randomiser = new MathNet.Numerics.Random.MersenneTwister();

        private readonly int m_PointsInOriginal;
        int m_OriginalIndex;
        int m_OutputIndex;
        double m_DecimationThreshold;

        #region Construction
        /// <summary>
        /// The threshold makes each element pass with probability decimatedCount /
        /// pointsInOriginal.
        /// </summary>
        Decimater(int pointsInOriginal, int decimatedCount)
        {
            m_PointsInOriginal = pointsInOriginal;
            m_DecimationThreshold = 1 - (double)decimatedCount / (double)pointsInOriginal;

            DecimatedCount = decimatedCount;
        }

        /// <summary>
        /// Returns null for an empty original. A rate below 1 is raised to 1, which keeps every
        /// point with probability 1.
        /// </summary>
        public static Decimater<T> Create(int pointsInOriginal, int decimationRate)
        {
            if (pointsInOriginal < 1)
                return null;
            if (decimationRate < 1)
                decimationRate = 1;
            return new Decimater<T>(pointsInOriginal, pointsInOriginal / decimationRate);
        }
        #endregion

        /// <summary>
        /// A new generator is created, so the elements picked after a reset are not the same as
        /// before.
        /// </summary>
        public void Reset()
        {
            m_Randomiser = new MathNet.Numerics.Random.MersenneTwister();
            m_OriginalIndex = 0;
            m_OutputIndex = 0;
        }

        /// <summary>
        /// Incrememnts the element counter. Thus should be called for every element in the original even if not included.
        /// </summary>
        public bool IncludeNextElement(out int outputIndex, out bool done)
        {
            // outputIndex is the slot the element takes if it is included. It is read before the
            // increment.
            outputIndex = m_OutputIndex;
            m_OriginalIndex++;
            done = false; // true if we don't need to include any more elements.

            // done is only raised when an element is included. If the final element is skipped,
            // done stays false.
            if (m_Randomiser.NextDouble() > m_DecimationThreshold)
            {
                m_OutputIndex++; // We expect to increment the index for each item included

                if (m_OutputIndex >= this.DecimatedCount || m_OriginalIndex >= m_PointsInOriginal)
                {
                    done = true;
                }

                // Return true if we were ok (decidedToIncludeElement)
                return true;
            }
            return false;
        }
    }
}
