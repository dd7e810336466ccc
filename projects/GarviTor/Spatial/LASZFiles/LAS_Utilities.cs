using System;
using System.Collections.Generic;
using GarviTor.Maths;
using GarviTor.Spatial.PointClouds;
using MathNet.Numerics.LinearAlgebra;



namespace GarviTor.Spatial.LASZFiles
{
	/// <summary>
	/// Keeps every point as a PointCloudPoint in a list. InitialisePointCollection must run before
	/// Add, because the list and the header are only created there.
	/// </summary>
	public class LasPointReaderList:ILasPointReader,ILasPointReaderPointList
	{
		/// <summary>
		/// Gets or sets the cloud data points cached in this instance.
		/// </summary>
		/// <value>The cloud data points.</value>
		private List<PointCloudPoint> m_CloudDataPoints;
		public List<PointCloudPoint> Points
		{
			get { return m_CloudDataPoints; }
		}
		public int Count
		{
			get { return m_CloudDataPoints.Count; }
		}

        public laszip.net.laszip_header Header { get; private set; }

        /// <summary>
        /// Adds a given LAS point into this instance.
        /// </summary>
        /// <param name="point">Point.</param>
        public void Add(laszip.net.laszip_point point)
		{
			// Conversion uses the header set by the last InitialisePointCollection call.
			m_CloudDataPoints.Add(LasLazUtilities.FromLazPoint(point, Header));
		}

        public void InitialisePointCollection(int size, laszip.net.laszip_header header)
        {
            Header = header;
            // The size only sets the initial capacity. The list can still grow past it.
            m_CloudDataPoints = new List<PointCloudPoint>(size);
        }
    }

    /// <summary>
    /// For maintaining simple arrays of X values
    /// </summary>
	public class LasXReaderArray : ILasPointReader, ILasPointReaderXArray
    {
        /// <summary>
        /// Array of all the X values
        /// </summary>
        protected double[] m_XValues = new double[] { };

        /// <summary>
        /// Number of items in the cloud
        /// </summary>
        protected int m_Count = 0;
#region Accessors
        /// <summary>
        /// Number of items in the cloud
        /// </summary>
        /// <value>Number of items in cloud</value>
        public int Count
        {
            get { return m_Count; }
        }

        /// <summary>
        /// The header for this Las file
        /// </summary>
		public laszip.net.laszip_header Header { get; private set; }

        /// <summary>
        /// X values of all points in cloud
        /// </summary>
        /// <value>X values of all points in cloud</value>
        public double[] XValues
        {
            get { return m_XValues; }
        }
#endregion
        /// <summary>
        /// Add a given point
        /// </summary>
        /// <param name="point">The point to add</param>
        public virtual void Add(laszip.net.laszip_point point)
        {
            // Writes at the current count. Adding more points than the size given to
            // InitialisePointCollection throws IndexOutOfRangeException.
            m_XValues[m_Count] = LasLazUtilities.XFromPoint(point, Header);
            ++m_Count;
        }

        /// <summary>
        /// Sets the memory requirements of this instance correctly.
        /// </summary>
        /// <param name="size">Total number of points to be expected.</param>
        /// <param name="header">The Laszip header.</param>
        public virtual void InitialisePointCollection(int size, laszip.net.laszip_header header)
        {
            Header = header;
            // Replaces the array but leaves m_Count as it is.
            m_XValues = new double[size];
        }
    }

