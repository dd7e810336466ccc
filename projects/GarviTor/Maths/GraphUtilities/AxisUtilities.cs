/*
 * Picks round axis limits and tick spacings for plotting data, and can stretch one axis so both
 * axes show the same data units per unit of drawn length. GetEqualPointsPerAxisLength first rounds
 * each axis on its own through GetRoundedAxisRanges and GetRoundedAxisRange. It then widens
 * whichever axis has fewer units per length, using ResizeAxis. Rounding goes through the
 * nice-number routine at the bottom, which rounds limits up to 1, 2, 5 or 10 times a power of ten
 * and rounds tick spacings to the nearest of those.
 */
using System;

namespace GarviTor.Maths.GraphUtilities
{
    public static class AxisUtilities
    {
        /// <summary>
        /// Keeps the aspect ratio true to the data by widening only one axis, never shrinking
        /// either. For example, x 0..10 and y 0..50, both with relative length 1, give 10 and 50
        /// units per length. The x axis is then resized to a span of 50.
        /// </summary>
        public static void GetEqualPointsPerAxisLength(double xDataMin,
                                                       double xDataMax,
                                                       double xRelativeLength,
                                                       int requiredXTicks,
                                                       double yDataMin,
                                                       double yDataMax,
                                                       double yRelativeLength,
                                                       int requiredYTicks,
                                                       out double xAxisMin,
                                                       out double xAxisMax,
                                                       out double yAxisMin,
                                                       out double yAxisMax,
                                                       out double xAxisTickSpacing,
                                                       out double yAxisTickSpacing)
        {
            GetRoundedAxisRanges(xDataMin,
                                 xDataMax,
                                 requiredXTicks,
                                 yDataMin,
                                 yDataMax,
                                 requiredYTicks,
                                 out xAxisMin,
                                 out xAxisMax,
                                 out xAxisTickSpacing,
                                 out yAxisMin,
                                 out yAxisMax,
                                 out yAxisTickSpacing);

            // The lengths come from the rounded axes, not the raw data, so the comparison is
            // between what will actually be drawn.
            var xAxisLength = xAxisMax - xAxisMin;
            var yAxisLength = yAxisMax - yAxisMin;
            var xPointsPerLength = xAxisLength / xRelativeLength;
            var yPointsPerLength = yAxisLength / yRelativeLength;

            // When the two ratios are already equal, neither branch runs and the rounded ranges
            // are returned unchanged.
            if (xPointsPerLength < yPointsPerLength)
            {
                ResizeAxis(yPointsPerLength * xRelativeLength,
                           xAxisLength,
                           xAxisTickSpacing,
                           ref xAxisMin,
                           ref xAxisMax);
            }
            else if (xPointsPerLength > yPointsPerLength)
            {
                ResizeAxis(xPointsPerLength * yRelativeLength,
                           yAxisLength,
                           yAxisTickSpacing,
                           ref yAxisMin,
                           ref yAxisMax);
            }
        }

        public static void GetRoundedAxisRanges(double xDataMin,
                                                double xDataMax,
                                                int requiredXTicks,
                                                double yDataMin,
                                                double yDataMax,
                                                int requiredYTicks,
                                                out double xAxisMin,
                                                out double xAxisMax,
                                                out double xAxisTickSpacing,
                                                out double yAxisMin,
                                                out double yAxisMax,
                                                out double yAxisTickSpacing)
        {
            GetRoundedAxisRange(xDataMin,
                                xDataMax,
                                requiredXTicks,
                                out xAxisMin,
                                out xAxisMax,
                                out xAxisTickSpacing);

            GetRoundedAxisRange(yDataMin,
                                yDataMax,
                                requiredYTicks,
                                out yAxisMin,
                                out yAxisMax,
                                out yAxisTickSpacing);
        }

        /// <summary>
        /// requiredTicks must be at least 2, because the tick spacing divides by requiredTicks − 1.
        /// For example, data 3..47 with 5 ticks rounds the range 44 up to 50 and the spacing 12.5
        /// to 10, giving an axis from 0 to 50.
        /// </summary>
        public static void GetRoundedAxisRange(double dataMin,
                                               double dataMax,
                                               int requiredTicks,
                                               out double axisMin,
                                               out double axisMax,
                                               out double axisTickSpacing)
        {
            // A single value is given a span around it so the axis keeps a usable width.
            if (dataMax == dataMin)
            {
                // A value of 4 becomes 2..6, and 0 becomes −1..1, because half of zero would leave
                // the span empty.
                var halfSpan = dataMin == 0 ? 1 : Math.Abs(dataMin) / 2;
                dataMin -= halfSpan;
                dataMax += halfSpan;
            }
            var axisRange = GetRoundedAxisRange(dataMax - dataMin);
            axisTickSpacing = GetRoundedAxisRange(axisRange / (requiredTicks - 1),
                                                  true);
            // Flooring and ceiling to multiples of the spacing puts both limits on the tick grid
            // and keeps every data value inside them.
            axisMin = Math.Floor(dataMin / axisTickSpacing) * axisTickSpacing;
            axisMax = Math.Ceiling(dataMax / axisTickSpacing) * axisTickSpacing;
        }

        /// <summary>
        /// Pads the axis below by half the extra whole ticks and then sets the top so the span is
        /// exactly targetRange. With targetRange 50, currentRange 10 and tick 2, toAdd is 10, so
        /// 0..10 becomes −20..30.
        /// </summary>
        public static void ResizeAxis(double targetRange,
                                      double currentRange,
                                      double axisTickSpacing,
                                      ref double newAxisMin,
                                      ref double newAxisMax)
        {
            // The integer division rounds the half down, so the minimum moves by whole ticks and
            // stays on the grid; the maximum may then fall between ticks.
            var toAdd = (int) Math.Floor((targetRange - currentRange) / axisTickSpacing) / 2;
            newAxisMin = newAxisMin - toAdd * axisTickSpacing;
            newAxisMax = newAxisMin + targetRange;
        }

        /// <summary>
        /// A method that rounds the supplied range (or tick spacing) to a round figure that looks good as an axis plot
        /// boundary or as an axis tick spacing
        /// </summary>
        public static double GetRoundedAxisRange(double range, bool allowRoundDown = false)
        {
            // range must be positive, because Math.Log10 of zero or a negative number gives −∞ or
            // NaN. ff is the mantissa, scaled into [1, 10).
            var exponent = Math.Floor(Math.Log10(range));

            var ff = range / Math.Pow(10,
                                      exponent);

            double nf;

            // Tick spacings go to the nearest nice value, so 1.25 becomes 1, which keeps roughly
            // the requested number of ticks.
            if (allowRoundDown) // ticks
            {
                if (ff < 1.5)
                {
                    nf = 1;
                }
                else if (ff < 3)
                {
                    nf = 2;
                }
                else if (ff < 7)
                {
                    nf = 5;
                }
                else
                {
                    nf = 10;
                }
            }
            else //Limits
            {
                // Limits only ever round up, so 4.4 becomes 5 and the rounded range is never
                // smaller than the data range.
                if (ff <= 1)
                {
                    nf = 1;
                }
                else if (ff <= 2)
                {
                    nf = 2;
                }
                else if (ff <= 5)
                {
                    nf = 5;
                }
                else
                {
                    nf = 10;
                }
            }

            return nf * Math.Pow(10,
                                 exponent);
        }
    }
}
