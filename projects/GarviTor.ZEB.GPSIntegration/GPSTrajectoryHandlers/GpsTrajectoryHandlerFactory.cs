using GarviTor.ZEB.GPSIntegration.DataStructures;

namespace GarviTor.ZEB.GPSIntegration.GPSTrajectoryHandlers
{
	/// <summary>
	/// Class for generating the correct type of IGpsTrajectoryFileHandler,
	/// given a GpsDataType.
	/// </summary>
	public static class GpsTrajectoryHandlerFactory
	{
		/// <summary>
		/// Creates an instance of an IGpsTrajectoryFileHandler.
		/// </summary>
		/// <param name="gpsType">Describes which type of IGpsTrajectoryFileHandler to create.</param>
		public static IGpsTrajectoryFileHandler CreateGpsHandler(GpsDataType gpsType)
		{
			// Both NMEA types share one handler; the flag selects whether GST accuracy sentences
			// are used alongside GGA.
			switch (gpsType)
			{
				case GpsDataType.TrimbleCatalyst:
					return new CatalystGpsTrajectoryHandler();
				case GpsDataType.NMEA_GGA_GST:
					return new NmeaGpsTrajectoryHandler(true);
				case GpsDataType.NMEA_GGA_Only:
					return new NmeaGpsTrajectoryHandler(false);
				case GpsDataType.GarviTor_Standard:
					return new GarviTorStandardGPSHandler();
				// Unrecognised types return null rather than throwing, so callers must check the
				// result.
				default:
					return null;
			}
		}
	}
}
