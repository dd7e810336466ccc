/*
 * Comparers for doubles: one treats values within a tolerance as equal, and the others order array
 * indices by the values they point to, so an index list can be sorted while the data stays in
 * place.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace GarviTor.General.Comparers
{
    public class DoubleToleranceComparer : IComparer
    {
        private double m_Tolerance = 0;

        public DoubleToleranceComparer(double tolerance = 0)
        {
            m_Tolerance = tolerance;
        }

        public int Compare(object x, object y)
        {
            // Both objects must be boxed doubles or the casts throw; a gap up to the tolerance
            // gives 0 and any larger gap gives -1 in either order, so with tolerance 0.01, 1.000
            // against 1.005 gives 0.
            if (Math.Abs((double)x - (double)y) <= m_Tolerance)
            {
                return 0;
            }

            return -1;
        }
    }


    public class DoubleArrayAscendingComparer : IComparer<int>
    {
        private double[] m_DataToCompare;

        public DoubleArrayAscendingComparer(double[] dataToCompare)
        {
            m_DataToCompare = dataToCompare;
        }

        public int Compare(int indexX, int indexY)
        {
            // Equal values give 1, never 0; with data {5, 2, 9}, sorting indices {0, 1, 2} yields
            // {1, 0, 2}.
            return (m_DataToCompare[indexX] < m_DataToCompare[indexY]) ? -1 : 1;
        }
    }
    public class IntArrayAscendingComparer : IComparer<int>
    {
        private int[] m_DataToCompare;

        public IntArrayAscendingComparer(int[] dataToCompare)
        {
            m_DataToCompare = dataToCompare;
        }

        public int Compare(int indexX, int indexY)
        {
            return (m_DataToCompare[indexX] < m_DataToCompare[indexY]) ? -1 : 1;
        }
    }
    public class UlongArrayAscendingComparer : IComparer<int>
    {
        private ulong[] m_DataToCompare;

        public UlongArrayAscendingComparer(ulong[] dataToCompare)
        {
            m_DataToCompare = dataToCompare;
        }

        public int Compare(int indexX, int indexY)
        {
            return (m_DataToCompare[indexX] < m_DataToCompare[indexY]) ? -1 : 1;
        }
    }
}
