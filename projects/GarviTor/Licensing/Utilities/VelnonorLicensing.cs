namespace GarviTor.Licensing.Utilities
{
    /// <summary>
    /// The products licensed through Velnonor.
    /// </summary>
    public class VelnonorLicensing
    {
        public enum ProductDescription
        {
            Scene
        }

        public static ProductDescription GetLatestSceneProductDescription() => ProductDescription.Scene;
    }
}
