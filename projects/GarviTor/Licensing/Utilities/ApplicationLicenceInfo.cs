namespace GarviTor.Licensing.Utilities
{
    /// <summary>
    /// A tool's identity for the licence checks: its title and the product each licensing vendor
    /// knows it by.
    /// </summary>
    public abstract class ApplicationLicenceInfo
    {
        public abstract string ApplicationTitle { get; }
        public abstract VelnonorLicensing.ProductDescription VelnonorProductDescription { get; }
        public abstract WibuLicensing.Product WibuProduct { get; }
    }
}
