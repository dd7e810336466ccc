using System;
using System.Linq;
using GarviTor.Spatial.PointClouds;

namespace GarviTor.Spatial.LASZFiles
{
    /// <summary>
    /// For reading in all point file data
    /// </summary>
	public class AllDataPointReader : ILasPointReader
	{
        /// <summary>
        /// Returning true if RGB data was found
        /// </summary>
        public bool ContainsRGB { get; private set; } = false;
        /// <summary>
        /// Intended size of arrays
        /// </summary>
        private int m_Size;

		/// <summary>
		/// Number of points contained in this instance.
		/// </summary>
		protected int m_Count;

        /// <summary>
        /// Collection of point data
        /// </summary>
		private PointCloudData m_PointCloudData = new PointCloudData();

        /// <summary>
        /// Toggling whether we need to still check the header file for colour information
        /// </summary>
        private bool m_CheckHeaderForColour = true;

        /// <summary>
        /// True if there is any chance of a RGB data, false if we know there can't be.
        /// </summary>
        private bool m_CouldContainRGB = true;

		/// <summary>
		/// Gets the number of points within this instance.
		/// </summary>
		/// <value>The count.</value>
		public int Count
		{
			get { return m_Count; }
		}

        /// <summary>
        /// Gets the Laszip header currently applied.
        /// </summary>
        /// <value>The header.</value>
		public laszip.net.laszip_header Header { get; private set; }

        /// <summary>
        /// All the all data points from the file
        /// </summary>
        /// <value>The points.</value>
        public PointCloudData Points { get { return m_PointCloudData; } }

        /// <summary>
        /// Add the specified point.
        /// </summary>
        /// <param name="point">Point.</param>
		public void Add(laszip.net.laszip_point point)
		{
            // Colour handling has three outcomes. If the point format cannot hold colour, it is
            // never looked at again. Otherwise each point is checked until the first one with a
            // non-zero R, G or B value. From then on every point's colour is copied.
            if (m_CouldContainRGB)
            {
                if (ContainsRGB)
                {
                    // ToArray gives each point its own colour array, so later changes to the
                    // reader's point buffer do not alter stored colours.
                    m_PointCloudData.RGB[m_Count] = point.rgb.ToArray();
                }
                else if (m_CheckHeaderForColour)
                {
                    // The header is consulted only once, on the first point added.
                    m_CheckHeaderForColour = false; // don't need to check next time
                    // check header for whether there is colour data
                    m_CouldContainRGB = LasLazUtilities.PointDataFormatsThatAcceptColour.Contains(Header.point_data_format);
                    // scan first point for RGB
                    if (m_CouldContainRGB)
                    {
                        ContainsRGB = CheckForRGB(point);
                    }
                }
                else // we don't check the header again
                {
                    // Reached for every point until one with colour appears. If none ever does,
                    // RGB is never allocated and stays as it was.
                    ContainsRGB = CheckForRGB(point);
                }
            }
            
			m_PointCloudData.XValues[m_Count] = LasLazUtilities.XFromPoint(point, Header);
			m_PointCloudData.YValues[m_Count] = LasLazUtilities.YFromPoint(point, Header);
			m_PointCloudData.ZValues[m_Count] = LasLazUtilities.ZFromPoint(point, Header);

			m_PointCloudData.GpsTime[m_Count] = point.gps_time;
			m_PointCloudData.Intensity[m_Count] = point.intensity;

			++m_Count;
		}

        /// <summary>
        /// Check a point for whether there is any RGB data in it
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        private bool CheckForRGB(laszip.net.laszip_point point)
        {
            // Only R, G and B decide; the fourth element is ignored. A point whose colour is all
            // zeros cannot be told apart from a point with no colour, so the array is only created
            // on the first point with a non-zero channel.
            if (point.rgb[0] > 0 || point.rgb[1] > 0 || point.rgb[2] > 0)
            {
                // create the array
                m_PointCloudData.RGB = new ushort[m_Size][];
                // give the earlier points empty RGB arrays
                for (int i=0; i<m_Count; ++i)
                {
                    // Points read before colour was detected get zero-filled arrays, so RGB stays
                    // parallel with the coordinate arrays.
                    m_PointCloudData.RGB[i] = new ushort[4];
                }
                // append the RGB information to this point
                m_PointCloudData.RGB[m_Count] = point.rgb.ToArray();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the memory requirements of this instance correctly.
        /// </summary>
        /// <param name="size">Total number of points to be expected.</param>
        /// <param name="header">The Laszip header.</param>
        public void InitialisePointCollection(int size, laszip.net.laszip_header header)
		{
            Header = header;
            // m_Size is kept because the RGB array may be created later, when the first coloured
            // point is found.
            m_Size = size;

            m_PointCloudData.XValues = new double[size];
			m_PointCloudData.YValues = new double[size];
			m_PointCloudData.ZValues = new double[size];

			m_PointCloudData.Intensity = new ushort[size];
			// RGB is not allocated here. It is created only once a coloured point is seen.
			m_PointCloudData.GpsTime = new double[size];
		}
	}
}
