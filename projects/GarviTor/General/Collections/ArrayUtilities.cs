/*
 * Copies and joins arrays: a raw byte copy of a whole array, and two ways to append the first
 * lengthB items of one array after the first lengthA items of another.
 */
using System;

namespace GarviTor.General.Collections
{
    public static class ArrayUtilities
    {
        public static double[] BlockCopyArray(double[] source)
        {
            return BlockCopyArray(source, sizeof(double));
        }
        public static T[] BlockCopyArray<T>(T[] source, int elementSize)
        {
            try
            {
                T[] copyOfData = new T[source.Length];
                // The byte count is Length times elementSize; a non-primitive T or a null source
                // throws here, and the caller gets null.
                Buffer.BlockCopy(source, 0, copyOfData, 0, source.Length * elementSize);
                return copyOfData;
            }
            catch
            {
                return null;
            }
        }
        public static void ArrayCopyCombineArray<T>(ref T[] sourceA, int lengthA, T[] sourceB, int lengthB)
        {
            // Resize replaces sourceA, so with sourceA length 3 and lengthA 2, its third item is
            // overwritten by sourceB's first.
            Array.Resize(ref sourceA, lengthA + lengthB);
            Array.Copy(sourceB, 0, sourceA, lengthA, lengthB);
        }

        /// <summary>
        /// Create a new array containing the columns from sourceA concatenated with the columns in sourceB.
        /// </summary>
        public static T[] ArrayCopyCombineArray<T>(T[] sourceA, int lengthA, T[] sourceB, int lengthB)
        {
            T[] concatenatedData = new T[lengthA + lengthB];
            Array.Copy(sourceA, 0, concatenatedData, 0, lengthA);
            Array.Copy(sourceB, 0, concatenatedData, lengthA, lengthB);
            return concatenatedData;
        }
    }
}
