using System;
using System.Collections.Generic;
using System.Linq;


namespace GarviTor.Maths.DataProcessing
{
    /// <summary>
    /// Static helpers for locating values in arrays of doubles.
    /// </summary>
    public static class CollectionSearches
    {
        #region Finding points
        /// <summary>
        /// Find the index of the value closest to a value in a set of values.
        /// </summary>
        /// <param name="arrayToSearch">Array to search through for the closest point</param>
        /// <param name="targetValue">Value to which we want to find the closest point</param>
        /// <param name="indexOfClosestValue">Index of the closest value in the input</param>
        public static bool FindClosestPointInArray(double[] arrayToSearch, double targetValue, out int indexOfClosestValue)
        {
            int lToSkip = 0;
            // The search runs on a sorted copy; its position is mapped back to arrayToSearch.
            var order = Enumerable.Range(0, arrayToSearch.Length).OrderBy(i => arrayToSearch[i]).ToArray();
            if (!CollectionSearches.FindClosestPointInSortedArray(order.Select(i => arrayToSearch[i]), targetValue, out indexOfClosestValue, ref lToSkip))
                return false;
            indexOfClosestValue = order[indexOfClosestValue];
            return true;
        }

        /// <summary>
        /// This copies the sequence to an array and then uses the array overload.
        /// </summary>
        public static bool FindClosestPointInSortedArray(IEnumerable<double> collectionToSearch, double targetValue, out int indexOfClosestValue, ref int initialPointsToSkip)
        {
            return CollectionSearches.FindClosestPointInSortedArray(collectionToSearch.ToArray(), targetValue, out indexOfClosestValue, ref initialPointsToSkip);
        }

        /// <summary>
        /// Expects ascending input. initialPointsToSkip says where the scan starts and is moved
        /// forward to the bracketing index, so repeated calls with rising targets do not rescan the
        /// start.
        /// </summary>
        public static bool FindClosestPointInSortedArray(double[] arrayToSearch, double targetValue, out int indexOfClosestValue, ref int initialPointsToSkip)
        {
            indexOfClosestValue = 0;
            if (arrayToSearch == null || arrayToSearch.Length < 1)
                return false;

            if (arrayToSearch.Length < 2)
            {
                indexOfClosestValue = 0;
            }

            // A negative skip gives false here instead of a bad index further down.
            if (initialPointsToSkip < 0)
                return false;

            try
            {
                // Assumes that the raw data is in ascending order.
                int aboveIndex = -1;
                for (int i = initialPointsToSkip; i < arrayToSearch.Length; i++)
                {
                    if (arrayToSearch[i] >= targetValue)
                    {
                        aboveIndex = i;
                        break;
                    }
                }

                // If nothing is at or above the target, aboveIndex stays -1 and this indexing
                // throws, so the catch handles every target past the end.
                if (targetValue == arrayToSearch[aboveIndex])
                {
                    indexOfClosestValue = aboveIndex;
                    initialPointsToSkip = aboveIndex;
                    return true;
                }

                // A target below the first value maps to index 0, because there is no value below
                // it.
                if (aboveIndex == 0)
                {
                    indexOfClosestValue = 0;
                    initialPointsToSkip = 0;
                    return true;
                }

                double difference1, difference2;
                difference1 = targetValue - arrayToSearch[aboveIndex - 1];
                difference2 = arrayToSearch[aboveIndex] - targetValue;

                // The skip is set to aboveIndex and not to the chosen index, so the next call
                // still sees both neighbours of a target that is slightly larger.
                initialPointsToSkip = aboveIndex;

                if (difference1 < difference2)
                {
                    //The value below the input value is closer.
                    indexOfClosestValue = aboveIndex - 1;
                }
                else
                {
                    //The value above the input value is closer. Or they are the same!
                    indexOfClosestValue = aboveIndex;
                }
            }
            catch
            {
                // Target above every value: the last index is returned, and the skip moves past
                // the end so later calls also end up here.
                indexOfClosestValue = arrayToSearch.Length - 1;
                initialPointsToSkip = indexOfClosestValue + 1;
            }

            return true;
        }
        #endregion
    }
}
