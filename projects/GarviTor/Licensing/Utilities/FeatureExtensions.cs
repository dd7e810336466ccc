/*
 * IFeature helpers: a feature counts as acquirable only when its status check returns Success, and
 * its vendor string is returned trimmed.
 */
using FlxDotNetClient;

namespace GarviTor.Licensing.Utilities
{
    public static class FeatureExtensions
    {
        public static bool CanBeAcquired(this IFeature feature)
        {
            return feature.ValidStatusForAcquisition() == ErrorCode.Success;
        }

        public static string TrimmedVendorString(this IFeature feature)
        {
            // A null vendor string yields null rather than throwing.
            return feature.VendorString?.Trim();
        }
    }
}
