using System;
using System.Collections.Concurrent;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;

namespace GarviTor.Spatial
{
	/// <summary>
	/// This represents the data of a point cloud in an arrays structure of various dimensions
	/// </summary>
	public class PointCloudData
	{
		#region Private Member Variables

		/// <summary>
		/// Point i is element i of every non-null array, and a null array means the attribute is
		/// absent. All non-null arrays must keep the same length, since the cloud size is read from
		/// the first non-null one.
		/// </summary>
		double[] m_XValues; // Cartesian coordinates specified in the site's coordinate system
		double[] m_YValues; // Cartesian coordinates specified in the site's coordinate system
		double[] m_ZValues; // Cartesian coordinates specified in the site's coordinate system

		double[] m_SphericalRange;
		double[] m_SphericalAzimuth;
		double[] m_SphericalElevation;

		double[] m_GpsTime;
		ushort[] m_Intensity;
		/// <summary>
		/// Each point holds a separate RGB array. Resizing and copying move those references, not
		/// the channel values.
		/// </summary>
		ushort[][] m_RGB;
		public byte[] m_Classifications;

		double[] m_NormalX;
		double[] m_NormalY;
		double[] m_NormalZ;

		int[] m_RowIndices;
		int[] m_ColumnIndices;
		#endregion Private Member Variables

		#region Public Member Variables
		/// <summary>
		/// Gets or sets the x values.
		/// </summary>
		/// <value>The x values.</value>
		public double[] XValues
		{
			get
			{
				return m_XValues;
			}

			set
			{
				// No length check is made here. An array of another length breaks the equal-length
				// rule that the resize, copy and removal code relies on.
				m_XValues = value;
			}
		}

		/// <summary>
		/// Gets or sets the y values.
		/// </summary>
		/// <value>The y values.</value>
		public double[] YValues
		{
			get
			{
				return m_YValues;
			}

			set
			{
				m_YValues = value;
			}
		}

		/// <summary>
		/// Gets or sets the z values.
		/// </summary>
		/// <value>The z values.</value>
		public double[] ZValues
		{
			get
			{
				return m_ZValues;
			}

			set
			{
				m_ZValues = value;
			}
		}

		/// <summary>
		/// Gets or sets the spherical range.
		/// </summary>
		/// <value>The spherical range.</value>
		public double[] SphericalRange
		{
			get
			{
				return m_SphericalRange;
			}

			set
			{
				m_SphericalRange = value;
			}
		}

		/// <summary>
		/// Gets or sets the spherical azimuth.
		/// </summary>
		/// <value>The spherical azimuth.</value>
		public double[] SphericalAzimuth
		{
			get
			{
				return m_SphericalAzimuth;
			}

			set
			{
				m_SphericalAzimuth = value;
			}
		}

		/// <summary>
		/// Gets or sets the spherical elevation.
		/// </summary>
		/// <value>The spherical elevation.</value>
		public double[] SphericalElevation
		{
			get
			{
				return m_SphericalElevation;
			}

			set
			{
				m_SphericalElevation = value;
			}
		}

		/// <summary>
		/// Gets or sets the intensity.
		/// </summary>
		/// <value>The intensity.</value>
		public ushort[] Intensity
		{
			get
			{
				return m_Intensity;
			}

			set
			{
				m_Intensity = value;
			}
		}

		/// <summary>
		/// Gets or sets the GPS time of each LiDAR return.
		/// </summary>
		/// <value>The GPS time.</value>
		public double[] GpsTime
		{
			get
			{
				return m_GpsTime;
			}

			set
			{
				m_GpsTime = value;
			}
		}

		/// <summary>
		/// Gets or sets the RGB.
		/// </summary>
		/// <value>The RGB.</value>
		public ushort[][] RGB
		{
			get
			{
				return m_RGB;
			}

			set
			{
				m_RGB = value;
			}
		}

		/// <summary>
		/// Gets or sets the classifications.
		/// </summary>
		/// <value>The classifications.</value>
		public byte[] Classifications
		{
			get
			{
				return m_Classifications;
			}

			set
			{
				m_Classifications = value;
			}
		}

