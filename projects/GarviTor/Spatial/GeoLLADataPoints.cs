namespace GarviTor.Spatial
{
	/// <summary>
	/// This class represent a geographical LLA point for GIS use
	/// </summary>
	public class GeoLLADataPoint
	{
		/// <summary>
		/// Gets or sets the latitude
		/// </summary>
		/// <value>The latitude.</value>
		public double Latitude { get; set; }

		/// <summary>
		/// Gets or sets the longitude.
		/// </summary>
		/// <value>The longitude.</value>
		public double Longitude { get; set; }

		/// <summary>
		/// Gets or sets the altitude.
		/// </summary>
		/// <value>The altitude.</value>
		public double Altitude { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:GarviTor.Spatial.GeoLLADataPoint"/> class.
		/// </summary>
		/// <param name="latitude">Latitude.</param>
		/// <param name="longitude">Longitude.</param>
		/// <param name="altitude">Altitude.</param>
		public GeoLLADataPoint(double latitude, double longitude, double altitude)
		{
			// Values are stored as given, with no range check or unit conversion.
			Latitude = latitude;
			Longitude = longitude;
			Altitude = altitude;
		}
	}

	/// <summary>
	/// This class represent a geographical LLA point for GIS use with a timestamp
	/// </summary>
	public class TimedGeoLLADataPoint
	{
		/// <summary>
		/// The LLA position
		/// </summary>
		public GeoLLADataPoint LLA;

		/// <summary>
		/// Gets or sets the timestamp.
		/// </summary>
		/// <value>The timestamp.</value>
		public double Timestamp { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:GarviTor.Spatial.TimedGeoLLADataPoint"/> class.
		/// </summary>
		/// <param name="latitude">Latitude.</param>
		/// <param name="longitude">Longitude.</param>
		/// <param name="altitude">Altitude.</param>
		/// <param name="time">The timestamp.</param>
		public TimedGeoLLADataPoint(double latitude, double longitude, double altitude, double time)
		{
			// Each timed point creates its own GeoLLADataPoint. LLA is a public field, so callers
			// can replace it or set it to null.
			LLA = new GeoLLADataPoint(latitude, longitude, altitude);
			Timestamp = time;
		}
	}
}