    /// <summary>
    /// For maintaining simple arrays of X, Y and Z values
    /// </summary>
	public class LasPointReaderArray : ILasPointReader, ILasPointReaderPointArrays
    {
        /// <summary>
        /// Array of all the X values
        /// </summary>
        protected double[] m_XValues = new double[] { };
        /// <summary>
        /// Array of all the Y values
        /// </summary>
        protected double[] m_YValues = new double[] { };
        /// <summary>
        /// Array of all the Z values
        /// </summary>
        protected double[] m_ZValues = new double[] { };
        /// <summary>
        /// Number of items in the cloud
        /// </summary>
        protected int m_Count = 0;
        #region Accessors
        /// <summary>
        /// Number of items in the cloud
        /// </summary>
        /// <value>Number of items in cloud</value>
        public int Count
        {
            get { return m_Count; }
        }
        /// <summary>
        /// The header for this Las file
        /// </summary>
		public laszip.net.laszip_header Header { get; private set; }
        /// <summary>
        /// X values of all points in cloud
        /// </summary>
        /// <value>X values of all points in cloud</value>
        public double[] XValues
        {
            get { return m_XValues; }
        }
        /// <summary>
        /// Y values of all points in cloud
        /// </summary>
        /// <value>Y values of all points in cloud</value>
        public double[] YValues
        {
            get { return m_YValues; }
        }
        /// <summary>
        /// Z values of all points in cloud
        /// </summary>
        /// <value>Z values of all points in cloud</value>
        public double[] ZValues
        {
            get { return m_ZValues; }
        }
        #endregion
        /// <summary>
        /// Add a given point
        /// </summary>
        /// <param name="point">The point to add</param>
        public virtual void Add(laszip.net.laszip_point point)
        {
            // The three arrays share one index, so entry k of each belongs to the same point.
            m_XValues[m_Count] = LasLazUtilities.XFromPoint(point, Header);
            m_YValues[m_Count] = LasLazUtilities.YFromPoint(point, Header);
            m_ZValues[m_Count] = LasLazUtilities.ZFromPoint(point, Header);
            ++m_Count;
        }

        /// <summary>
        /// Sets the memory requirements of this instance correctly.
        /// </summary>
        /// <param name="size">Total number of points to be expected.</param>
        /// <param name="header">The Laszip header.</param>
        public virtual void InitialisePointCollection(int size,laszip.net.laszip_header header)
		{
            Header = header;
            // All three arrays get the same length, so they stay parallel.
            m_XValues = new double[size];
			m_YValues = new double[size];
			m_ZValues = new double[size];
        }
    }

    /// <summary>
    /// For maintaining simple arrays of X, Y, and Z values above a minimum intensity threshold
    /// </summary>
    public class LasPointReaderArrayIntensityTimeThreshold : ILasPointReader, ILasPointReaderPointArrays
    {
        /// <summary>
        /// Array of all the X values
        /// </summary>
        protected double[] m_XValues = new double[] { };
        /// <summary>
        /// Array of all the Y values
        /// </summary>
        protected double[] m_YValues = new double[] { };
        /// <summary>
        /// Array of all the Z values
        /// </summary>
        protected double[] m_ZValues = new double[] { };

        /// <summary>
        /// Array of all the intensities values
        /// </summary>
        protected ushort[] m_Intensity = new ushort[] { };

        /// <summary>
        /// Array of all the GPS Times values
        /// </summary>
        protected double[] m_GpsTime = new double[] { };

        /// <summary>
        /// Array of the indices of the points within the overall LAS file
        /// </summary>
        protected int[] m_Indices = new int[] { };

        /// <summary>
        /// Number of items in the cloud
        /// </summary>
        protected int m_Count = 0;
        /// <summary>
        /// The intensity threshold. Any points with Intensity less than this threshold will not be added.
        /// </summary>
		public ushort IntensityThreshold { get; set; } = 0;

        #region Accessors
        /// <summary>
        /// Number of items in the cloud
        /// </summary>
        /// <value>Number of items in cloud</value>
        public int Count
        {
            get { return m_Count; }
        }

        /// <summary>
        /// The header for this Las file
        /// </summary>
        public laszip.net.laszip_header Header { get; private set; }

        /// <summary>
        /// X values of all points in cloud
        /// </summary>
        /// <value>X values of all points in cloud</value>
        public double[] XValues
        {
            get { return m_XValues; }
        }
        /// <summary>
        /// Y values of all points in cloud
        /// </summary>
        /// <value>Y values of all points in cloud</value>
        public double[] YValues
        {
            get { return m_YValues; }
        }
        /// <summary>
        /// Z values of all points in cloud
        /// </summary>
        /// <value>Z values of all points in cloud</value>
        public double[] ZValues
        {
            get { return m_ZValues; }
        }

        /// <summary>
        /// Intensity values of all points in cloud
        /// </summary>
        /// <value>Intensity values of all points in cloud</value>
        public ushort[] Intensity
        {
            get { return m_Intensity; }
        }

        /// <summary>
        /// GPS Time values of all points in cloud
        /// </summary>
        /// <value>GPS Time values of all points in cloud</value>
        public double[] GpsTime
        {
            get { return m_GpsTime; }
        }