		/// <summary>
		/// Gets or sets the normal x of each LiDAR return.
		/// </summary>
		/// <value>The normal x.</value>
		public double[] NormalX
		{
			get
			{
				return m_NormalX;
			}

			set
			{
				m_NormalX = value;
			}
		}

		/// <summary>
		/// Gets or sets the normal y.
		/// </summary>
		/// <value>The normal y.</value>
		public double[] NormalY
		{
			get
			{
				return m_NormalY;
			}

			set
			{
				m_NormalY = value;
			}
		}

		/// <summary>
		/// Gets or sets the normal z.
		/// </summary>
		/// <value>The normal z.</value>
		public double[] NormalZ
		{
			get
			{
				return m_NormalZ;
			}

			set
			{
				m_NormalZ = value;
			}
		}

		/// <summary>
		/// Gets or sets the row indices.
		/// </summary>
		/// <value>The row indices.</value>
		public int[] RowIndices
		{
			get
			{
				return m_RowIndices;
			}

			set
			{
				m_RowIndices = value;
			}
		}

		/// <summary>
		/// Gets or sets the column indices.
		/// </summary>
		/// <value>The column indices.</value>
		public int[] ColumnIndices
		{
			get
			{
				return m_ColumnIndices;
			}

			set
			{
				m_ColumnIndices = value;
			}
		}
		#endregion Public Member Variables

		/// <summary>
		/// Initializes a new instance of the <see cref="PointCloudData"/> class.
		/// </summary>
		public PointCloudData()
		{
		}

		/// <summary>
		/// Copy constructor
		/// </summary>
		/// <param name="pointCloudData">The original point cloud</param>
		public PointCloudData(PointCloudData pointCloudData)
		{
			// Only array references are copied, so both instances share data. Element writes show
			// in both until one of them resizes, which gives that instance new arrays.
			m_XValues = pointCloudData.XValues;
			m_YValues = pointCloudData.YValues;
			m_ZValues = pointCloudData.ZValues;

			m_SphericalRange = pointCloudData.SphericalRange;
			m_SphericalAzimuth = pointCloudData.SphericalAzimuth;
			m_SphericalElevation = pointCloudData.SphericalElevation;

			m_GpsTime = pointCloudData.GpsTime;
			m_Intensity = pointCloudData.Intensity;
			m_RGB = pointCloudData.RGB;
			m_Classifications = pointCloudData.Classifications;

			m_NormalX = pointCloudData.NormalX;
			m_NormalY = pointCloudData.NormalY;
			m_NormalZ = pointCloudData.NormalZ;

			m_RowIndices = pointCloudData.RowIndices;
			m_ColumnIndices = pointCloudData.ColumnIndices;
		}

		/// <summary>
		/// Resizes the arrays.
		/// </summary>
		/// <param name="newCloudSize">The new cloud size.</param>
		public void ResizeArrays(int newCloudSize)
		{
			// A matching size skips the reallocation. The size comes from the first non-null
			// array.
			if (newCloudSize == GetCloudSize())
				return;

			ResizeAllArrays(newCloudSize);
		}

