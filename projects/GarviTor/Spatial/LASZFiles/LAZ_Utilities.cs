using System;
using System.IO;
using System.Linq;
using MathNet.Spatial.Euclidean;
using laszip.net;
using GarviTor.Maths;
using GarviTor.Spatial.PointClouds;

namespace GarviTor.Spatial.LASZFiles
{
	/// <summary>
	/// Extensions for the laszip.net library so that we can create deep copies of points, since the library won't do it (obviously, since it's written in C#, they don't have appropriate facilities for the copy constructor).
	/// </summary>
	public static class LasZipExtensions
	{
		/// <summary>
		/// Creates and returns deep copy of a given LAZ point.
		/// </summary>
		/// <param name="point">Point.</param>
		public static laszip_point DeepCopy(this laszip_point point)
		{
			// Each field is copied one by one so that the copy shares no state with the source
			// point.
			laszip_point copy = new laszip_point()
			{
				classification = point.classification,
				edge_of_flight_line = point.edge_of_flight_line,
				extended_classification = point.extended_classification,
				extended_classification_flags = point.extended_classification_flags,
				extended_number_of_returns_of_given_pulse = point.extended_number_of_returns_of_given_pulse,
				extended_point_type = point.extended_point_type,
				extended_return_number = point.extended_return_number,
				extended_scan_angle = point.extended_scan_angle,
				extended_scanner_channel = point.extended_scanner_channel,
				gps_time = point.gps_time,
				intensity = point.intensity,
				num_extra_bytes = point.num_extra_bytes,
				number_of_returns_of_given_pulse = point.number_of_returns_of_given_pulse,
				point_source_ID = point.point_source_ID,
				return_number = point.return_number,
				scan_angle_rank = point.scan_angle_rank,
				scan_direction_flag = point.scan_direction_flag,
				user_data = point.user_data,
				X = point.X,
				Y = point.Y,
				Z = point.Z
			};

			// The rgb array is copied element by element rather than by reference. This relies on
			// the new point already holding an rgb array of at least 4 elements. Without the copy,
			// later changes to the source colour would show up in the copy.
			Array.Copy(point.rgb, copy.rgb, 4);

			return copy;
		}
	}

    /// <summary>
    /// Utility that was used quite early on for reading in LAS/LAZ files
    /// </summary>
    public static class LasLazUtilities
	{
		/// <summary>
		/// LAS file extension (NB the '.' is included),
		/// </summary>
		public static string LasFileExtension { get; } = ".las";

		/// <summary>
		/// LAZ file extension (NB the '.' is included),
		/// </summary>
		public static string LazFileExtension { get; } = ".laz";

		/// <summary>
		/// Standard filter for LAS/LAZ files which may be used as the filter when prompting a load dialog.
		/// </summary>
		public static string LasLazFileFilter { get; } = "LAS Files (*.las)|*.las|LAZ Files (*.laz)|*.laz";



        /// <summary>
        /// Regular expression for matching LAS/LAZ file names.
        /// </summary>
        public static string LasLazFileRegex { get; } = @".*\.(las|LAS|laz|LAZ)$";

        /// <summary>
        /// Point data formats as given in the LAS v1.4 spec: https://www.asprs.org/wp-content/uploads/2019/07/LAS_1_4_r15.pdf, section 2.8.1
        /// </summary>
        public static byte[] PointDataFormatsThatAcceptColour { get; } = new byte[] { 2, 3, 5, 7, 10 };

        /// <summary>
        /// Creates and returns a PointCloudPoint representing a given LAZ point.
        /// </summary>
        /// <returns>The point from laz point.</returns>
        /// <param name="point">Point.</param>
        /// <param name="header">Header.</param>
        public static PointCloudPoint FromLazPoint(this laszip_point point, laszip_header header)
		{
			// The coordinates are scaled and offset by the header. Intensity, source ID, user
			// data, time, colour and classification are passed through unchanged.
			return new PointCloudPoint(
				XFromPoint(point, header),
				YFromPoint(point, header),
				ZFromPoint(point, header),
				point.intensity,
				point.point_source_ID,
				point.user_data,
				point.gps_time,
                point.rgb,
                point.classification
			);
		}

        /// <summary>
        /// Creates an returns a Vector3D representing a given LAZ point.
        /// </summary>
        /// <returns>The 3D vector from a laz point.</returns>
        /// <param name="point">Point.</param>
        /// <param name="header">Header.</param>
        public static Vector3D Vector3DFromLazPoint(this laszip_point point, laszip_header header)
		{
			return new Vector3D(
				XFromPoint(point, header),
				YFromPoint(point, header),
				ZFromPoint(point, header)
			);
		}

		/// <summary>
		/// Determines whether a given file (the string includes the full file path is in LAS or LAZ format from its file extension.
		/// </summary>
		/// <returns>True if the file extension matches the LAS or LAZ format.</returns>
		/// <param name="filePath">File path.</param>
		public static bool HasALasOrLazExtension(string filePath)
		{
			// Path.GetExtension keeps the leading '.', so the result can be compared directly with
			// the extension properties. Lower-casing makes ".LAZ" match as well. A path with no
			// extension gives an empty string, which matches neither.
			var ext = Path.GetExtension(filePath).ToLower();

			return ext == LasFileExtension || ext == LazFileExtension;
		}
		/// <summary>
		/// Gets the actual X coordinate within a given point within a given LAZ header.
		/// </summary>
		/// <returns>The x coordinate within the LAZ header.</returns>
		/// <param name="point">Point.</param>
		/// <param name="header">Header.</param>
		public static double XFromPoint(laszip_point point, laszip_header header)
		{
			// The stored integer is mapped to a real coordinate as X * scale + offset. For
			// example, X = 123456 with scale 0.01 and offset 1000 gives 2234.56.
			return point.X * header.x_scale_factor + header.x_offset;
		}

		/// <summary>
		/// Gets the actual Y coordinate within a given point within a given LAZ header.
		/// </summary>
		/// <returns>The y coordinate.</returns>
		/// <param name="point">Point.</param>
		/// <param name="header">Header.</param>
		public static double YFromPoint(laszip_point point, laszip_header header)
		{
			return point.Y * header.y_scale_factor + header.y_offset;
		}

		/// <summary>
		/// Gets the actual Z coordinate within a given point within a given LAZ header.
		/// </summary>
		/// <returns>The z coordinate.</returns>
		/// <param name="point">Point.</param>
		/// <param name="header">Header.</param>
		public static double ZFromPoint(laszip_point point, laszip_header header)
		{
			return point.Z * header.z_scale_factor + header.z_offset;
		}
	}
}
