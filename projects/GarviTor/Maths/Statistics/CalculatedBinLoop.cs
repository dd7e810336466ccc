/*
 * Finds a value's bin in constant time for evenly spaced edges, ascending or descending, using
 * only the first edge, the final edge, the step and the edge count.
 */
using System;

namespace GarviTor.Maths.Statistics
{
    public class CalculatedBinLoop : IBinLoop
    {
        private double m_FirstEdgeValue;
        private double m_FinalEdgeValue;
        private double m_MinimumEdgeValue;
        private double m_MaximumEdgeValue;
        private double m_InverseStep;
        private int m_MaxBinIndex;

        /// <summary>
        /// The index is computed from step alone, so the edges are assumed to be exactly step
        /// apart; edgeCount only fixes the last bin index.
        /// </summary>
        public CalculatedBinLoop(double firstEdgeValue, double step, double finalEdgeValue, int edgeCount)
        {
            if (step <= 0)
            {
                throw new ArgumentException("The step must be a positive number greater than 0");
            }

            m_FirstEdgeValue = firstEdgeValue;
            m_FinalEdgeValue = finalEdgeValue;
            m_InverseStep = 1.0 / step;
            m_MaxBinIndex = edgeCount - 2; // -2 for the index as the last value is not valid and we start with 0.

            // For descending edges the inverse step is negated, so values below the first edge
            // still give non-negative offsets. For example, with edges 3, 2, 1, 0, the value 2.5
            // gives (2.5 − 3)·(−1) = 0.5, which is bin 0.
            if (finalEdgeValue <= firstEdgeValue)
            {
                // minus as edges must be in ascending order.
                m_InverseStep *= -1;

                m_MinimumEdgeValue = finalEdgeValue;
                m_MaximumEdgeValue = firstEdgeValue;
            }
            else
            {
                m_MinimumEdgeValue = firstEdgeValue;
                m_MaximumEdgeValue = finalEdgeValue;
            }
        }

        public bool IsInBounds(double valueToBin)
        {
            return valueToBin >= m_MinimumEdgeValue && valueToBin <= m_MaximumEdgeValue;
        }

        public bool Bin(double valueToBin, out int index)
        {
            if (!IsInBounds(valueToBin))
            {
                index = -1;
                return false;
            }

            // The final edge would compute one bin past the end, so it is put in the last bin.
            // With edges 0..3 and step 1, the value 3 maps to 2, and 2.5 also truncates to 2.
            if (valueToBin == m_FinalEdgeValue)
            {
                index = m_MaxBinIndex;
            }
            else
            {
                index = (int) ((valueToBin - m_FirstEdgeValue) * m_InverseStep);
            }

            return true;
        }
    }
}