		/// <summary>
		/// Removes the indices from the points cloud.
		/// </summary>
		/// <param name="orderedIndicesToRemove">Assumes that all indices are 0 &lt; item &lt; OriginalCloudSize and ordered list.</param>
		/// <remarks>Can also deal with a length greater than the cloud array size.</remarks>
		public void RemoveIndices(int[] orderedIndicesToRemove)
		{
			// An empty list leaves the cloud untouched.
			if (orderedIndicesToRemove.Length == 0)
				return;

			// The size is read from XValues, so XValues has to be set before removing.
			int originalCloudSize = m_XValues.Length;
			int requestedArraySize = orderedIndicesToRemove.Length;
			int maxIndex = m_XValues.Length - 1;
			// Indices must be strictly ascending without duplicates, so only the last one needs
			// checking for overflow. When it is out of range, only the leading in-range indices
			// are counted and the rest are ignored.
			if (orderedIndicesToRemove[orderedIndicesToRemove.Length - 1] > maxIndex)
			{
				// ignore leftover indices
				requestedArraySize = 0;
				for (int i = 0; i < orderedIndicesToRemove.Length; i++)
				{
					if (orderedIndicesToRemove[i] > maxIndex)
						break;
					requestedArraySize++;
				}
			}

			// Create new arrays all of the new size
			int newCloudSize = originalCloudSize - requestedArraySize;

			// Removing every point skips the copying and just resizes to zero. Removing none
			// leaves the size unchanged, and ResizeArrays then does nothing.
			if (newCloudSize < originalCloudSize && newCloudSize > 0)
			{
				// copy blocks of data together not in the indices
				// create a new container
				int destinationIndex = orderedIndicesToRemove[0];
				int previousIndex = 0;
				int copyIndex = 0;
				// Each pass skips a run of consecutive removed indices and moves the kept block
				// after it down to destinationIndex. Removing [2, 3, 6] from 10 points moves 4–5
				// to 2–3, then the tail 7–9 to 4–6, giving 7 points.
				while (copyIndex < requestedArraySize)
				{
					previousIndex = orderedIndicesToRemove[copyIndex];
					copyIndex++;
					while (copyIndex < requestedArraySize && orderedIndicesToRemove[copyIndex] - previousIndex == 1)
					{
						previousIndex = orderedIndicesToRemove[copyIndex];
						copyIndex++;
					}

					// begin-copy, end-copy
					if (copyIndex < requestedArraySize)
					{
						// The block runs from just after the removed run up to, but not including,
						// the next removed index.
						int copyRootSourceIndex = previousIndex + 1;
						int blockSize = orderedIndicesToRemove[copyIndex] - copyRootSourceIndex;
						// copy the block
						BlockCopy(copyRootSourceIndex, destinationIndex, blockSize);
						destinationIndex += blockSize;
					}
				}

				// When the last removed index is the final point, there is no tail to move.
				if (previousIndex != maxIndex)
				{
					// copy from the end of the previous index to the end.
					int copyRootSourceIndex = previousIndex + 1;
					int blockSize = originalCloudSize - copyRootSourceIndex;
					BlockCopy(copyRootSourceIndex, destinationIndex, blockSize);
					destinationIndex += blockSize;
				}

				// A mismatch throws before the resize, leaving the arrays partly compacted at
				// their old length.
				if (destinationIndex != newCloudSize)
					throw new IndexOutOfRangeException(string.Format("There is a mismatch between the expected array size {0} and the number of elements copied {1}", newCloudSize, destinationIndex));
			}
			// Truncation drops the stale entries that the compaction left at the end.
			ResizeArrays(newCloudSize);
		}

		/// <summary>
		/// Appends the specified data.
		/// </summary>
		/// <typeparam name="T">Must be derived from PointCloudData.</typeparam>
		/// <param name="data">The data to append</param>
		public void Append<T>(T data) where T : PointCloudData
		{
			// Both sizes are read before resizing, so appending a cloud to itself copies its
			// original points once.
			int originalCloudSize = GetCloudSize();
			int otherCloudSize = data.GetCloudSize();

			// Check if there's anything to append
			if (otherCloudSize > 0)
			{
				// Arrays null here stay null through the resize. The append helper creates them
				// when the incoming data has that attribute, filling the first originalCloudSize
				// entries with default values. Arrays present here but absent in the data keep
				// default values in the appended range.
				ResizeAllArrays(originalCloudSize + otherCloudSize);
				// copy the data across
				BlockAppend(originalCloudSize, data, otherCloudSize);
			}
		}

		/// <summary>
		/// Appends the specified source.
		/// </summary>
		/// <param name="sourceA">The source array.</param>
		/// <param name="cloudASize">The source array's current length.</param>
		/// <param name="sourceB">The array to add.</param>
		/// <param name="cloudBSize">The array to add's current length.</param>
		/// <typeparam name="T">Any object.</typeparam>
		protected void Append<T>(ref T[] sourceA, int cloudASize, T[] sourceB, int cloudBSize)
		{
			// Can ignore, if there is nothing to append
			if (sourceB == null)
				return;
			// Check if we don't have an array already
			if (sourceA == null)
				sourceA = new T[cloudASize + cloudBSize];
			// Add data
			Array.Copy(sourceB, 0, sourceA, cloudASize, cloudBSize);
		}

