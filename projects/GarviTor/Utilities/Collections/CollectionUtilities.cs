using System;
using System.Collections.Generic;
using System.Linq;

namespace GarviTor.Utilities.Collections
{
    public static class CollectionUtilities
    {
        /// <summary>
        /// The largest number of items an array, and so a list, can hold (Array.MaxLength).
        /// </summary>
        public const int MaximumPointsInAList = 0x7FFFFFC7;

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection) => collection == null || !collection.Any();

        /// <summary>
        /// The items at the first numberOfIndices indices, in the order of the indices.
        /// </summary>
        public static List<T> CollectionFromIndices<T>(this IList<T> collection, int[] indices, int numberOfIndices)
        {
            var items = new List<T>(numberOfIndices);
            for (int i = 0; i < numberOfIndices; i++)
            {
                items.Add(collection[indices[i]]);
            }
            return items;
        }
    }
}
