/*
 * Finds a value's bin by a linear search through an explicit edge array, which may ascend or
 * descend and need not be evenly spaced.
 */
namespace GarviTor.Maths.Statistics
{
    public class IterativeBinLoop : IBinLoop
    {
        private double[] m_Edges;
        private bool isDescending;
        private double m_MinimumEdgeValue;
        private double m_MaximumEdgeValue;

        public IterativeBinLoop(double[] edges)
        {
            m_Edges = edges;
            // The direction comes from the first two edges only, so at least two edges are needed
            // and the rest must follow the same order.
            isDescending = edges[0] > edges[1];
            if (isDescending)
            {
                m_MinimumEdgeValue = edges[edges.Length - 1];
                m_MaximumEdgeValue = edges[0];
            }
            else
            {
                m_MinimumEdgeValue = edges[0];
                m_MaximumEdgeValue = edges[edges.Length - 1];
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

            // The last edge would match no half-open interval, so it closes the last bin; for
            // descending edges this edge is the minimum.
            if (valueToBin == m_Edges[m_Edges.Length - 1])
            {
                index = m_Edges.Length - 2;
                return true;
            }

            // Descending bins are (e[j+1], e[j]] and ascending bins are [e[j], e[j+1]). Ascending
            // edges 0, 1, 2 put 1 in bin 1, and descending edges 2, 1, 0 also put 1 in bin 1.
            if (isDescending)
            {
                for (var j = 0; j < m_Edges.Length - 1; j++)
                {
                    if (valueToBin <= m_Edges[j])
                    {
                        if (valueToBin > m_Edges[j + 1])
                        {
                            index = j;
                            return true;
                        }
                    }
                }
            }
            else
            {
                for (var j = 0; j < m_Edges.Length - 1; j++)
                {
                    if (valueToBin >= m_Edges[j])
                    {
                        if (valueToBin < m_Edges[j + 1])
                        {
                            index = j;
                            return true;
                        }
                    }
                }
            }



            // An in-bounds value reaches this point only when the edges are not strictly ordered.
            index = -1;
            return false;
        }
    }
}
