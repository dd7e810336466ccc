using GarviTor.Spatial;
using GarviTor.Types;

namespace GarviTor.Hardware.Mounts
{
    /// <summary>
    /// The scanner and its mount, which fix the lever arms from the scanner to its reference point.
    /// </summary>
    public class MountDetails
    {
        public ScannerType ScannerType { get; set; }
        public MountType MountType { get; set; }
        /// <summary>
        /// Height of the monopod in metres, used on a monopod mount.
        /// </summary>
        public double MonopodHeight { get; set; }
        /// <summary>
        /// Offset of the scanner entered by the user, used on a backpack mount.
        /// </summary>
        public GeoXYZDataPoint ScannerOffset { get; set; } = new GeoXYZDataPoint(0, 0, 0);
    }
}