        /// <summary>
        /// Indices of points in cloud as compared to the overall LAS file.
        /// </summary>
        /// <value>Indices</value>
        public int[] Indices
        {
            get { return m_Indices; }
        }
        #endregion
        int overallIndex = 0;

        /// <summary>
        /// Add a given point if it meets the intensity threshold
        /// </summary>
        /// <param name="point">The point to add</param>
        public virtual void Add(laszip.net.laszip_point point)
        {
            // A point is kept only if its intensity is at least the threshold, so a threshold of 0
            // keeps every point. Skipped points leave no gap, because m_Count only advances for
            // kept points.
            if (point.intensity >= IntensityThreshold)
            {
                m_XValues[m_Count] = LasLazUtilities.XFromPoint(point, Header);
                m_YValues[m_Count] = LasLazUtilities.YFromPoint(point, Header);
                m_ZValues[m_Count] = LasLazUtilities.ZFromPoint(point, Header);
                m_Intensity[m_Count] = point.intensity;
                m_GpsTime[m_Count] = point.gps_time;
                // Records where the point sits in the whole file. For intensities 5, 20, 8 and a
                // threshold of 10, Count ends at 1 and Indices[0] is 1.
                m_Indices[m_Count] = overallIndex;

                ++m_Count;
            }

            // Advances for every point, kept or not, so Indices always refer to positions in the
            // file.
            ++overallIndex;
        }

        /// <summary>
        /// Sets the memory requirements of this instance correctly.
        /// </summary>
        /// <param name="size">Total number of points to be expected.</param>
        /// <param name="header">The Laszip header.</param>
        public virtual void InitialisePointCollection(int size, laszip.net.laszip_header header)
        {
            Header = header;
            // The arrays are sized for every point in the file because the number that will pass
            // the threshold is not known in advance. ResizeArrays trims them afterwards.
            m_XValues = new double[size];
            m_YValues = new double[size];
            m_ZValues = new double[size];

            m_Intensity = new ushort[size];
            m_GpsTime = new double[size];
            m_Indices = new int[size];
        }

        /// <summary>
        /// Setting the memory requirements for the items in this instance to just what is required.
        /// </summary>
        public void ResizeArrays()
        {
            // When no point passed the threshold, the arrays keep their full allocated length.
            // Callers should then rely on Count rather than the array lengths.
            if (Count > 0)
            {
                if (m_XValues != null)
                {
                    // Array.Resize copies into a new array, so any array reference taken earlier
                    // from an accessor no longer matches the trimmed data.
                    Array.Resize(ref m_XValues, Count);
                }

                if (m_YValues != null)
                {
                    Array.Resize(ref m_YValues, Count);
                }

                if (m_ZValues != null)
                {
                    Array.Resize(ref m_ZValues, Count);
                }

                if (m_Intensity != null)
                {
                    Array.Resize(ref m_Intensity, Count);
                }

                if (m_GpsTime != null)
                {
                    Array.Resize(ref m_GpsTime, Count);
                }

                if (m_Indices != null)
                {
                    Array.Resize(ref m_Indices, Count);
                }
            }
        }
    }

    /// <summary>
    /// For maintaining simple arrays of X, Y, and Z values, with functionality for directly adding an X, Y, and Z as doubles
    /// </summary>
    public class LasPointReaderExtendedArray:LasPointReaderArray
    {
        /// <summary>
        /// Add the specified x, y and z as doubles.
        /// </summary>
        /// <param name="x">The abscissa coordinate.</param>
        /// <param name="y">The ordinate coordinate.</param>
        /// <param name="z">The applicate coordinate.</param>
        public virtual void Add(double x,double y, double z)
        {
            // This adds coordinates that are already real values, so no header scaling is applied.
            // The same capacity limit as Add(point) holds.
            m_XValues[m_Count] = x;
            m_YValues[m_Count] = y;
            m_ZValues[m_Count] = z;
            ++m_Count;
        }
    }

    /// <summary>
    /// For maintaining simple arrays of X, Y, and Z values, with a Maths.ThreeDRange instance to maintain the extents of the data within this instance.
    /// </summary>
    public class LasPointReaderArrayAndExtents : LasPointReaderExtendedArray
    {
        /// <summary>
        /// Extents of points within this instance.
        /// </summary>
        public ThreeDRange Extents;

