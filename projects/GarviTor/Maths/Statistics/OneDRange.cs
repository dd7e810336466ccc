namespace GarviTor.Maths.Statistics
{
    /// <summary>
    /// Tracks the running min and max of a set of doubles. It starts inverted so that the first
    /// value sets both ends.
    /// </summary>
    public class OneDRange
    {
        /// <summary>
        /// Minimum value from the population (inclusive extent)
        /// </summary>
        public double Minimum { get; set; }

        /// <summary>
        /// Maximum value from the population (inclusive extent)
        /// </summary>
        public double Maximum { get; set; }

        /// <summary>
        /// Creates a range to be used in detemining the binning edges of a histogram
        /// </summary>
        public OneDRange()
        {
            // Until a value is added, Minimum exceeds Maximum, so IsWithinExtents is false for
            // every value.
            Minimum = double.MaxValue;
            // double.MinValue is the most negative double, not the smallest positive one, so any
            // real value replaces it.
            Maximum = double.MinValue;
        }

        /// <summary>
        /// Checks the supplied value against the current Minimum and Maximum values and updates them if required
        /// </summary>
        public void UpdateExtents(double value)
        {
            if (value < Minimum)
            {
                Minimum = value;
            }

            if (value > Maximum)
            {
                Maximum = value;
            }
        }

        /// <summary>
        /// Updates the extents of the modified instance to be the maximum of its extent and the extent of the supplied instance.
        /// </summary>
        public void Combine(OneDRange range)
        {
            // Combining with an untouched range leaves this one unchanged, because its sentinels
            // never win the comparison.
            if (range.Minimum < Minimum)
            {
                Minimum = range.Minimum;
            }

            if (range.Maximum > Maximum)
            {
                Maximum = range.Maximum;
            }
        }

        /// <summary>
        /// Returns true of the suppled value is within the current Minimum and Maximum values.
        /// </summary>
        public bool IsWithinExtents(double value)
        {
            return this.Minimum <= value && value <= this.Maximum;
        }
    }
}
