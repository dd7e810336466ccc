/*
 * Computes, for every cell of a 3D grid, the squared Euclidean distance in cell units to the
 * nearest cell holding 0. Callers mark occupied cells with MarkCellAsPopulated, call
 * InvertBinaryImage so that occupied cells become 0 and empty ones become the infinity value, then
 * call PerformDistanceTransform and read the results with GetCellValue. The transform runs a pass
 * along each row, then a pass down each column of every plane, then a pass along z. Each pass
 * works on the result of the one before and overwrites the grid in place.
 */
using System;
using System.Linq;

namespace GarviTor.Spatial.DistanceTransformations
{
    /// <summary>
    /// https://www.utupub.fi/bitstream/handle/10024/150761/966.pdf?sequence=1
    /// Can be significantly sped up if only want the max euclidean distance, as per the paper.
    /// </summary>
    public class SaitoEuclideanDistanceTransformation
    {
        /// <summary>
        /// One below uint.MaxValue so that adding 1 to an unreached cell, as the row scans do,
        /// gives uint.MaxValue instead of wrapping to 0. No stored value exceeds that sum, so an
        /// unreached neighbour never lowers a cell.
        /// </summary>
        private const uint s_InfinityValue = uint.MaxValue - 1;
        private uint[][][] m_DistanceTransformationGrid; // [zIndex][yIndex][xIndex];
        private uint m_PlaneCount;
        private uint m_ColumnCount;
        private uint m_RowCount;

        /// <summary>
        /// Holds index squared for every index up to the largest axis count minus one. The column
        /// scans read entry j + 1, which stays in range because j + 1 never exceeds the scanned
        /// length minus one.
        /// </summary>
        private uint[] m_ArrayOfSquares;

        /// <summary>
        /// Lowers each cell to its left neighbour plus the next odd number. While updates continue,
        /// the odd numbers 1, 3, 5 add up to squared distances, so [0, INF, INF] becomes [0, 1, 4].
        /// A cell that keeps its value resets the step to 1.
        /// </summary>
        private void ForwardScan(ref uint[] row, uint size)
        {
            // Pass 1 (forward).
            uint increase = 1;
            uint temp;
            for (uint index = 1; index < size; index++)
            {
                temp = row[(int)index - 1] + increase;
                if (row[index] > temp)
                {
                    row[index] = temp;
                    increase += 2;
                }
                else
                    increase = 1;
            }
        }

        /// <summary>
        /// Mirrors the forward scan from the right end, so each cell ends with the smaller of the
        /// squared distances to the nearest 0 on its left or on its right. A size below 2 leaves
        /// the row unchanged.
        /// </summary>
        private void BackwardScan(ref uint[] row, uint size)
        {
            // Pass 2 (backward).
            uint increase = 1;
            uint temp;
            int index = (int)size - 1;
            for (int index2 = 1; index2 < size; index2++)
            {
                index--;
                temp = row[index + 1] + increase;
                if (row[index] > temp)
                {
                    row[index] = temp;
                    increase += 2;
                }
                else
                    increase = 1;
            }
        }

        private void HorizontalSweep(ref uint[] row, uint size)
        {
            ForwardScan(ref row, size);
            BackwardScan(ref row, size);
        }