		/// <summary>
		/// Resizes the arrays.
		/// </summary>
		/// <param name="newCloudSize">The new size.</param>
		protected virtual void ResizeAllArrays(int newCloudSize)
		{
			// Array.Resize allocates a new array and copies the overlap: growing pads with default
			// values, and shrinking drops the end. Per-point arrays added by a derived class have
			// to be handled in overrides of these virtual methods too, or they fall out of step.
			if (m_XValues != null)
				Array.Resize(ref m_XValues, newCloudSize);
			if (m_YValues != null)
				Array.Resize(ref m_YValues, newCloudSize);
			if (m_ZValues != null)
				Array.Resize(ref m_ZValues, newCloudSize);

			if (m_SphericalRange != null)
				Array.Resize(ref m_SphericalRange, newCloudSize);
			if (m_SphericalAzimuth != null)
				Array.Resize(ref m_SphericalAzimuth, newCloudSize);
			if (m_SphericalElevation != null)
				Array.Resize(ref m_SphericalElevation, newCloudSize);

			if (m_Intensity != null)
				Array.Resize(ref m_Intensity, newCloudSize);
			if (m_GpsTime != null)
				Array.Resize(ref m_GpsTime, newCloudSize);
			// New RGB slots are null when the cloud grows.
			if (m_RGB != null)
				Array.Resize(ref m_RGB, newCloudSize);
			if (m_Classifications != null)
				Array.Resize(ref m_Classifications, newCloudSize);

			if (m_NormalX != null)
				Array.Resize(ref m_NormalX, newCloudSize);
			if (m_NormalY != null)
				Array.Resize(ref m_NormalY, newCloudSize);
			if (m_NormalZ != null)
				Array.Resize(ref m_NormalZ, newCloudSize);

			if (m_RowIndices != null)
				Array.Resize(ref m_RowIndices, newCloudSize);
			if (m_ColumnIndices != null)
				Array.Resize(ref m_ColumnIndices, newCloudSize);
		}

		/// <summary>
		/// Block Appends the input data to existing data, AssumeS arrays are already resized, if needed.
		/// </summary>
		/// <param name="originalCloudSize">The original point cloud size.</param>
		/// <param name="inputData">The input data.</param>
		/// <param name="inputDataSize">The input data size.</param>
		/// <typeparam name="T">A class based on PointCloudData.</typeparam>
		protected virtual void BlockAppend<T>(int originalCloudSize, T inputData, int inputDataSize) where T : PointCloudData
		{
			// Can append the double members
			Append(ref m_XValues, originalCloudSize, inputData.XValues, inputDataSize);
			Append(ref m_YValues, originalCloudSize, inputData.YValues, inputDataSize);
			Append(ref m_ZValues, originalCloudSize, inputData.ZValues, inputDataSize);

			Append(ref m_SphericalRange, originalCloudSize, inputData.SphericalRange, inputDataSize);
			Append(ref m_SphericalAzimuth, originalCloudSize, inputData.SphericalAzimuth, inputDataSize);
			Append(ref m_SphericalElevation, originalCloudSize, inputData.SphericalElevation, inputDataSize);

			// can append the ushort member
			Append(ref m_Intensity, originalCloudSize, inputData.Intensity, inputDataSize);

			// can append the time
			Append(ref m_GpsTime, originalCloudSize, inputData.GpsTime, inputDataSize);

			// Only references to each point's RGB array are copied, so both clouds share those
			// arrays afterwards.
			Append(ref m_RGB, originalCloudSize, inputData.RGB, inputDataSize);

			// can append the byte member
			Append(ref m_Classifications, originalCloudSize, inputData.Classifications, inputDataSize);

			Append(ref m_NormalX, originalCloudSize, inputData.NormalX, inputDataSize);
			Append(ref m_NormalY, originalCloudSize, inputData.NormalY, inputDataSize);
			Append(ref m_NormalZ, originalCloudSize, inputData.NormalZ, inputDataSize);

			Append(ref m_RowIndices, originalCloudSize, inputData.RowIndices, inputDataSize);
			Append(ref m_ColumnIndices, originalCloudSize, inputData.ColumnIndices, inputDataSize);
		}

