namespace GarviTor.Types
{
    /// <summary>
    /// The scanner that recorded a dataset.
    /// </summary>
    public enum ScannerType
    {
        Unknown,
        ZebRevo,
        ZebRevoZed,
        ZebRevoXl,
        ZebRevoZedXl,
        Horizon,
        HorizonTilt,
        Flamingo,
        Hyperion
    }
}
