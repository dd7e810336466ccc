/*
 * Linear resampling and interpolation helpers built on the LinearSpline class from
 * MathNet.Numerics. The index-based LinearInterpolateY and Resample overloads place the input on x
 * = 1..N and funnel into LinearInterpolateXY, as does ResampleOnFixedX with an evenly spaced x
 * range. Angle interpolation wraps both ends into [-180, 180] and moves the short way round.
 * FindInterpolationPointInSortedArray gives the lower index and fraction that
 * InterpolateBetweenPoints and the angle methods consume.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarviTor.Utilities.DataProcessing
{
    public static class Interpolation
    {
        /// <summary>
        /// Materialises the deferred result of the IEnumerable overload into an array.
        /// </summary>
        public static bool LinearInterpolateY(double[] inputData, int pointsInOutput, out double[] outputData, out string errorMessage)
        {
            outputData = null;
            IEnumerable<double> interpolated;
            if (LinearInterpolateY(inputData, pointsInOutput, out interpolated, out errorMessage))
            {
                outputData = interpolated.ToArray();
                return true;
            }
            return false;
        }

        public static bool LinearInterpolateY(List<double> inputData, int pointsInOutput, out List<double> outputData, out string errorMessage)
        {
            outputData = null;
            IEnumerable<double> interpolated;
            if (LinearInterpolateY(inputData.ToArray(), pointsInOutput, out interpolated, out errorMessage))
            {
                outputData = interpolated.ToList();
                return true;
            }
            return false;
        }

        public static bool LinearInterpolateY(double[] inputData, int pointsInOutput, out IEnumerable<double> outputData, out string errorMessage)
        {
            outputData = null;
            errorMessage = string.Empty;

            if (inputData == null || inputData.Length == 0)
            {
                errorMessage = "No input data for interpolation.";
                return false;
            }

            int inputCount = inputData.Length;

            if (pointsInOutput <= 0)
            {
                errorMessage = "Invalid number of points requested in interpolation output.";
                return false;
            }

            // Input samples sit at x = 1..N. Output x values are spread at N / P steps from 1, so
            // the last one is 1 + (P - 1) * N / P. When P > N this lies past the last input x.
            // Example: N = 4, P = 8 gives 1, 1.5, …, 4.5.
            double[] inputXData = Enumerable.Range(1, inputCount).Select(x => (double)x).ToArray();
            double relativeSpacing = (double)inputCount / (double)pointsInOutput;
            IEnumerable<double> outputXData = Enumerable.Range(1, pointsInOutput).Select(x => (x - 1d) * relativeSpacing + 1d);

            return LinearInterpolateXY(inputXData, inputData, outputXData, out outputData, out errorMessage);
        }

        /// <summary>
        /// Each input sequence is enumerated by the Count checks and again when it is copied to an
        /// array. The result is deferred: outputXData is re-enumerated and re-interpolated every
        /// time outputYData is enumerated.
        /// </summary>
        public static bool LinearInterpolateXY(IEnumerable<double> inputXData, IEnumerable<double> inputYData, IEnumerable<double> outputXData, out IEnumerable<double> outputYData, out string errorMessage)
        {
            outputYData = null;
            errorMessage = string.Empty;

            if (inputXData == null || inputXData.Count() == 0 || inputYData == null || inputYData.Count() == 0 || outputXData == null || outputXData.Count() == 0)
            {
                errorMessage = "No input data for interpolation.";
                return false;
            }

            // InterpolateSorted expects inputXData in ascending order, paired one to one with
            // inputYData.
            var interpolator = MathNet.Numerics.Interpolation.LinearSpline.InterpolateSorted(inputXData.ToArray(), inputYData.ToArray());
            outputYData = outputXData.Select(x => interpolator.Interpolate(x));
            return true;
        }

        public static bool Resample(double[] inputData, double inputRate, double outputRate, out double[] outputData, out string errorMessage)
        {
            // Example: 100 samples at an input rate of 50 and an output rate of 20 give floor(40)
            // = 40 points. A result of 0 makes LinearInterpolateY fail. inputData must be
            // non-null, because its Length is read here before any check.
            int pointsInOutput = (int)Math.Floor(inputData.Length * outputRate / inputRate);
            return LinearInterpolateY(inputData, pointsInOutput, out outputData, out errorMessage);
        }

        public static bool ResampleOnFixedX(IEnumerable<double> inputXData, IEnumerable<double> inputYData, double newXSamplingInterval, out IEnumerable<double> outputYData, out string errorMessage)
        {
            IEnumerable<double> outputXData;
            return ResampleOnFixedX(inputXData, inputYData, newXSamplingInterval, out outputXData, out outputYData, out errorMessage);
        }

        public static bool ResampleOnFixedX(IEnumerable<double> inputXData, IEnumerable<double> inputYData, double newXSamplingInterval, out IEnumerable<double> outputXData, out IEnumerable<double> outputYData, out string errorMessage)
        {
            outputXData = null;
            outputYData = null;
            errorMessage = string.Empty;

            if (inputXData == null || inputXData.Count() == 0 || inputYData == null || inputYData.Count() == 0)
            {
                errorMessage = "Null or zero input data for interpolation.";
                return false;
            }

            if (newXSamplingInterval <= 0)
            {
                errorMessage = "Invalid sampling interval.";
                return false;
            }

            // Output x runs from the smallest to the largest input x in steps of
            // newXSamplingInterval; for example, 0 to 1 in steps of 0.25 gives 0, 0.25, 0.5, 0.75
            // and 1.
            outputXData = MathNet.Numerics.Generate.LinearRange(inputXData.Min(), newXSamplingInterval, inputXData.Max());
            return LinearInterpolateXY(inputXData, inputYData, outputXData, out outputYData, out errorMessage);
        }

        /// <summary>
        /// Example: lower 10, upper 20 and scalor 0.25 give 12.5. A scalor outside 0..1
        /// extrapolates.
        /// </summary>
        public static double InterpolateBetweenPoints(double lowerValue, double upperValue, double scalor)
        {
            return lowerValue + scalor * (upperValue - lowerValue);
        }

        /// <summary>
        /// Brings the angle into [-180, 180], keeping both 180 and -180 unchanged. Example: 540
        /// becomes 180, and -190 becomes 170.
        /// </summary>
        private static double WrapAngle(double angle)
        {
            while (angle > 180d)
                angle -= 360d;
            while (angle < -180d)
                angle += 360d;
            return angle;
        }

        private static double LinearlyInterpolateAngles(double startAngle, double endAngle, double t)
        {
            startAngle = WrapAngle(startAngle);
            endAngle = WrapAngle(endAngle);

            double difference = endAngle - startAngle;
            // Example: 170 to -170 gives a difference of -340, which becomes +20, so t = 0.25
            // gives 175 instead of passing through 0. A difference of exactly ±180 keeps its sign.
            if (Math.Abs(difference) > 180d)
            {
                // Take the shorter way round.
                if (difference > 0)
                    difference -= 360d;
                else
                    difference += 360d;
            }

            return WrapAngle(startAngle + t * difference);
        }

        public static double InterpolatePlusMinus180Angle(double firstAngle, double secondAngle, double scalor)
        {
            return LinearlyInterpolateAngles(firstAngle, secondAngle, scalor);
        }

        /// <summary>
        /// Arrays shorter than two elements also raise ArgumentNullException. The lower index must
        /// be in the range 0..Length - 2, so that the next element exists.
        /// </summary>
        [Obsolete("Interpolate quaternions where possible. For angles, use the method passing single values. This signature has been maintained for backwards compatibility.")]
        public static double InterpolatePlusMinus180Angle(double[] dataArray, int indexOfLowerValue, double scalor)
        {
            if (dataArray == null || dataArray.Length < 2)
                throw new ArgumentNullException(nameof(dataArray));

            if (indexOfLowerValue < 0 || indexOfLowerValue > dataArray.Length - 2)
                throw new ArgumentOutOfRangeException(nameof(indexOfLowerValue));

            return InterpolatePlusMinus180Angle(dataArray[indexOfLowerValue], dataArray[indexOfLowerValue + 1], scalor);
        }

        /// <summary>
        /// Searches forward from initialPointsToSkip for the first element &gt;= targetValue and
        /// stores that index back into initialPointsToSkip. Reusing the counter across calls
        /// therefore only scans forward, which suits non-decreasing targets.
        /// </summary>
        public static bool FindInterpolationPointInSortedArray(double[] arrayToSearch, double targetValue, out int indexOfLowerValue, out double interpolationScalor, ref int initialPointsToSkip)
        {
            indexOfLowerValue = 0;
            interpolationScalor = 0;

            if (arrayToSearch == null || arrayToSearch.Length < 2)
                return false;

            // The Index from Select counts from the skipped position, so initialPointsToSkip is
            // added back to make it an index into the whole array.
            try
            {
                // Assumes that the raw data is in ascending order.
                int aboveIndex = arrayToSearch.Skip(initialPointsToSkip)
                    .Select((value, index) => new { Value = value, Index = index })
                    .First(x => x.Value >= targetValue).Index + initialPointsToSkip;

                // A target below the first element gives aboveIndex 0, so lower index 0 and a
                // negative scalor.
                initialPointsToSkip = aboveIndex;

                if (aboveIndex == 0)
                    indexOfLowerValue = 0;
                else
                    indexOfLowerValue = aboveIndex - 1;
            }
            catch
            {
                // Reached when no element is >= targetValue, because First throws. The last
                // segment is used, so the scalor comes out above 1.
                initialPointsToSkip = arrayToSearch.Length - 1;
                indexOfLowerValue = initialPointsToSkip - 1;
            }

            // Example: array 0, 10, 20 and target 15 give aboveIndex 2, lower index 1 and scalor
            // (15 - 10) / (20 - 10) = 0.5.
            interpolationScalor = (targetValue - arrayToSearch[indexOfLowerValue]) / (arrayToSearch[indexOfLowerValue + 1] - arrayToSearch[indexOfLowerValue]);
            return true;
        }
    }
}