        /// <summary>
        /// Downward pass over a line of values that earlier passes have already filled.
        /// columnBuffer is a snapshot taken before the pass and is never written. New values go
        /// through the delegates and are kept only when lower than the grid's current value, so
        /// comparisons use the original values while the grid keeps the minimum.
        /// </summary>
        private void ForwardScan(Func<uint, uint> checkUpdateableValue, Action<uint,uint> setUpdateableValue, uint[] columnBuffer, uint columnSize)
        {
            uint sk = 0;
            uint temp, a, t;
            for (uint index = 1; index < columnSize; index++)
            {
                if (sk > 0)
                    sk--;
                temp = columnBuffer[index];
                a = columnBuffer[index - 1];
                if (temp > a + 1)
                {
                    // Only a cell more than 1 above its upper neighbour a can be lowered by a + (j
                    // + 1)². t limits how many cells from index onward are tried, and it is
                    // clamped so that index + t stays inside the line.
                    t = (temp - a - 1) / 2;
                    if (index + t >= columnSize)
                        t = columnSize - index - 1;
                    // sk carries the offsets already covered from the previous cell, minus one per
                    // step, so those offsets are skipped. Example: buffer [0, 9, 9] at index 1
                    // gives t = 4, clamped to 1; j = 0 writes 1 and j = 1 writes 4, so the grid
                    // becomes [0, 1, 4].
                    for (uint j = sk; j <= t; j++)
                    {
                        uint k = columnBuffer[index - 1] + m_ArrayOfSquares[j + 1];
                        if (columnBuffer[index + j] <= k)
                            break;
                        else
                        {
                            uint existingValue = checkUpdateableValue((uint)(index + j));
                            if (k < existingValue)
                                setUpdateableValue((uint)(index + j), k);
                        }
                    }
                    sk = t;
                }
                else sk = 0;
            }
        }

        /// <summary>
        /// Upward mirror of the forward pass, starting from the bottom and reading the same
        /// unchanged snapshot. It writes only lower values, so each cell ends with the minimum of
        /// its own value and both passes.
        /// </summary>
        private void BackwardScan(Func<uint, uint> checkUpdateableValue, Action<uint, uint> setUpdateableValue, uint[] columnBuffer, uint columnSize)
        {
            uint sk = 0;
            uint temp, a, t;
            for (uint index = 1; index < columnSize; index++)
            {
                int index1 = (int)columnSize - (int)index - 1;
                if (sk > 0)
                    sk--;
                temp = columnBuffer[(uint)index1];
                a = columnBuffer[index1 + 1];
                if (temp > a + 1)
                {
                    t = (temp - a - 1) / 2;
                    // Clamped so that index1 - t never goes below 0.
                    if ((uint)index1 < t)
                        t = (uint)index1;
                    for (uint j = sk; j <= t; j++)
                    {
                        uint k = columnBuffer[index1 + 1] + m_ArrayOfSquares[j + 1];
                        if (columnBuffer[index1 - (int)j] <= k)
                            break;
                        else
                        {
                            uint existingValue = checkUpdateableValue((uint)index1 - j);
                            if(k < existingValue)
                                setUpdateableValue((uint)index1 - j, k);
                        }
                    }
                    sk = t;
                }
                else sk = 0;
            }
        }

        /// <summary>
        /// Copies each column into a buffer before its passes, and the delegates write straight
        /// into the plane's row arrays. The buffer is local to each call, so planes processed in
        /// parallel do not share it.
        /// </summary>
        private void VerticalSweep(uint[][] plane)
        {
            var columnBuffer = new uint[m_RowCount];
            for (int columnIndex = 0; columnIndex < m_ColumnCount; columnIndex++)
                {
                for (int rowIndex = 0; rowIndex < m_RowCount; rowIndex++)
                {
                    columnBuffer[rowIndex] = plane[rowIndex][columnIndex];
                }
                Func<uint, uint> checkUpdatableValue = (x => plane[x][columnIndex]);
                Action<uint, uint> setupdatableValue = (index, value) => plane[index][columnIndex] = value;
                ForwardScan(checkUpdatableValue, setupdatableValue, columnBuffer, m_RowCount);
                BackwardScan(checkUpdatableValue, setupdatableValue, columnBuffer, m_RowCount);
            }
        }

        /// <summary>
        /// Applies the same passes along z for every row and column pair. It runs serially and only
        /// after every plane is finished, because it reads from all planes.
        /// </summary>
        private void PlanarSweep()
        {
            var columnBuffer = new uint[m_PlaneCount];
            for (int columnIndex = 0; columnIndex < m_ColumnCount; columnIndex++)
                for (int rowIndex = 0; rowIndex < m_RowCount; rowIndex++)
                {
                    for (int planeIndex = 0; planeIndex < m_PlaneCount; planeIndex++)
                    {
                        columnBuffer[planeIndex] = m_DistanceTransformationGrid[planeIndex][rowIndex][columnIndex];
                    }
                    Func<uint, uint> checkUpdatableValue = (x => m_DistanceTransformationGrid[x][rowIndex][columnIndex]);
                    Action<uint, uint> setupdatableValue = (index, value) => m_DistanceTransformationGrid[index][rowIndex][columnIndex] = value;
                    ForwardScan(checkUpdatableValue, setupdatableValue, columnBuffer, m_PlaneCount);
                    BackwardScan(checkUpdatableValue, setupdatableValue, columnBuffer, m_PlaneCount);
                }
        }

