namespace GarviTor.Licensing.Utilities
{
    /// <summary>
    /// Checks whether the application's main functionality is licensed.
    /// </summary>
    public abstract class FeatureLicenceHandler
    {
        /// <summary>
        /// True when licensed; message may then carry a note for the user (such as an expiry).
        /// </summary>
        public abstract bool IsLicenceValid(out string errorMessage, out string message);

        public bool IsLicenceValid(out string errorMessage) => IsLicenceValid(out errorMessage, out _);
    }
}