        /// <summary>
        /// Add the specified point.
        /// </summary>
        /// <param name="point">Point.</param>
        public override void Add(laszip.net.laszip_point point)
        {
            // This calls the header-scaling Add of LasPointReaderArray, which increments m_Count.
            // The extents are therefore read back from index m_Count - 1.
            base.Add(point);
            Extents.UpdateExtents(m_XValues[m_Count - 1], m_YValues[m_Count - 1], m_ZValues[m_Count - 1]);
        }

        /// <summary>
        /// Add the specified x, y and z as doubles. Updates the extents accordingly.
        /// </summary>
        /// <param name="x">The abscissa coordinate.</param>
        /// <param name="y">The ordinate coordinate.</param>
        /// <param name="z">The applicate coordinate.</param>
        public override void Add(double x, double y, double z)
        {
            base.Add(x, y, z);
            // Extents is only created in InitialisePointCollection. Calling Add before that fails
            // on a null Extents.
            Extents.UpdateExtents(x, y, z);
        }

        /// <summary>
        /// Sets the memory requirements of this instance correctly. Also, creates a new Maths.ThreeDRange instance to contain Extents of this instance.
        /// </summary>
        /// <param name="size">Total number of points to be expected.</param>
        /// <param name="header">The Laszip header.</param>
        public override void InitialisePointCollection(int size, laszip.net.laszip_header header)
        {
            base.InitialisePointCollection(size, header);
            Extents = new ThreeDRange();
        }
    }

    /// <summary>
    /// For maintaining simple arrays of X, Y, Z and time values of points
    /// </summary>
    public class LasPointReaderArrayAndTime : LasPointReaderArray, ILasPointReaderGPSTimeArray
    {
        /// <summary>
        /// Array of all the GPS times
        /// </summary>
        protected double[] m_GpsTime = new double[] { };

        /// <summary>
        /// GPS Time values of all points in cloud
        /// </summary>
        /// <value>GPS Time values of all points in cloud</value>
        public double[] GpsTime
        {
            get { return m_GpsTime; }
        }

        /// <summary>
        /// Add the specified point.
        /// </summary>
        /// <param name="point">Point.</param>
        public override void Add(laszip.net.laszip_point point)
        {
            // The time must be stored before base.Add, because base.Add increments m_Count.
            // Reversing the order would put the time one slot ahead of its coordinates.
            m_GpsTime[m_Count] = point.gps_time;
            base.Add(point);
        }

        /// <summary>
        /// Sets the memory requirements of this instance correctly. Also, creates an empty array to contain Times.
        /// </summary>
        /// <param name="size">Total number of points to be expected.</param>
        /// <param name="header">The Laszip header.</param>
        public override void InitialisePointCollection(int size, laszip.net.laszip_header header)
        {
            base.InitialisePointCollection(size, header);
            m_GpsTime = new double[size];
        }
    }

    /// <summary>
    /// For maintaining simple arrays of X, Y, Z, Intensity and time values of points
    /// </summary>
    /// <seealso cref="LasPointReaderArrayAndTime" />
    /// <seealso cref="ILasPointReaderIntensity" />
    public class LasPointReaderArrayTimeAndIntensity : LasPointReaderArrayAndTime, ILasPointReaderIntensity
    {
        /// <summary>
        /// Array of all the intensity values
        /// </summary>
        protected ushort[] m_Intensity = new ushort[] { };

        /// <summary>
        /// Intensity values of all points in cloud
        /// </summary>
        /// <value>Intensity values of all points in cloud</value>
        public ushort[] Intensity
        {
            get { return m_Intensity; }
        }

        /// <summary>
        /// Add the specified point.
        /// </summary>
        /// <param name="point">Point.</param>
        public override void Add(laszip.net.laszip_point point)
        {
            // As with the time, the intensity is written before base.Add moves m_Count on, so it
            // lands at the same index as the point.
            m_Intensity[m_Count] = point.intensity;
            base.Add(point);
        }

        /// <summary>
        /// Sets the memory requirements of this instance correctly. Also, creates an empty array to contain Intensities
        /// </summary>
        /// <param name="size">Total number of points to be expected.</param>
        /// <param name="header">The Laszip header.</param>
        public override void InitialisePointCollection(int size, laszip.net.laszip_header header)
        {
            base.InitialisePointCollection(size, header);
            m_Intensity = new ushort[size];
        }
    }

