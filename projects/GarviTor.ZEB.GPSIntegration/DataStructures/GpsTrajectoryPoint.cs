/*
 * Holds one GPS trajectory sample: a position in either projected XYZ or
 * latitude/longitude/altitude form, with an accuracy value, an index and a time that defaults to
 * 0.
 */
using GarviTor.Spatial;

namespace GarviTor.ZEB.GPSIntegration.DataStructures
{
    public class GpsTrajectoryPoint
    {
        #region Constructors

        /// <summary>
        /// Each constructor sets only one of XYZ or LLA and leaves the other at its default until
        /// assigned.
        /// </summary>
        public GpsTrajectoryPoint(GeoXYZDataPoint xyz, double accuracy, int gpsIndex, double time = 0)
        {
            XYZ = xyz;
            Accuracy = accuracy;
            GpsIndex = gpsIndex;
            Time = time;
        }

        public GpsTrajectoryPoint(GeoLLADataPoint lla, double accuracy, int gpsIndex, double time = 0)
        {
            LLA = lla;
            Accuracy = accuracy;
            GpsIndex = gpsIndex;
            Time = time;
        }

        #endregion

        #region Properties

        public GeoXYZDataPoint XYZ { get; set; }

        public GeoLLADataPoint LLA { get; set; }

        public double Accuracy { get; set; }

        public int GpsIndex { get; set; }

        public double Time { get; set; }

        #endregion
    }
}
