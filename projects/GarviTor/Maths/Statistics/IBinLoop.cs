namespace GarviTor.Maths.Statistics
{
    /// <summary>
    /// Maps a value to a bin index.
    /// </summary>
    public interface IBinLoop
    {
        bool IsInBounds(double valueToBin);
        /// <summary>
        /// Returns false when the value cannot be binned.
        /// </summary>
        bool Bin(double valueToBin, out int index);
    }
}
