/*
 * Two mutable holders carry a point's three coordinates, either as latitude, longitude and
 * altitude or as X, Y and Z, set by the constructor and changeable through public setters.
 */
using DotSpatial.Projections;
using GarviTor.General.Utilities;
using GarviTor.WPF.Controls;
using GarviTor.WPF.DataModels;
using GarviTor.WPF.DataModels.Components;
using GarviTor.WPF.Utilities;
using Microsoft.Win32;
using System.Windows;


namespace GarviTor.DotSpatial.Utilities
{
    public class GeoLLADataPoint
    {
        // Public Properties
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }

        /// <summary>
        /// Arguments are stored unchanged, with no range check or unit conversion.
        /// </summary>
        public GeoLLADataPoint(double latitude, double longitude, double altitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }
    }

    public class GeoXYZDataPoint
    {
        // Public Properties
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// Values are copied in argument order without checks.
        /// </summary>
        public GeoXYZDataPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
