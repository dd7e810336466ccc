// STAND-IN for the FlexNet licensing client (FlxDotNetClient), which is not part of this build.
// Its licence manager finds no trusted storage and no licence server, so it offers no features
// and every check is refused with a message naming what is missing. Nothing (no file, setting
// or date) makes it grant a licence.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FlxDotNetClient
{
    public enum ErrorCode
    {
        Success,
        LicensingServiceUnavailable
    }

    /// <summary>A licensed feature held in trusted storage.</summary>
    public interface IFeature
    {
        string Name { get; }
        string Version { get; }
        string VendorString { get; }
        DateTime? Expiration { get; }
        ErrorCode ValidStatusForAcquisition();
    }

    /// <summary>The licensing client over one trusted-storage folder.</summary>
    public class LicenseManager
    {
        public LicenseManager(string trustedStorageFolder)
        {
            StatusMessage = $"the FlexNet licensing client is not available, so the trusted storage in '{trustedStorageFolder}' cannot be read (this build carries a stand-in that always refuses)";
        }

        public ErrorCode Status => ErrorCode.LicensingServiceUnavailable;

        public string StatusMessage { get; }

        public IEnumerable<IFeature> GetFeatures(string featureName) => Enumerable.Empty<IFeature>();
    }
}
