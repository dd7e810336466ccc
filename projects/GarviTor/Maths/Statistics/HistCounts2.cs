/*
 * Assigns paired x/y samples to a 2D grid of bins and records which samples fall in each bin. Each
 * Run overload picks an IBinLoop per axis and hands off to one of two Binning routines:
 * IterativeBinLoop for arbitrary edges, or CalculatedBinLoop for a fixed step. One routine fills
 * an [xBins, yBins] grid of index lists serially. The other groups samples in parallel and returns
 * only the non-empty groups as a flat array. A point is binned only when both of its coordinates
 * lie within the edge ranges.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace GarviTor.Maths.Statistics
{
    public static class HistCounts2
    {
        /// <summary>
        /// The edges may be unevenly spaced; grid cells that receive no point stay null.
        /// </summary>
        public static void Run(
            double[] xValues, double[] yValues,
            double[] xOrderedEdges, double[] yOrderedEdges,
            out List<int>[,] bin,
            Action<string> onProgressUpdate = null
        )
        {
            var xBinLoop = new IterativeBinLoop(xOrderedEdges);
            var yBinLoop = new IterativeBinLoop(yOrderedEdges);

            Binning(xValues, yValues, xOrderedEdges.Length, yOrderedEdges.Length, xBinLoop, yBinLoop, out bin,
                    onProgressUpdate);
        }

        public static void Run(
            double[] xValues, double[] yValues,
            double[] xOrderedEdges, double[] yOrderedEdges,
            double step,
            out List<int>[,] bin,
            Action<string> onProgressUpdate = null
        )
        {
            // The sign of step is dropped because CalculatedBinLoop takes the direction from the
            // first and last edges. A zero step still makes its constructor throw, and empty edge
            // arrays make First() throw.
            step = Math.Abs(step);
            var xBinLoop = new CalculatedBinLoop(xOrderedEdges.First(), step, xOrderedEdges.Last(), xOrderedEdges.Length);
            var yBinLoop = new CalculatedBinLoop(yOrderedEdges.First(), step, yOrderedEdges.Last(), yOrderedEdges.Length);
            Binning(xValues, yValues, xOrderedEdges.Length, yOrderedEdges.Length, xBinLoop, yBinLoop, out bin,
                    onProgressUpdate);
        }

        public static void Run(
            double[] xValues, double[] yValues,
            double[] xOrderedEdges, double[] yOrderedEdges,
            double step,
            out List<int>[] bin,
            Action<string> onProgressUpdate = null
        )
        {
            step = Math.Abs(step);
            var xBinLoop = new CalculatedBinLoop(xOrderedEdges.First(), step, xOrderedEdges.Last(), xOrderedEdges.Length);
            var yBinLoop = new CalculatedBinLoop(yOrderedEdges.First(), step, yOrderedEdges.Last(), yOrderedEdges.Length);

            // Every sample is included, so the returned lists hold data indices directly.
            var indicesToUse = Enumerable.Range(0, xValues.Length).ToArray();

            Binning(xValues, yValues, indicesToUse, indicesToUse.Length, xOrderedEdges.Length, yOrderedEdges.Length,
                    xBinLoop, yBinLoop, out bin);
        }

        /// <summary>
        /// The lists hold positions within indicesToUse (0 to indicesToUseCount − 1), not indices
        /// into xValues; map them through indicesToUse to reach the data.
        /// </summary>
        public static void Run(
            double[] xValues, double[] yValues,
            int[] indicesToUse, int indicesToUseCount,
            double[] xOrderedEdges, double[] yOrderedEdges,
            double step,
            out List<int>[] bin,
            Action<string> onProgressUpdate = null
        )
        {
            step = Math.Abs(step);
            var xBinLoop = new CalculatedBinLoop(xOrderedEdges.First(), step, xOrderedEdges.Last(), xOrderedEdges.Length);
            var yBinLoop = new CalculatedBinLoop(yOrderedEdges.First(), step, yOrderedEdges.Last(), yOrderedEdges.Length);

            Binning(xValues, yValues, indicesToUse, indicesToUseCount, xOrderedEdges.Length, yOrderedEdges.Length,
                    xBinLoop, yBinLoop, out bin);
        }

        private static void Binning(
            double[] xValues, double[] yValues,
            int xEdgesCount, int yEdgesCount,
            IBinLoop xBinLoop, IBinLoop yBinLoop,
            out List<int>[,] bin,
            Action<string> onProgressUpdate = null
        )
        {
            if (xValues == null || yValues == null || xValues.Length == 0 || yValues.Length == 0)
            {
                throw new ArgumentException("Input data arrays cannot be empty");
            }

            if (xValues.Length != yValues.Length)
            {
                throw new ArgumentException("Size of input data arrays must match");
            }

            if (xEdgesCount < 2 || yEdgesCount < 2)
            {
                throw new ArgumentException("Input edge arrays must contain at least two values");
            }

            // Each axis has one cell fewer than it has edges, since n edges bound n − 1 bins.
            bin = new List<int>[xEdgesCount - 1, yEdgesCount - 1];

            var badValues = 0;

            for (var i = 0; i < xValues.Length; ++i)
            {
                // && short-circuits, so y is binned only when x succeeds, and a point failing
                // either axis is counted once.
                if (xBinLoop.Bin(xValues[i], out var x) && yBinLoop.Bin(yValues[i], out var y))
                {
                    if (bin[x, y] == null)
                    {
                        bin[x, y] = new List<int>();
                    }

                    bin[x, y].Add(i);
                }
                else
                {
                    badValues++;
                }
            }

            // Unbinned points are reported only as a count, and only when a callback is given.
            if (badValues > 0 && onProgressUpdate != null)
            {
                onProgressUpdate($"{badValues} datapoints have not been binned");
            }
        }

        private static void Binning(
            double[] xValues, double[] yValues,
            int[] indicesToUse, int indicesToUseCount,
            int xEdgesCount, int yEdgesCount,
            IBinLoop xBinLoop, IBinLoop yBinLoop,
            out List<int>[] bin
        )
        {
            if (xValues == null || yValues == null || xValues.Length == 0 || yValues.Length == 0)
            {
                throw new ArgumentException("Input data arrays cannot be empty");
            }

            if (xValues.Length != yValues.Length)
            {
                throw new ArgumentException("Size of input data arrays must match");
            }

            if (xEdgesCount < 2 || yEdgesCount < 2)
            {
                throw new ArgumentException("Input edge arrays must contain at least two values");
            }

            // Points outside either axis are filtered out first, so Bin always succeeds inside
            // Select. Because GroupBy runs after AsParallel, neither bin order nor point order is
            // kept, and the bin key is discarded.
            bin = Enumerable.Range(0, indicesToUseCount)
                            .AsParallel()
                            .Where(pointIndex =>
                                   {
                                       return xBinLoop.IsInBounds(xValues[indicesToUse[pointIndex]])
                                           && yBinLoop.IsInBounds(yValues[indicesToUse[pointIndex]]);
                                   })
                            .Select(pointIndex =>
                                    {
                                        xBinLoop.Bin(xValues[indicesToUse[pointIndex]], out var x);
                                        yBinLoop.Bin(yValues[indicesToUse[pointIndex]], out var y);

                                        // The key is unique per cell because y ≤ yEdgesCount − 2;
                                        // for example, x = 1 and y = 2 with 5 y-edges gives key 7.
                                        var bin1DIndex = x * yEdgesCount + y;
                                        return (pointIndex, bin1DIndex);
                                    })
                            .GroupBy(x => x.bin1DIndex, x => x.pointIndex)
                            .Select(x => x.ToList())
                            .ToArray();
        }
    }
}
