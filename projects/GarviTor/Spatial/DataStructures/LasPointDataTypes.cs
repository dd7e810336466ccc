namespace GarviTor.Spatial.DataStructures
{
    /// <summary>
    /// Defines the types of data available from reading a LAS/Z file
    /// </summary>
    public enum LasPointDataTypes
    {
        /// <summary>
        /// Provides XYZ file values
        /// </summary>
        XYZ,
        /// <summary>
        /// Provides GPS time values
        /// </summary>
        GpsTime,
        /// <summary>
        /// Provides intensity values
        /// </summary>
        Intensity,
        /// <summary>
        /// Provides classification values
        /// </summary>
        Classification,
        /// <summary>
        /// Provides RGB values
        /// </summary>
        RGB
    }
}
