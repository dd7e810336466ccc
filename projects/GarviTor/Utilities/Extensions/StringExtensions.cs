namespace GarviTor.Utilities.Extensions
{
    /// <summary>
    /// Works when called on a null string; whitespace-only text counts as non-empty.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Check the string is not null or empty.
        /// </summary>
        public static bool NotNullOrEmpty(this string text) => string.IsNullOrEmpty(text) == false;
    }
}
