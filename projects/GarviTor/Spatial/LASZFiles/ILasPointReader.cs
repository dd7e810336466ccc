namespace GarviTor.Spatial.LASZFiles
{
    /// <summary>
    /// Defines a reader for LAS/Z files
    /// </summary>
    public interface ILasPointReader
    {
        /// <summary>
        /// Gets the header of a LAS/Z file
        /// </summary>
        laszip.net.laszip_header Header { get; }

        /// <summary>
        /// Initialises the point collection
        /// </summary>
        /// <param name="size">The size to initialise</param>
        void InitialisePointCollection(int size,laszip.net.laszip_header header);

        /// <summary>
        /// Adds a point to the collection
        /// </summary>
        /// <param name="point">The point to be added</param>
        void Add(laszip.net.laszip_point point);

        /// <summary>
        /// Gets the number of points
        /// </summary>
        int Count { get; }
    }

    /// <summary>
    /// Defines an LAS/Z reader which has a point list
    /// </summary>
    public interface ILasPointReaderPointList
    {
        /// <summary>
        /// Gets the list of points in the collection
        /// </summary>
        System.Collections.Generic.List<PointCloudPoint> Points { get; }
    }

    /// <summary>
    /// Defines an LAS/Z file reader with a point array
    /// </summary>
    public interface ILasPointReaderPointArrays
    {
        /// <summary>
        /// Gets the array with x values
        /// </summary>
        double[] XValues { get; }

        /// <summary>
        /// Gets the array with y values
        /// </summary>
        double[] YValues { get; }

        /// <summary>
        /// Gets the array with z values
        /// </summary>
        double[] ZValues { get; }
    }

    /// <summary>
    /// Defines an LAS/Z file reader with an array of GPS times
    /// </summary>
    public interface ILasPointReaderGPSTimeArray
    {
        /// <summary>
        /// Gets the array of GPS time values
        /// </summary>
        double[] GpsTime { get; }
    }

    /// <summary>
    /// Defines an LAS/Z reader with a array of x values
    /// </summary>
    public interface ILasPointReaderXArray
    {
        /// <summary>
        /// Gets the array of x values
        /// </summary>
        double[] XValues { get; }
    }

    /// <summary>
    /// Defines an LAS/Z file reader with intensity values
    /// </summary>
    public interface ILasPointReaderIntensity
    {
        /// <summary>
        /// Gets an array of intensity values
        /// </summary>
        ushort[] Intensity { get; }
    }
}
