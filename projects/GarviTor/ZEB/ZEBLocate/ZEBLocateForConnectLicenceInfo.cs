namespace GarviTor.ZEB.ZEBLocate
{
    public static class ZEBLocateForConnectLicenceInfo
    {
        /// <summary>
        /// Feature name differs from the application's own, though server and anchoring types match
        /// it.
        /// </summary>
        public static string LicenceFeatureName => "gps_georeferencing";
        /// <summary>
        /// Fixed text, not tied to any application title.
        /// </summary>
        public static string LicenceFeatureDescription => "Locate for Connect";
        public static string LicenceFeatureVersion => "1.0";
        public static Licensing.Utilities.LicensingType.FNOServerTypes ServerType => Licensing.Utilities.LicensingType.FNOServerTypes.ZebLocate;
        public static Licensing.Utilities.LicensingType.SecureAnchoringTypes AnchorType => Licensing.Utilities.LicensingType.SecureAnchoringTypes.ZebLocateApp;

        // Users should not be able to generate a license request from this.
        // This must be handled by the host.
        public static bool CanCreateHostID => false;
    }
}
