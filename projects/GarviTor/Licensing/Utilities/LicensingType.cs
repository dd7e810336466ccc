/*
 * Holds the FlexNet server type, the anchoring type and whether a host ID may be created,
 * unchanged after construction.
 */
namespace GarviTor.Licensing.Utilities
{
    /// <summary>
    /// How a FlexNet licence is served and anchored to the machine.
    /// </summary>
    public class LicensingType
    {
        public enum FNOServerTypes
        {
            Port27000,
            ZebLocate
        }

        public enum SecureAnchoringTypes
        {
            TamperResistent,
            ZebLocateApp
        }

        public FNOServerTypes ServerType { get; }
        public SecureAnchoringTypes AnchorType { get; }
        public bool CanCreateHostID { get; }

        /// <summary>
        /// None of the values has a setter, so a different combination needs a new instance.
        /// </summary>
        public LicensingType(FNOServerTypes serverType, SecureAnchoringTypes anchorType, bool canCreateHostID)
        {
            ServerType = serverType;
            AnchorType = anchorType;
            CanCreateHostID = canCreateHostID;
        }
    }
}
