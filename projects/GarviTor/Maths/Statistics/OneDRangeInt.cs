namespace GarviTor.Maths.Statistics
{
    /// <summary>
    /// The int counterpart of OneDRange. It starts inverted so that the first value sets both ends.
    /// </summary>
    public class OneDRangeInt
    {
        /// <summary>
        /// Minimum value from the population (inclusive extent)
        /// </summary>
        public int Minimum { get; set; }

        /// <summary>
        /// Maximum value from the population (inclusive extent)
        /// </summary>
        public int Maximum { get; set; }

        /// <summary>
        /// Creates a range to be used in detemining the binning edges of a histogram
        /// </summary>
        public OneDRangeInt()
        {
            // Until a value is added, Minimum exceeds Maximum, so IsWithinExtents is false for
            // every value.
            Minimum = int.MaxValue;
            Maximum = int.MinValue;
        }

        /// <summary>
        /// Checks the supplied value against the current Minimum and Maximum values and updates them if required
        /// </summary>
        public void UpdateExtents(int value)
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
        public void Combine(OneDRangeInt range)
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
        public bool IsWithinExtents(int value)
        {
            return this.Minimum <= value && value <= this.Maximum;
        }
    }
}
