/*
 * Computes percentiles by linear interpolation and removes outliers one at a time with an
 * interquartile-range test. RemoveOutliersByDimension sorts by value and repeatedly asks
 * FindOutlierUsingInterquartileRange whether the lowest or highest value lies too far out. That
 * method takes its quartiles from PercentileSortedData. Each flagged value is removed and the test
 * repeats until none is flagged.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarviTor.Maths.Statistics
{
    public static class Statistics
    {
        /// <summary>
        /// Sorts the supplied data and then returns the requested percentile of that data
        /// </summary>
        public static bool Percentile(List<double> data, double percentage, out double percentile)
        {
            // Sorts the caller's list in place, so its order changes.
            data.Sort();
            return PercentileSortedData(data, percentage, out percentile);
        }

        /// <summary>
        /// Expects supplied data to be sorted and will return the requested percentile of that data
        /// </summary>
        public static bool PercentileSortedData(IList<double> data, double percentage, out double percentile)
        {
            percentile = 0;

            if (data == null || data.Count() == 0)
            {
                return false;
            }

            if (percentage < 0.0 || percentage > 100.0)
            {
                return false;
            }

            var N = data.Count();
            // The position is (N - 1) * p / 100 on the 0-based data, interpolated between
            // neighbours. For example, N = 5 and p = 50 give x = 2, so the result is data[2].
            var x = (N - 1) * percentage * 0.01;
            if (x <= 0)
            {
                percentile = data[0];
            }
            else if (x >= N - 1)
            {
                percentile = data[N - 1];
            }
            else
            {
                // Between neighbours the result is interpolated: N = 4 and p = 25 give x = 0.75,
                // so the result is 0.25·data[0] + 0.75·data[1].
                var k = (int) x;
                var d = x - k;
                percentile = data[k] * (1 - d) + data[k + 1] * d;
            }

            return true;
        }

        /// <summary>
        /// Tests only the two extremes, starting with the one farther from centre, and flags one
        /// lying more than iQRMultiplier × IQR beyond its quartile. For 1, 2, 3, 4, 100 with mean
        /// 22, the quartiles are 2 and 4, the limit is 3, and 100 − 4 = 96 flags index 4.
        /// </summary>
        public static bool FindOutlierUsingInterquartileRange(
            double[] sortedValues,
            double centre,
            out int outlierIndex,
            double iQRMultiplier = 1.5
        )
        {
            var lowerIndex = 0;
            var upperIndex = sortedValues.Length - 1;

            PercentileSortedData(sortedValues, 25, out var p25);
            PercentileSortedData(sortedValues, 75, out var p75);

            var range = (p75 - p25) * iQRMultiplier;
            var min = sortedValues[lowerIndex];
            var max = sortedValues[upperIndex];

            if (centre - min > max - centre)
            {
                if (p25 - min > range)
                {
                    outlierIndex = lowerIndex;
                    return true;
                }

                if (max - p75 > range)
                {
                    outlierIndex = upperIndex;
                    return true;
                }
            }
            else
            {
                if (max - p75 > range)
                {
                    outlierIndex = upperIndex;
                    return true;
                }

                if (p25 - min > range)
                {
                    outlierIndex = lowerIndex;
                    return true;
                }
            }

            outlierIndex = 0;
            return false;
        }

        public static void RemoveOutliersByDimension(ref List<(int Index, double Dimension)> data)
        {
            // Lists with fewer than two entries are returned unsorted.
            if (data.Count < 2)
            {
                return;
            }

            double sdMult = 1.5;

            // The quartile helper needs sorted values, and removing one entry keeps the list
            // sorted. data is replaced by the sorted copy even when nothing is removed.
            data = data.OrderBy(x => x.Dimension).ToList();

            var runOnce = true;
            // Each removal shrinks the list, so the loop ends. The mean and quartiles are
            // recomputed after every removal.
            while (runOnce)
            {
                var sceneDimensions = data.Select(x => x.Dimension).ToArray();

                var middle = MathNet.Numerics.Statistics.Statistics.Mean(sceneDimensions);

                if (FindOutlierUsingInterquartileRange(sceneDimensions, middle, out var index, sdMult))
                {
                    data.RemoveAt(index);
                    continue;
                }

                runOnce = false;
            }
        }
    }
}