        //Note that this ASSUMES the grid has been inverted.
        public void PerformDistanceTransform ()
        {
            // During the row and column passes each plane is independent, so planes and their rows
            // run in parallel. A plane's column pass starts only after all of its rows finish,
            // because ForAll blocks until done.
            m_DistanceTransformationGrid.AsParallel().ForAll(plane  => { plane.AsParallel().ForAll(row => HorizontalSweep(ref row, m_ColumnCount));
                VerticalSweep(plane); });
            PlanarSweep();
        }

        /// <summary>
        /// This function takes in Cartesian coordinates, starting from zero.
        /// </summary>
        public uint GetCellValue(uint x, uint y, uint z)
        {
            // After the transform this is a squared distance in cells. Indices outside the grid
            // throw IndexOutOfRangeException.
            return m_DistanceTransformationGrid[z][y][x];
        }

        /// <summary>
        /// Always sets a cell as occupied.
        /// </summary>
        public void MarkCellAsPopulated(uint x, uint y, uint z)
        {
            // InvertBinaryImage turns this value into 0, so a populated cell becomes a source the
            // distances are measured from.
            m_DistanceTransformationGrid[z][y][x] = s_InfinityValue;
        }

        /// <summary>
        /// This must be called before the distance transformation is performed.
        /// </summary>
        public void InvertBinaryImage()
        {
            // Swaps the two states: 0 becomes infinity, and every other value, including the
            // infinity set by MarkCellAsPopulated, becomes 0.
            for (int planeIndex = 0; planeIndex < m_PlaneCount; planeIndex++)
                for (int rowIndex = 0; rowIndex < m_RowCount; rowIndex++)
                    for (int columnIndex = 0; columnIndex < m_ColumnCount; columnIndex++)
                        if (m_DistanceTransformationGrid[planeIndex][rowIndex][columnIndex] == 0)
                            m_DistanceTransformationGrid[planeIndex][rowIndex][columnIndex] = s_InfinityValue;
                        else
                            m_DistanceTransformationGrid[planeIndex][rowIndex][columnIndex] = 0;

        }

        /// <summary>
        /// Builds a cubic grid with the same cell count on each axis.
        /// </summary>
        public SaitoEuclideanDistanceTransformation(uint numberCellsOnAxis) : this (numberCellsOnAxis, numberCellsOnAxis, numberCellsOnAxis) {}
        public SaitoEuclideanDistanceTransformation(uint numberOfXcells, uint numberOfYcells, uint numberOfZcells)
        {
            // Jagged [z][y][x] layout in which every row is its own array, which HorizontalSweep
            // updates directly. All cells start at 0.
            m_DistanceTransformationGrid = new uint[numberOfZcells][][];
            for (int planeIndex = 0; planeIndex < numberOfZcells; planeIndex++)
            {
                m_DistanceTransformationGrid[planeIndex] = new uint[numberOfYcells][];
                for (int rowIndex = 0; rowIndex < numberOfYcells; rowIndex++)
                    m_DistanceTransformationGrid[planeIndex][rowIndex] = new uint[numberOfXcells];
            }
            // The squares table is sized by the longest axis, so it covers the z pass as well as
            // the row and column passes.
            var maximumOfSpaceDimension = Math.Max(Math.Max(numberOfXcells, numberOfYcells), numberOfZcells);
            m_ArrayOfSquares = new uint[maximumOfSpaceDimension];
            for (int index = 0; index < maximumOfSpaceDimension; index++)
                m_ArrayOfSquares[index] = (uint)(Math.Pow(index, 2));

            m_PlaneCount = numberOfZcells;
            m_RowCount = numberOfYcells;
            m_ColumnCount = numberOfXcells;
        }
    }
}