    /// <summary>
    /// For maintaining simple arrays of transformed X, Y, Z and maintaining extents
    /// </summary>
    public class LasPointReaderTransformationAndArray : LasPointReaderArrayAndExtents
    {
        /// <summary>
        /// The transformation matrix to apply to points as they are added.
        /// </summary>
        MathNet.Numerics.LinearAlgebra.Matrix<double> m_Transformation;

        /// <summary>
        /// Initialises a new instance of the <see cref="LasPointReaderTransformationAndArray"/> class with a given transformation matrix.
        /// </summary>
        /// <param name="transformation">Transformation.</param>
        public LasPointReaderTransformationAndArray(MathNet.Numerics.LinearAlgebra.Matrix<double> transformation)
        {
            m_Transformation = transformation;
        }

        /// <summary>
        /// Transforms the specified point.
        /// </summary>
        /// <param name="point">Point.</param>
        public override void Add(laszip.net.laszip_point point)
        {
            // The point is routed through Add(x, y, z) so that the transformation is applied.
            // Using the inherited Add(point) would store the raw coordinates untransformed.
            Add(LasLazUtilities.XFromPoint(point, Header), LasLazUtilities.YFromPoint(point, Header), LasLazUtilities.ZFromPoint(point, Header));
        }

        /// <summary>
        /// Adds the specified x, y and z as doubles, accounting for the given transformation matrix.
        /// </summary>
        /// <param name="x">The abscissa coordinate.</param>
        /// <param name="y">The ordinate coordinate.</param>
        /// <param name="z">The applicate coordinate.</param>
        public override void Add(double x, double y, double z)
        {
            double th, ph, i;
            // The coordinates are transformed before they are stored. Because base.Add also
            // updates Extents, the extents describe the transformed coordinates rather than the
            // file coordinates.
            PointUtilities.TransformBy(x, y, z, m_Transformation, out th, out ph, out i);
            base.Add(th, ph, i);
        }
    }

    /// <summary>
    /// For maintaining simple arrays of X, Y, Z and Intensity values of points
    /// </summary>
    public class LasPointReaderArrayAndIntensity : ILasPointReader
    {
        /// <summary>
        /// Record holding the X,Y,Z and Intensity of a point.
        /// </summary>
        public struct SmallPoint
        {
            public double X, Y, Z;
            public ushort Intensity;
        }
        /// <summary>
        /// Maximum intensity of points added to this instance.
        /// </summary>
        ushort m_MaxIntensity;
        /// <summary>
        /// Gets or sets the cloud data points cached in this instance.
        /// </summary>
        /// <value>The cloud data points.</value>
        List<SmallPoint> m_CloudDataPoints;

        /// <summary>
        /// Gets the maximum intensity of points added to this instance.
        /// </summary>
        /// <value>Max intensity.</value>
        public ushort MaxIntensity
        {
            get { return m_MaxIntensity; }
        }
        /// <summary>
        /// Gets the cloud data points cached in this instance.
        /// </summary>
        /// <value>The cloud data points.</value>
        public List<SmallPoint> Points
        {
            get { return m_CloudDataPoints; }
        }

        /// <summary>
        /// Gets the number of points cached in this instance.
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get { return m_CloudDataPoints.Count; }
        }

        public laszip.net.laszip_header Header { get; private set; }
        /// <summary>
        /// Add the specified point.
        /// </summary>
        /// <param name="point">Point.</param>
        public void Add(laszip.net.laszip_point point)
        {
            // The maximum starts at 0 and is never reset, so it covers every point added to this
            // instance.
            m_MaxIntensity = Math.Max(m_MaxIntensity, point.intensity);
            SmallPoint pyIntensityPoint = new SmallPoint();
            pyIntensityPoint.X = LasLazUtilities.XFromPoint(point, Header);
            pyIntensityPoint.Y = LasLazUtilities.YFromPoint(point, Header);
            pyIntensityPoint.Z = LasLazUtilities.ZFromPoint(point, Header);
            pyIntensityPoint.Intensity = point.intensity;
            m_CloudDataPoints.Add(pyIntensityPoint);
        }

        /// <summary>
        /// Sets the memory requirements of this instance correctly.
        /// </summary>
        /// <param name="size">Total number of points to be expected.</param>
        /// <param name="header">The Laszip header.</param>
        public void InitialisePointCollection(int size, laszip.net.laszip_header header)
        {
            Header = header;
            // The size only sets the initial list capacity.
            m_CloudDataPoints = new List<SmallPoint>(size);
        }
    }
}