		/// <summary>
		/// Copies the member variables for one index to another, AssumeS arrays are correctly in-tact
		/// </summary>
		/// <param name="sourceIndex">The point cloud index to copy from.</param>
		/// <param name="destinationIndex">The point cloud index to copy to.</param>
		/// <param name="length">The blocksize to copy.</param>
		protected virtual void BlockCopy(int sourceIndex, int destinationIndex, int length)
		{
			// Source and destination are the same array. Array.Copy handles the overlap when a
			// block moves towards the front.
			if (m_XValues != null)
				Array.Copy(m_XValues, sourceIndex, m_XValues, destinationIndex, length);
			if (m_YValues != null)
				Array.Copy(m_YValues, sourceIndex, m_YValues, destinationIndex, length);
			if (m_ZValues != null)
				Array.Copy(m_ZValues, sourceIndex, m_ZValues, destinationIndex, length);

			if (m_SphericalRange != null)
				Array.Copy(m_SphericalRange, sourceIndex, m_SphericalRange, destinationIndex, length);
			if (m_SphericalAzimuth != null)
				Array.Copy(m_SphericalAzimuth, sourceIndex, m_SphericalAzimuth, destinationIndex, length);
			if (m_SphericalElevation != null)
				Array.Copy(m_SphericalElevation, sourceIndex, m_SphericalElevation, destinationIndex, length);

			if (m_Intensity != null)
				Array.Copy(m_Intensity, sourceIndex, m_Intensity, destinationIndex, length);

			if (m_GpsTime != null)
				Array.Copy(m_GpsTime, sourceIndex, m_GpsTime, destinationIndex, length);

			if (m_RGB != null)
				Array.Copy(m_RGB, sourceIndex, m_RGB, destinationIndex, length);

			if (m_Classifications != null)
				Array.Copy(m_Classifications, sourceIndex, m_Classifications, destinationIndex, length);

			if (m_NormalX != null)
				Array.Copy(m_NormalX, sourceIndex, m_NormalX, destinationIndex, length);
			if (m_NormalY != null)
				Array.Copy(m_NormalY, sourceIndex, m_NormalY, destinationIndex, length);
			if (m_NormalZ != null)
				Array.Copy(m_NormalZ, sourceIndex, m_NormalZ, destinationIndex, length);

			if (m_RowIndices != null)
				Array.Copy(m_RowIndices, sourceIndex, m_RowIndices, destinationIndex, length);
			if (m_ColumnIndices != null)
				Array.Copy(m_ColumnIndices, sourceIndex, m_ColumnIndices, destinationIndex, length);
		}

		/// <summary>
		/// Gets the size of the cloud.
		/// </summary>
		/// <returns>The cloud size.</returns>
		protected virtual int GetCloudSize()
		{
			// keep going through arrays till hit a filled one
			if (m_XValues != null)
				return m_XValues.Length;
			// The size is the length of the first non-null array in this order, and 0 when every
			// array is null.
			if (m_YValues != null)
				return m_YValues.Length;
			if (m_ZValues != null)
				return m_ZValues.Length;

			if (m_SphericalRange != null)
				return m_SphericalRange.Length;
			if (m_SphericalAzimuth != null)
				return m_SphericalAzimuth.Length;
			if (m_SphericalElevation != null)
				return m_SphericalElevation.Length;

			if (m_Intensity != null)
				return m_Intensity.Length;
			if (m_GpsTime != null)
				return m_GpsTime.Length;
			if (m_RGB != null)
				return m_RGB.Length;
			if (m_Classifications != null)
				return m_Classifications.Length;

			if (m_NormalX != null)
				return m_NormalX.Length;
			if (m_NormalY != null)
				return m_NormalY.Length;
			if (m_NormalZ != null)
				return m_NormalZ.Length;

			if (m_RowIndices != null)
				return m_RowIndices.Length;
			if (m_ColumnIndices != null)
				return m_ColumnIndices.Length;

			// If these are all null, then the array hasn't got any point clouds in it
			return 0;
		}
	}
}
