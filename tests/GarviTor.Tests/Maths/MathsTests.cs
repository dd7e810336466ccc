/*
 * Unit tests of the maths helpers, each on a small input whose answer can be worked out by hand.
 * They cover quaternion and angle conversions, cross-correlation delay finding, interpolation and
 * resampling, median and moving-mean filters, percentiles and outlier removal, two-dimensional
 * histogram binning, and degree-minute-second parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarviTor.Maths.DataProcessing;
using GarviTor.Maths.Quaternions;
using GarviTor.Maths.Statistics;
using GarviTor.Utilities.DataProcessing;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace GarviTor.Tests.Maths
{
    public class MathsTests
    {
        [Fact]
        public void RollPitchHeadingSurviveTheRoundTripThroughAQuaternion()
        {
            var rph = Vector<double>.Build.DenseOfArray(new[] { 10.0, -20.0, 135.0 });

            var q = QuaternionConversions.RPHToQuaternion(rph);
            var back = QuaternionConversions.QuaternionToRPH(q);

            // The quaternion has unit length, and every angle comes back to three decimals.
            Assert.Equal(1.0, q.Norm, 6);
            for (int i = 0; i < 3; i++)
                Assert.Equal(rph[i], back[i], 3);
        }

        [Fact]
        public void IsolatedAxisRotationTurnsByTheAngleBetweenTheTurnedAxes()
        {
            // Turning the X axis by 60 degrees about Z moves it 60 degrees away, so the isolated
            // rotation's angle, 2 acos(W), is 60.
            var sixtyAboutZ = System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitZ, (float)(Math.PI / 3));
            var q = SystemQuaternionMaths.IsolateAxisRotation(System.Numerics.Quaternion.Identity, sixtyAboutZ, System.Numerics.Vector3.UnitX);
            Assert.Equal(60, 2 * Math.Acos(q.W) * 180 / Math.PI, 3);
        }

        [Fact]
        public void HeadingOfAQuarterTurnAboutZIsNinetyDegrees()
        {
            // (√½, 0, 0, √½) is a quarter turn about Z, with no roll.
            var half = Math.Sqrt(0.5);
            Assert.Equal(90.0, QuaternionConversions.HeadingFromQuaternions(half, 0, 0, half), 6);
            Assert.Equal(0.0, QuaternionConversions.RollFromQuaternions(half, 0, 0, half), 6);
        }

        /// <summary>
        /// Two sines plus a term that steps in tenths up to 1.2. The signal is deterministic, so
        /// each run sees the same data.
        /// </summary>
        private static double[] Signal(int length) => Enumerable.Range(0, length).Select(i => Math.Sin(i * 0.37) + Math.Sin(i * 0.051) * 2 + (i * 7919 % 13) * 0.1).ToArray();

        [Fact]
        public void CrossCorrelationFindsTheDelayBetweenTwoSeries()
        {
            var source = Signal(300);
            var signal2 = source.Take(250).ToArray();
            // signal1[i] equals signal2[i + 40], so the delay is 40 and the match score is 100.
            var signal1 = source.Skip(40).Take(200).ToArray();

            Assert.True(CrossCorrelation.FindDelay(signal1, signal2, out var delay, out var match, out _, 100));
            Assert.Equal(40, delay);
            Assert.Equal(100.0, match, 6);

            // Swapping the signals flips the sign of the delay.
            Assert.True(CrossCorrelation.FindDelay(signal2, signal1, out delay, out _, out _, 100));
            Assert.Equal(-40, delay);
        }

        [Fact]
        public void CrossCorrelationOfFlaggedGpsGivesTheOrderOfTheSignals()
        {
            var source = Signal(300);
            // gps[i] equals revo[i + 25], so the Revo series starts 25 samples earlier.
            var gps = source.Skip(25).Take(200).ToArray();
            gps[50] = -1;   // flagged sample, left out of the correlation
            var revo = source.Take(260).ToArray();

            Assert.True(CrossCorrelation.FindGpsToRevoDelay(gps, revo, out var delay, out var order, out _, out _, 100));
            Assert.Equal(25, delay);
            Assert.Equal(CrossCorrelation.SignalOrder.RevoStartsFirst, order);
        }

        [Fact]
        public void CrossCorrelationRefusesTooFewPoints()
        {
            // Ten points are too few.
            Assert.False(CrossCorrelation.FindDelay(new double[10], new double[10], out _, out _, out var error, 100));
            Assert.Equal("Insufficient points in data set in delay function.", error);
        }

        [Fact]
        public void InterpolationAndResamplingFollowTheLinearSpline()
        {
            // Eight outputs over four inputs step by half an index. Positions 0, 0.5, …, 3.5 give
            // 0 to 7, and the last is extended along the final segment. Rounding removes
            // floating-point noise.
            Assert.True(Interpolation.LinearInterpolateY(new[] { 0.0, 2.0, 4.0, 6.0 }, 8, out double[] doubled, out _));
            Assert.Equal(new[] { 0.0, 1.0, 2.0, 3.0, 4.0, 5.0, 6.0, 7.0 }, doubled.Select(v => Math.Round(v, 9)));

            // At 0.5 steps the new points fall midway: 15 between 10 and 20, and 30 between 20 and
            // 40.
            Assert.True(Interpolation.ResampleOnFixedX(new[] { 0.0, 1.0, 2.0 }, new[] { 10.0, 20.0, 40.0 }, 0.5, out IEnumerable<double> x, out IEnumerable<double> y, out _));
            Assert.Equal(new[] { 0.0, 0.5, 1.0, 1.5, 2.0 }, x);
            Assert.Equal(new[] { 10.0, 15.0, 20.0, 30.0, 40.0 }, y);

            // A zero interval is refused.
            Assert.False(Interpolation.ResampleOnFixedX(new[] { 0.0 }, new[] { 1.0 }, 0, out x, out y, out var error));
            Assert.Equal("Invalid sampling interval.", error);
        }

        [Fact]
        public void ClosestPointIsAnIndexIntoTheUnsortedInput()
        {
            // 4.9 is nearest to 5.0, which is at index 0 of the input as given, not of a sorted
            // copy.
            Assert.True(CollectionSearches.FindClosestPointInArray(new[] { 5.0, 1.0, 3.0 }, 4.9, out var index));
            Assert.Equal(0, index);
        }

        [Fact]
        public void InterpolatedAnglesTakeTheShortWayRoundTheWrap()
        {
            // Going from 170 through 180 to -160 is 30 degrees, so halfway is 185, which wraps to
            // -175.
            Assert.Equal(-175.0, Interpolation.InterpolatePlusMinus180Angle(170, -160, 0.5), 9);

            int skip = 0;
            // 5 lies between 3, at index 2, and 7, a fraction (5 - 3) / (7 - 3) = 0.5 of the way.
            Assert.True(Interpolation.FindInterpolationPointInSortedArray(new[] { 0.0, 1.0, 3.0, 7.0 }, 5.0, out var lower, out var scalor, ref skip));
            Assert.Equal(2, lower);
            Assert.Equal(0.5, scalor, 9);
        }

        [Fact]
        public void MedianFilterRemovesSpikesAndMovingMeanSmooths()
        {
            var data = new[] { 1.0, 1.0, 9.0, 1.0, 1.0, 1.0, -7.0, 1.0, 1.0 };
            // With a window of three, a single spike is outvoted by its two neighbours, and the
            // ends stay at 1.
            Assert.True(Filtering.CentredMedianFilter(data, 3, out var filtered, out _));
            Assert.All(filtered, v => Assert.Equal(1.0, v));
            Assert.False(Filtering.CentredMedianFilter(new double[0], 3, out _, out var error));
            Assert.Equal("No data to apply median filter to.", error);

            // At the ends the window holds two values: (0 + 3) / 2 = 1.5 and (6 + 9) / 2 = 7.5.
            // Inside, (0 + 3 + 6) / 3 = 3 and (3 + 6 + 9) / 3 = 6.
            var mean = Filtering.MovingMeanWindow(new[] { 0.0, 3.0, 6.0, 9.0 }, 3).ToArray();
            Assert.Equal(new[] { 1.5, 3.0, 6.0, 7.5 }, mean);
        }

        [Fact]
        public void PercentilesInterpolateTheSortedData()
        {
            var data = new List<double> { 5, 1, 4, 2, 3 };
            // The median of the unsorted list is 3.
            Assert.True(Statistics.Percentile(data, 50, out var median));
            Assert.Equal(3.0, median);
            // The 30th percentile of five sorted values sits at position 0.3 × 4 = 1.2, which
            // gives 10 + 0.2 × 10 = 12.
            Assert.True(Statistics.PercentileSortedData(new[] { 0.0, 10.0, 20.0, 30.0, 40.0 }, 30, out var p30));
            Assert.Equal(12.0, p30, 9);
            // Percentiles above 100 are refused.
            Assert.False(Statistics.PercentileSortedData(data, 101, out _));
        }

        [Fact]
        public void OutliersBeyondTheInterquartileFenceAreRemoved()
        {
            // The value 50, at index 3, lies far outside the others.
            var data = new[] { 10, 11, 10.5, 50, 9.5, 10.2, 9.8, 10.1, 10.3, 10.7 }.Select((d, i) => (Index: i, Dimension: d)).ToList();
            // The list is replaced by reference. The result starts with 9.5, the smallest value,
            // which was at index 4.
            Statistics.RemoveOutliersByDimension(ref data);
            Assert.DoesNotContain(data, d => d.Index == 3);
            Assert.Equal(9, data.Count);
            Assert.Equal(9.5, data[0].Dimension);
        }

        [Fact]
        public void HistogramCountsPutEachPointInItsBin()
        {
            // Bins are indexed [x, y]. Point 0 (0.5, 0.5) goes in [0, 0], point 1 (1.5, 0.5) in
            // [1, 0], and points 2 (1.7, 1.5) and 3 (2, 2) in [1, 1]. Point 4, at x = 5, is
            // outside and dropped.
            var x = new[] { 0.5, 1.5, 1.7, 2.0, 5.0 };
            var y = new[] { 0.5, 0.5, 1.5, 2.0, 0.0 };
            var edges = new[] { 0.0, 1.0, 2.0 };

            HistCounts2.Run(x, y, edges, edges, out List<int>[,] searched);
            Assert.Equal(new[] { 0 }, searched[0, 0]);
            Assert.Equal(new[] { 1 }, searched[1, 0]);
            Assert.Equal(new[] { 2, 3 }, searched[1, 1]);   // the last edge is closed
            // An empty bin is left null.
            Assert.Null(searched[0, 1]);

            // The overload given the bin width 1.0 bins the points the same way.
            HistCounts2.Run(x, y, edges, edges, 1.0, out List<int>[,] calculated);
            Assert.Equal(new[] { 2, 3 }, calculated[1, 1]);
            // x and y of different lengths throw.
            Assert.Throws<ArgumentException>(() => HistCounts2.Run(x, new[] { 1.0 }, edges, edges, out List<int>[,] _));
        }

        [Fact]
        public void DegreesMinutesSecondsBecomeDecimalDegrees()
        {
            // 51.3030 reads as 51 degrees, 30 minutes and 30 seconds: 51 + 0.5 + 30/3600 =
            // 51.508333.
            Assert.True(Angles.DegMinSecToDecimalDegrees("51.3030", out var degrees));
            Assert.Equal(51.508333333, degrees, 8);
            Assert.True(Angles.DegMinSecToDecimalDegrees("12.3045", out degrees));
            Assert.Equal(12 + 30 / 60.0 + 45 / 3600.0, degrees, 8);
            Assert.True(Angles.DegMinSecToDecimalDegrees("-12.3045", out degrees));
            Assert.Equal(-(12 + 30 / 60.0 + 45 / 3600.0), degrees, 8);
            Assert.False(Angles.DegMinSecToDecimalDegrees("x.30", out _));
            // One minute digit is tens of minutes; fractional seconds read the same on a comma-decimal machine.
            Assert.True(Angles.DegMinSecToDecimalDegrees("12.3", out degrees));
            Assert.Equal(12.5, degrees, 8);
            Assert.True(GPSIntegration.GpsFileTests.InCommaDecimalCulture(() => Angles.DegMinSecToDecimalDegrees("12.300630", out degrees)));
            // "12.300630" is 30 minutes and 06.30 seconds, that is 6.3 seconds.
            Assert.Equal(12 + 30 / 60.0 + 6.3 / 3600.0, degrees, 8);

            // 190 wraps to -170.
            Assert.Equal(-170.0, Angles.CoerceAngleTo180(190), 9);
            // The mean of 170 and -170 is taken across the wrap, giving 180 rather than 0.
            Assert.True(Angles.AverageAnglesInPlusMinus180(new[] { 170.0, -170.0 }, out var average, out _));
            Assert.Equal(180.0, average, 9);
        }
    }
}
