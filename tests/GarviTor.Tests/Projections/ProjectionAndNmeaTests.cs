/*
 * Tests projection between latitude/longitude/altitude and UTM, selected either by system and zone
 * name or by EPSG code, and checks the errors for unknown inputs. It also tests reading and
 * writing NMEA GGA and GST sentences. The expected values are worked out from the sentence fields
 * and from the zone geometry.
 */
using System.Collections.Generic;
using System.Linq;
using GarviTor.DotSpatial.Utilities;
using GarviTor.DotSpatial.Utilities.NMEAUtilites;
using GarviTor.DotSpatial.Utilities.Projections;
using GarviTor.Spatial;
using Xunit;

namespace GarviTor.Tests.Projections
{
    public class ProjectionAndNmeaTests
    {
        /// <summary>
        /// These names are matched by the projection lookup exactly as written.
        /// </summary>
        private const string s_System = "UtmWgs1984";
        private const string s_Zone = "WGS1984UTMZone30N";

        [Fact]
        public void LatitudeAndLongitudeAreProjectedToUtmAndBack()
        {
            // On zone 30's central meridian the easting is 500000 m; the northing is the scaled meridian arc.
            var points = new DotSpatial3DPointSet(new[] { new GeoLLADataPoint(51.5, -3.0, 100), new GeoLLADataPoint(51.6, -2.5, 50) });
            // A code of 0 means the system and zone names select the projection.
            Assert.True(Projecting.ProjectFromLatLonAlt(points, s_System, s_Zone, 0, out var projected, out var error), error);
            var xyz = projected.ToList();
            Assert.Equal(500000, xyz[0].X, 3);
            Assert.Equal(5705429.17, xyz[0].Y, 1);
            // The altitude passes through unchanged.
            Assert.Equal(100, xyz[0].Z);

            // The EPSG code of the same zone gives the same result.
            Assert.True(Projecting.ProjectFromLatLonAlt(points, "", "", 32630, out var byEpsg, out error), error);
            // EPSG 32630 is WGS 84 / UTM zone 30N, so the second point agrees to 6 decimals.
            Assert.Equal(xyz[1].X, byEpsg.ToList()[1].X, 6);

            Assert.True(Projecting.ProjectToLatLonAlt(xyz, s_System, s_Zone, 0, out var back, out error), error);
            var lla = back.ToList();
            Assert.Equal(51.6, lla[1].Latitude, 8);
            Assert.Equal(-2.5, lla[1].Longitude, 8);
            Assert.Equal(50, lla[1].Altitude);

            // UTM is already in metres, so the conversion factor is exactly 1.
            Assert.True(Projecting.GetConversionFromMetres(s_System, s_Zone, 0, out var scalar, out _));
            Assert.Equal(1.0, scalar);
        }

        [Fact]
        public void UnknownSystemsZonesAndCodesAreRefused()
        {
            var points = new DotSpatial3DPointSet(new[] { new GeoLLADataPoint(51.5, -3.0, 0) });
            // Zone 61 does not exist in UTM, which numbers its zones 1 to 60.
            Assert.False(Projecting.ProjectFromLatLonAlt(points, s_System, "WGS1984UTMZone61N", 0, out _, out var error));
            Assert.Equal("Unknown zone 'WGS1984UTMZone61N' of coordinate system 'UtmWgs1984'.", error);
            Assert.False(Projecting.GetConversionFromMetres("Lambert", s_Zone, 0, out _, out error));
            Assert.Equal("Unknown coordinate system 'Lambert'.", error);
            // A non-zero code is acted on even when valid names are given, and code 27700 is
            // refused.
            Assert.False(Projecting.ProjectFromLatLonAlt(points, s_System, s_Zone, 27700, out _, out error));
            Assert.StartsWith("EPSG code 27700 is not supported", error);

            Assert.Contains(s_System, ProjectionTypeInformation.GetValidProjectionSystemNames());
            Assert.Equal(120, ProjectionTypeInformation.GetValidProjectionZones(s_System).Count());
            Assert.Contains(s_Zone, ProjectionTypeInformation.GetValidProjectionZones(s_System));
            // An unknown system gives an empty list rather than an error.
            Assert.Empty(ProjectionTypeInformation.GetValidProjectionZones("Lambert"));
        }

