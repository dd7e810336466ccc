using System.Collections.Generic;
using System.Linq;
using ProjNet.CoordinateSystems;

namespace GarviTor.DotSpatial.Utilities.Projections
{
    /// <summary>
    /// The projected coordinate systems the tools offer, by the names that the options store:
    /// the system "UtmWgs1984" with zones such as "WGS1984UTMZone30N", or an EPSG code of one of
    /// those zones (32601 to 32660 north, 32701 to 32760 south).
    /// </summary>
    public static class ProjectionTypeInformation
    {
        private const string s_UtmWgs1984 = "UtmWgs1984";
        private const int s_UtmZoneCount = 60;
        private const int s_EpsgUtmNorth = 32600;
        private const int s_EpsgUtmSouth = 32700;

        public static IEnumerable<string> GetValidProjectionSystemNames() => new[] { s_UtmWgs1984 };

        /// <summary>
        /// The zones of a system; none for a system that is not known.
        /// </summary>
        public static IEnumerable<string> GetValidProjectionZones(string projectionSystem)
        {
            if (projectionSystem != s_UtmWgs1984)
                return Enumerable.Empty<string>();
            return new[] { "N", "S" }.SelectMany(hemisphere => Enumerable.Range(1, s_UtmZoneCount).Select(zone => UtmZoneName(zone, hemisphere == "N")));
        }

        private static string UtmZoneName(int zone, bool north) => $"WGS1984UTMZone{zone}{(north ? "N" : "S")}";

        /// <summary>
        /// The coordinate system named by a non-zero EPSG code, else by the system and zone names.
        /// </summary>
        internal static bool GetProjection(string projectionSystem, string zone, int epsgCode, out ProjectedCoordinateSystem projection, out string errorMessage)
        {
            projection = null;
            errorMessage = "";
            if (epsgCode != 0)
            {
                var north = epsgCode > s_EpsgUtmNorth && epsgCode <= s_EpsgUtmNorth + s_UtmZoneCount;
                var south = epsgCode > s_EpsgUtmSouth && epsgCode <= s_EpsgUtmSouth + s_UtmZoneCount;
                if (!north && !south)
                {
                    errorMessage = $"EPSG code {epsgCode} is not supported (WGS 1984 UTM zones only: 32601 to 32660 and 32701 to 32760).";
                    return false;
                }
                projection = ProjectedCoordinateSystem.WGS84_UTM(epsgCode - (north ? s_EpsgUtmNorth : s_EpsgUtmSouth), north);
                return true;
            }
            if (!GetValidProjectionSystemNames().Contains(projectionSystem))
            {
                errorMessage = $"Unknown coordinate system '{projectionSystem}'.";
                return false;
            }
            for (int utmZone = 1; utmZone <= s_UtmZoneCount; utmZone++)
            {
                foreach (var north in new[] { true, false })
                {
                    if (UtmZoneName(utmZone, north) == zone)
                    {
                        projection = ProjectedCoordinateSystem.WGS84_UTM(utmZone, north);
                        return true;
                    }
                }
            }
            errorMessage = $"Unknown zone '{zone}' of coordinate system '{projectionSystem}'.";
            return false;
        }
    }
}
