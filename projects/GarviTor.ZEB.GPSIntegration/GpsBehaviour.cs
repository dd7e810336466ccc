/*
 * Choices for output point cloud format, GPS input data type and height reference. Each member
 * carries a Description attribute with display text, which can differ from the member name, such
 * as "NMEA GGA Only".
 */
using System.ComponentModel;

namespace GarviTor.ZEB.GPSIntegration
{
    public enum PointCloudFileType
    {
        [Description("LAZ")]
        LAZ,
        [Description("LAS")]
        LAS,
    }

    public enum GpsDataType
    {
        [Description("Trimble Catalyst")]
        TrimbleCatalyst,
        [Description("NMEA GGA & GST")]
        NMEA_GGA_GST,
        [Description("NMEA GGA Only")]
        NMEA_GGA_Only,
        [Description("GarviTor Standard")]
        GarviTor_Standard
    }

    public enum HeightType
    {
        [Description("Orthometric")]
        Orthometric,
        [Description("Ellipsoidal")]
        Ellipsoidal,
    }
}