        [Fact]
        public void GgaAndGstSentencesAreRead()
        {
            const string gga = "$GPGGA,123519.50,4807.038,N,01131.000,W,1,08,0.9,545.4,M,46.9,M,,*7E";
            Assert.True(NmeaSentences.HasGgaId(gga));
            Assert.False(NmeaSentences.HasGstId(gga));

            var fix = NmeaSentences.PositionAndHdopFromGgaSentence(gga, false, 0);
            // The time field 123519.50 is read as seconds of day: 43200 + 2100 + 19.5 = 45319.5.
            Assert.Equal(12 * 3600 + 35 * 60 + 19.5, fix.Item1.Timestamp, 9);
            // The field 4807.038 is 48 degrees and 7.038 minutes; the longitude is 11 degrees 31
            // minutes, made negative by the W.
            Assert.Equal(48 + 7.038 / 60, fix.Item1.LLA.Latitude, 9);
            Assert.Equal(-(11 + 31.0 / 60), fix.Item1.LLA.Longitude, 9);
            Assert.Equal(545.4, fix.Item1.LLA.Altitude, 9);
            // The second item is the HDOP.
            Assert.Equal(0.9, fix.Item2);
            // The ellipsoidal height adds the geoid separation, and any user offset on top.
            Assert.Equal(545.4 + 46.9 + 2, NmeaSentences.PositionAndHdopFromGgaSentence(gga, true, 2).Item1.LLA.Altitude, 9);

            // The last three numeric fields give the latitude, longitude and altitude deviations.
            var sigmas = NmeaSentences.StandardDeviationsFromGstSentence("$GPGST,123519.50,0.006,0.023,0.020,273.6,0.023,0.020,0.031*5B");
            Assert.Equal((0.023, 0.020, 0.031), (sigmas.LLA.Latitude, sigmas.LLA.Longitude, sigmas.LLA.Altitude));
            Assert.Equal(fix.Item1.Timestamp, sigmas.Timestamp);

            // A bad checksum, a short sentence and a sentence without a fix give nothing.
            Assert.Null(NmeaSentences.PositionAndHdopFromGgaSentence(gga.Replace("*7E", "*7F"), false, 0));
            // A sentence cut short after the latitude gives null.
            Assert.Null(NmeaSentences.PositionAndHdopFromGgaSentence("$GPGGA,123519,4807.038,N", false, 0));
            // A fix quality of 0 means there is no fix, so the result is null, even though every
            // other field is present.
            Assert.Null(NmeaSentences.PositionAndHdopFromGgaSentence("$GPGGA,123519.50,4807.038,N,01131.000,W,0,08,0.9,545.4,M,46.9,M,,", false, 0));
            Assert.Null(NmeaSentences.StandardDeviationsFromGstSentence("$GPGST,123519.50,0.006"));
        }

        [Fact]
        public void WrittenGgaSentencesReadBackToTheSamePositions()
        {
            // Southern and eastern coordinates and a negative altitude exercise the hemisphere
            // letters and signs.
            var positions = new List<GeoLLADataPoint> { new GeoLLADataPoint(51.123456789, -0.5, 12.345), new GeoLLADataPoint(-33.9, 151.2, -4) };
            // 3661.25 s is 01:01:01.25, and 86399.5 s is the last half second of the day.
            var times = new List<double> { 3661.25, 86399.5 };

            Assert.True(NmeaSentences.CreateGPGGAFromLLAT(positions, times, out var sentences, out var error), error);
            for (int i = 0; i < positions.Count; i++)
            {
                var fix = NmeaSentences.PositionAndHdopFromGgaSentence(sentences[i], false, 0);
                Assert.Equal(times[i], fix.Item1.Timestamp, 6);
                Assert.Equal(positions[i].Latitude, fix.Item1.LLA.Latitude, 7);
                Assert.Equal(positions[i].Longitude, fix.Item1.LLA.Longitude, 7);
                Assert.Equal(positions[i].Altitude, fix.Item1.LLA.Altitude, 3);
            }
            // Position and time lists of different lengths are refused.
            Assert.False(NmeaSentences.CreateGPGGAFromLLAT(positions, times.Take(1).ToList(), out _, out _));

            // Times a hair before a whole minute or day roll over instead of showing 60 s.
            Assert.True(NmeaSentences.CreateGPGGAFromLLAT(positions, new List<double> { 3659.9999999, 86399.9996 }, out sentences, out error), error);
            // 3659.9999999 s rounds up to 01:01:00.000, and 86399.9996 s reaches a full day, which
            // wraps to 000000.000.
            Assert.StartsWith("$GPGGA,010100.000,", sentences[0]);
            Assert.StartsWith("$GPGGA,000000.000,", sentences[1]);
        }
    }
}
