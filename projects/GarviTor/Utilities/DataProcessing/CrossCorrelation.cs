/*
 * Estimates the lag between two sampled signals by computing a Pearson correlation at every
 * alignment where at least minimumPointsToMatch samples overlap, then picking the alignment with
 * the highest correlation. FindDelay and FindDelayWithFlagged return an index delay and the peak
 * correlation as a percentage. The flagged variant first drops sample pairs whose flagged-signal
 * value is not above a threshold, through FilterAndCorrelate. FindTimeOffset,
 * FindTimeOffsetForFlagged and FindGpsToRevoDelay turn that delay into a time-stamp difference or
 * a SignalOrder. All of them share one sign convention: delay >= 0 lines up the first signal's
 * sample 0 with the second's sample delay, and delay < 0 lines up the first signal's sample -delay
 * with the second's sample 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;

namespace GarviTor.Utilities.DataProcessing
{
    public static class CrossCorrelation
    {
        /// <summary>
        /// Set only by FindGpsToRevoDelay, from the sign of the delay it finds.
        /// </summary>
        public enum SignalOrder
        {
            RevoStartsFirst,
            GPSStartsFirst,
            Same
        }

        /// <summary>
        /// Same as the overload below, with the percentage match discarded.
        /// </summary>
        public static bool FindTimeOffset(double[] signal1, double[] signal2, double[] signal1Times, double[] signal2Times, out double timeOffset, out string errorMessage, int minimumPointsToMatch = 1000)
        {
            double percentageMatch;
            return FindTimeOffset(signal1, signal2, signal1Times, signal2Times, out timeOffset, out percentageMatch, out errorMessage, minimumPointsToMatch);
        }

        /// <summary>
        /// The time arrays must be index-aligned with their signals, since the delay found on the
        /// values is used directly as an index into them.
        /// </summary>
        public static bool FindTimeOffset(double[] signal1, double[] signal2, double[] signal1Times, double[] signal2Times, out double timeOffset, out double percentageMatch, out string errorMessage, int minimumPointsToMatch = 1000)
        {
            timeOffset = 0;
            percentageMatch = 0;

            int delay;
            if (!FindDelay(signal1, signal2, out delay, out percentageMatch, out errorMessage, minimumPointsToMatch))
                return false;

            // Example: if delay is 3, signal1[0] lines up with signal2[3], so the offset is
            // signal1Times[0] - signal2Times[3]. If delay is -3, signal1[3] lines up with
            // signal2[0].
            if (delay >= 0)
                timeOffset = signal1Times[0] - signal2Times[delay];
            else
                timeOffset = signal1Times[-delay] - signal2Times[0];

            return true;
        }

        /// <summary>
        /// Scans the shorter signal across the longer one in three phases (a growing leading edge,
        /// a full overlap, and a shrinking trailing edge), storing one correlation per alignment in
        /// order of increasing delay.
        /// </summary>
        public static bool FindDelay(double[] signal1, double[] signal2, out int delay, out double percentageMatch, out string errorMessage, int minimumPointsToMatch = 1000)
        {
            errorMessage = string.Empty;
            delay = 0;
            percentageMatch = 0;

            if (signal1 == null || signal2 == null)
            {
                errorMessage = "Cannot calculate delay between signals if any are null.";
                return false;
            }

            if (minimumPointsToMatch < 1)
            {
                errorMessage = "Invalid number of match points in delay function.";
                return false;
            }

            if (signal1.Length < minimumPointsToMatch || signal2.Length < minimumPointsToMatch)
            {
                errorMessage = "Insufficient points in data set in delay function.";
                return false;
            }

            double[] longer, shorter;
            // On equal lengths signal1 counts as the longer one, so the sign flip at the end still
            // applies.
            bool signal2IsLonger = signal2.Length > signal1.Length;
            if (signal2IsLonger)
            {
                longer = signal2;
                shorter = signal1;
            }
            else
            {
                longer = signal1;
                shorter = signal2;
            }

            // One entry per alignment that overlaps by at least minimumPointsToMatch samples.
            // Example: shorter length 5, longer length 7 and m = 3 give 5 + 7 - 5 = 7 alignments,
            // for delays -2 through 4.
            int correlationCount = shorter.Length + longer.Length - (2 * minimumPointsToMatch - 1);
            double[] correlations = new double[correlationCount];
            int correlationIndex = 0;
            // The number of partial-overlap alignments on each side. It is 0 when the shorter
            // signal has exactly minimumPointsToMatch points, leaving only the full-overlap phase.
            int overlapSteps = shorter.Length - minimumPointsToMatch;

            double[] longerBlock, shorterBlock;

            // Leading edge: the end of the shorter signal overlaps the start of the longer one.
            int blockSize = minimumPointsToMatch;
            // Block sizes run from m up to shorter.Length - 1. The first longerBlock samples are
            // paired with the last samples of the shorter signal, which gives negative delays.
            for (int i = 0; i < overlapSteps; i++)
            {
                longerBlock = new double[blockSize];
                shorterBlock = new double[blockSize];
                Array.Copy(longer, 0, longerBlock, 0, blockSize);
                Array.Copy(shorter, shorter.Length - blockSize, shorterBlock, 0, blockSize);
                correlations[correlationIndex++] = Correlation.Pearson(longerBlock, shorterBlock);
                blockSize++;
            }

            // Full overlap: the shorter signal slides along the longer one.
            int middleCount = correlationCount - 2 * overlapSteps;
            // middleCount works out to longer.Length - shorter.Length + 1, which is 1 on equal
            // lengths and is handled by one correlation over both whole arrays.
            if (longer.Length == shorter.Length)
            {
                correlations[correlationIndex++] = Correlation.Pearson(longer, shorter);
            }
            else
            {
                longerBlock = new double[shorter.Length];
                for (int offset = 0; offset < middleCount; offset++)
                {
                    Array.Copy(longer, offset, longerBlock, 0, shorter.Length);
                    correlations[correlationIndex++] = Correlation.Pearson(longerBlock, shorter);
                }
            }

            // Trailing edge: the start of the shorter signal overlaps the end of the longer one.
            blockSize = shorter.Length - 1;
            // Block sizes shrink from shorter.Length - 1 back down to m. The head of the shorter
            // signal is paired with the tail of the longer one, starting at longer index L -
            // blockSize, which equals the delay of that entry.
            for (int i = 0; i < overlapSteps; i++)
            {
                longerBlock = new double[blockSize];
                shorterBlock = new double[blockSize];
                Array.Copy(longer, longer.Length - blockSize, longerBlock, 0, blockSize);
                Array.Copy(shorter, 0, shorterBlock, 0, blockSize);
                correlations[correlationIndex++] = Correlation.Pearson(longerBlock, shorterBlock);
                blockSize--;
            }

            // Max takes the most positive correlation, so an anti-correlated alignment is never
            // chosen, however strong it is. A peak of 0.85 gives 85.
            percentageMatch = Math.Abs(correlations.Max()) * 100;
            // IndexOf returns the first maximum, so ties resolve to the most negative delay.
            // Subtracting overlapSteps makes the first full-overlap entry delay 0. Up to here the
            // delay is measured as the shorter signal against the longer one.
            delay = correlations.ToList().IndexOf(correlations.Max()) - overlapSteps;

            // When signal1 is the longer one, negating the delay turns it into the
            // signal1-relative convention that callers use.
            if (!signal2IsLonger)
                delay = -delay;

            return true;
        }

        /// <summary>
        /// The GPS trajectory is the flagged signal. A negative delay means gpsTraj[-delay] lines
        /// up with revoTraj[0], so the GPS data has the earlier leading samples; the delay is then
        /// returned as a positive count.
        /// </summary>
        public static bool FindGpsToRevoDelay(double[] gpsTraj, double[] revoTraj, out int delay, out SignalOrder signalOrder, out double percentageMatch, out string errorMessage, int minimumPointsToMatch)
        {
            signalOrder = SignalOrder.RevoStartsFirst;
            // GPS values at or below -0.1 are excluded from every correlation.
            double flagThreshold = -0.1;

            if (!FindDelayWithFlagged(gpsTraj, revoTraj, out delay, out percentageMatch, out errorMessage, minimumPointsToMatch, flagThreshold))
                return false;

            if (delay < 0)
            {
                signalOrder = SignalOrder.GPSStartsFirst;
                delay = -delay;
            }
            else if (delay == 0)
            {
                signalOrder = SignalOrder.Same;
            }

            return true;
        }

        /// <summary>
        /// Same time mapping as FindTimeOffset, with the flagged signal in the role of signal1.
        /// </summary>
        public static bool FindTimeOffsetForFlagged(double[] flaggedSignal, double[] nonFlaggedSignal, double[] flaggedSignalTimes, double[] nonFlaggedSignalTimes, out double timeOffset, out string errorMessage, int minimumPointsToMatch = 1000, double flagThreshold = double.MinValue)
        {
            timeOffset = 0;

            int delay;
            double percentageMatch;
            if (!FindDelayWithFlagged(flaggedSignal, nonFlaggedSignal, out delay, out percentageMatch, out errorMessage, minimumPointsToMatch, flagThreshold))
                return false;

            if (delay >= 0)
                timeOffset = flaggedSignalTimes[0] - nonFlaggedSignalTimes[delay];
            else
                timeOffset = flaggedSignalTimes[-delay] - nonFlaggedSignalTimes[0];

            return true;
        }

        /// <summary>
        /// Mirrors FindDelay, but it works on start indices into the original arrays instead of
        /// copied blocks, so each alignment can filter its own pairs. With the default threshold of
        /// double.MinValue, only values equal to double.MinValue, or NaN, are dropped.
        /// </summary>
        public static bool FindDelayWithFlagged(double[] flaggedSignal, double[] nonFlaggedSignal, out int delay, out double percentageMatch, out string errorMessage, int minimumPointsToMatch = 1000, double flagThreshold = double.MinValue)
        {
            errorMessage = string.Empty;
            delay = 0;
            percentageMatch = 0;

            if (flaggedSignal == null || nonFlaggedSignal == null)
            {
                errorMessage = "Cannot calculate delay between signals if any are null.";
                return false;
            }

            if (minimumPointsToMatch < 1)
            {
                errorMessage = "Invalid number of match points in delay function.";
                return false;
            }

            if (flaggedSignal.Length < minimumPointsToMatch || nonFlaggedSignal.Length < minimumPointsToMatch)
            {
                errorMessage = "Insufficient points in data set in delay function.";
                return false;
            }

            int longerLength = nonFlaggedSignal.Length;
            int shorterLength = flaggedSignal.Length;
            // Equal lengths count the flagged signal as the longer one.
            bool nonFlaggedIsLonger = nonFlaggedSignal.Length > flaggedSignal.Length;
            if (!nonFlaggedIsLonger)
            {
                longerLength = flaggedSignal.Length;
                shorterLength = nonFlaggedSignal.Length;
            }

            int correlationCount = shorterLength + longerLength - (2 * minimumPointsToMatch - 1);
            double[] correlations = new double[correlationCount];
            int correlationIndex = 0;
            int overlapSteps = shorterLength - minimumPointsToMatch;

            // Leading edge: the end of the shorter signal overlaps the start of the longer one.
            int blockSize = minimumPointsToMatch;
            int shorterStart = shorterLength - blockSize;
            // FilterAndCorrelate takes the flagged start before the non-flagged start, so the two
            // starts swap depending on which signal is the shorter one.
            for (int i = 0; i < overlapSteps; i++)
            {
                if (nonFlaggedIsLonger)
                    correlations[correlationIndex++] = FilterAndCorrelate(blockSize, flaggedSignal, nonFlaggedSignal, shorterStart, 0, flagThreshold);
                else
                    correlations[correlationIndex++] = FilterAndCorrelate(blockSize, flaggedSignal, nonFlaggedSignal, 0, shorterStart, flagThreshold);
                blockSize++;
                shorterStart--;
            }

            // Full overlap: the shorter signal slides along the longer one.
            int middleCount = correlationCount - 2 * overlapSteps;
            if (longerLength == shorterLength)
            {
                correlations[correlationIndex++] = FilterAndCorrelate(longerLength, flaggedSignal, nonFlaggedSignal, 0, 0, flagThreshold);
            }
            else
            {
                blockSize = shorterLength;
                for (int offset = 0; offset < middleCount; offset++)
                {
                    if (nonFlaggedIsLonger)
                        correlations[correlationIndex++] = FilterAndCorrelate(blockSize, flaggedSignal, nonFlaggedSignal, 0, offset, flagThreshold);
                    else
                        correlations[correlationIndex++] = FilterAndCorrelate(blockSize, flaggedSignal, nonFlaggedSignal, offset, 0, flagThreshold);
                }
            }

            // Trailing edge: the start of the shorter signal overlaps the end of the longer one.
            blockSize = shorterLength - 1;
            // Starts at L - (S - 1) and moves forward as the block shrinks, so the blocks end at
            // the last longer sample.
            int longerStart = longerLength - blockSize;
            for (int i = 0; i < overlapSteps; i++)
            {
                if (nonFlaggedIsLonger)
                    correlations[correlationIndex++] = FilterAndCorrelate(blockSize, flaggedSignal, nonFlaggedSignal, 0, longerStart, flagThreshold);
                else
                    correlations[correlationIndex++] = FilterAndCorrelate(blockSize, flaggedSignal, nonFlaggedSignal, longerStart, 0, flagThreshold);
                blockSize--;
                longerStart++;
            }

            // Alignments rejected by FilterAndCorrelate contribute 0, so they can still be the
            // maximum when every real correlation is negative.
            percentageMatch = Math.Abs(correlations.Max()) * 100;
            delay = correlations.ToList().IndexOf(correlations.Max()) - overlapSteps;

            if (!nonFlaggedIsLonger)
                delay = -delay;

            return true;
        }

        /// <summary>
        /// Walks both signals in step over fullBlockSize samples from their start indices. Only the
        /// pairs whose flagged value exceeds flagThreshold are kept, and the Pearson correlation of
        /// the surviving pairs is returned.
        /// </summary>
        private static double FilterAndCorrelate(int fullBlockSize, double[] flaggedSignal, double[] nonFlaggedSignal, int flaggedStartIndex, int nonFlaggedStartIndex, double flagThreshold)
        {
            var flaggedValues = new List<double>(fullBlockSize);
            var nonFlaggedValues = new List<double>(fullBlockSize);

            int flaggedIndex = flaggedStartIndex;
            int nonFlaggedIndex = nonFlaggedStartIndex;
            for (int i = 0; i < fullBlockSize; i++)
            {
                // A NaN flagged value fails this comparison, so it is dropped like a flagged one.
                if (flaggedSignal[flaggedIndex] > flagThreshold)
                {
                    flaggedValues.Add(flaggedSignal[flaggedIndex]);
                    nonFlaggedValues.Add(nonFlaggedSignal[nonFlaggedIndex]);
                }
                flaggedIndex++;
                nonFlaggedIndex++;
            }

            // Too few unflagged values to give a meaningful correlation.
            if (flaggedValues.Count < fullBlockSize / 3)
                return 0;

            // Reached only when at least fullBlockSize / 3 pairs survive, with integer division: a
            // block of 1000 needs 333 kept pairs.
            return Correlation.Pearson(flaggedValues, nonFlaggedValues);
        }
    }
}
