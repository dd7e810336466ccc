namespace GarviTor.ZEB.ZEBLocate
{
    public static class ZEBLocateApplicationInfo
    {
        public static string ApplicationTitle => "ZEB Locate";
        public static string LicenceFeatureName => "zeb_locate";
        /// <summary>
        /// Description reuses the title, so renaming the application also changes the licence
        /// feature description.
        /// </summary>
        public static string LicenceFeatureDescription => ApplicationTitle;
        public static string LicenceFeatureVersion => "1.0";
        /// <summary>
        /// Shares the same server and anchoring types as the Locate for Connect licence.
        /// </summary>
        public static Licensing.Utilities.LicensingType.FNOServerTypes ServerType => Licensing.Utilities.LicensingType.FNOServerTypes.ZebLocate;
        public static Licensing.Utilities.LicensingType.SecureAnchoringTypes AnchorType => Licensing.Utilities.LicensingType.SecureAnchoringTypes.ZebLocateApp;

        // Users should not be able to generate a license request from this.
        // This must be handled by the host.
        public static bool CanCreateHostID => false;
    }
}
