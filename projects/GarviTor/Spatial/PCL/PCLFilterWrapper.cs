/*
 * Wraps native point-cloud filters (SOR, KNN point-to-plane, radius point-to-plane and
 * normal-space sampling) exported by GarviTor.PCL.dll and called through P/Invoke. Each wrapper's
 * constructor creates a native filter instance and stores its handle in the inherited m_Filter, so
 * construction must happen before any apply, stop or dispose call. Each apply passes the cloud as
 * three parallel coordinate arrays, together with the settings captured in the wrapper. The native
 * side reports the result as an index array plus a retained count. PCLFilterUsingIndices adds a
 * public entry point that filters only a chosen subset of point indices: it validates that subset
 * first, then dispatches to each subclass's indices overload.
 */
using System;
using System.Linq;

namespace GarviTor.Spatial.PCL
{
	/// <summary>
	/// Base for filters that can run on a subset of a cloud, named by an index array. The public
	/// ApplyFilter validates that subset, and subclasses supply only the native call.
	/// </summary>
	public abstract class PCLFilterUsingIndices : PCLFilter
	{
		/// <summary>
		/// Subclass hook, reached only after ValidateAndSetupParameters has succeeded. The retained
		/// array and count are ref parameters, so an override can replace the array after the
		/// native call, as the normal-space sampling wrapper does.
		/// </summary>
		protected abstract bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
			MessageReporter progressUpdater, MessageReporter infoUpdater, int[] indicesToUse, int indiceCount,
			ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage);

		/// <summary>
		/// Public subset entry point. Note that the indices and count come before the reporters
		/// here, while the protected hook takes the reporters first; that order is what tells the
		/// two ApplyFilter overloads apart. On a validation failure it returns false, and the out
		/// values are whatever validation assigned.
		/// </summary>
		public bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
			int[] indicesToUse, int indiceCount, MessageReporter progressUpdater, MessageReporter infoUpdater,
			out int[] indicesOfRetained, out int numberOfRetainedIndices, out string errorMessage)
		{
			// The reporters are passed by ref, so whatever delegates validation leaves in them are
			// the ones the native call receives.
			if (ValidateAndSetupParameters(cloudPointXs, cloudPointYs, cloudPointZs, indicesToUse, indiceCount,
				ref progressUpdater, ref infoUpdater,
				out indicesOfRetained, out numberOfRetainedIndices, out errorMessage))
			{
				// Overload resolution selects the protected hook above by its parameter order
				// (reporters before the index array). Its result is passed straight back.
				return ApplyFilter(cloudPointXs, cloudPointYs, cloudPointZs,
					progressUpdater, infoUpdater, indicesToUse, indiceCount,
					ref indicesOfRetained, ref numberOfRetainedIndices, ref errorMessage);
			}
			return false;
		}

		/// <summary>
		/// Here pointCount is the number of entries of indicesToUse that the filter will read, not
		/// the size of the cloud. The public entry point passes indiceCount in this position.
		/// </summary>
		protected bool ValidateAndSetupParameters(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs, int[] indicesToUse, int pointCount,
			ref MessageReporter progressUpdater, ref MessageReporter infoUpdater,
			out int[] indicesOfRetained, out int numberOfRetainedIndices, out string errorMessage)
		{
			// A null or empty subset is rejected before any array is touched, and the out values
			// are set to null, 0 and a message so the caller always gets definite outputs.
			if (indicesToUse == null || indicesToUse.Length == 0)
			{
				indicesOfRetained = null;
				numberOfRetainedIndices = 0;
				errorMessage = "There are no usable indices for this filter.";
				return false;
			}

			// The array must hold at least the requested count. For example, a count of 500 with a
			// 400-element array fails, while a 600-element array with a count of 500 passes this
			// check.
			if (indicesToUse.Length < pointCount)
			{
				indicesOfRetained = null;
				numberOfRetainedIndices = 0;
				errorMessage = "There are not enough usable indices for this filter.";
				return false;
			}

			// Continues with the count-only overload inherited from PCLFilter, using the same
			// count. Its outputs become this method's outputs.
			if (!ValidateAndSetupParameters(cloudPointXs, cloudPointYs, cloudPointZs, pointCount, ref progressUpdater, ref infoUpdater,
				out indicesOfRetained, out numberOfRetainedIndices, out errorMessage)) { return false; }

			return true;
		}
	}

	/// <summary>
	/// SOR filter backed by a native instance. The neighbour count and standard-deviation
	/// multiplier are fixed at construction and sent with every apply.
	/// </summary>
	public class SORFilterWrapper : PCLFilterUsingIndices
	{
		#region SOR Interop functions

		/// <summary>
		/// Every import uses Cdecl, and ExactSpelling means the entry point string must match the
		/// native export name exactly. No name variants are tried.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "CreateSORFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern IntPtr CreateSORFilter();

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "DisposeSORFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void DisposeSORFilter(IntPtr instance);

		/// <summary>
		/// The bool return uses the default marshalling as a 4-byte Win32 BOOL. The int[] passed as
		/// indices is a blittable array marshalled as a pointer to its first element, so it must
		/// already be allocated with enough room for the native side to write into.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplySORFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern bool ApplySORFilter(IntPtr instance,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudX,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudY,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudZ,
			int pointCount,
			int neighbours, double stdDevMultiplier,
			MessageReporter progressReporter, MessageReporter infoReporter,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indices,
			ref int numberOfIndices);

		/// <summary>
		/// Shares the managed name ApplySORFilter with the import above but binds to a different
		/// export. The compiler picks between them by whether an index array and count follow the
		/// coordinate arrays.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplySORFilterUsingIndices", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern bool ApplySORFilter(IntPtr instance,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudX,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudY,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudZ,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indicesToUse, int indicesCount,
			int neighbours, double stdDevMultiplier,
			MessageReporter progressReporter, MessageReporter infoReporter,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indices,
			ref int numberOfIndices);

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "StopSORFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void StopSORFilter(IntPtr instance);

		#endregion SOR Interop functions

		/// <summary>
		/// Both settings are readonly, so a wrapper with different SOR settings needs a new
		/// instance, and with it a new native filter.
		/// </summary>
		private readonly int m_Neighbours;
		private readonly double m_StdDevMultiplier;

		/// <summary>
		/// The native instance is created before the settings are stored. The handle is then kept
		/// in m_Filter for the lifetime of the wrapper.
		/// </summary>
		public SORFilterWrapper(int neighbours, double stdDevMultiplier)
		{
			m_Filter = CreateSORFilter();
			m_Neighbours = neighbours;
			m_StdDevMultiplier = stdDevMultiplier;
		}

		/// <summary>
		/// Follows the .NET dispose pattern: false tells Dispose it was reached from finalization,
		/// where other managed objects must not be touched.
		/// </summary>
		~SORFilterWrapper()
		{
			Dispose(false);
		}

		/// <summary>
		/// Count-only variant: the whole cloud up to pointCount is filtered. The native function
		/// fills indicesOfRetained and updates numberOfRetainedIndices by reference, and the array
		/// is returned untrimmed.
		/// </summary>
		protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
			MessageReporter progressUpdater, MessageReporter infoUpdater, int pointCount,
			ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
		{
			return ApplySORFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs,
				pointCount, m_Neighbours, m_StdDevMultiplier,
				progressUpdater, infoUpdater,
				indicesOfRetained, ref numberOfRetainedIndices);
		}

		/// <summary>
		/// Subset variant: the subset and its count are forwarded unchanged to the UsingIndices
		/// export, together with the same stored settings.
		/// </summary>
		protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
			MessageReporter progressUpdater, MessageReporter infoUpdater,
			int[] indicesToUse, int indicesCount, ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
		{
			return ApplySORFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs,
				indicesToUse, indicesCount,
				m_Neighbours, m_StdDevMultiplier,
				progressUpdater, infoUpdater,
				indicesOfRetained, ref numberOfRetainedIndices);
		}

		/// <summary>
		/// Forwards to the native stop function for the same instance that the apply calls use.
		/// </summary>
		public override void StopFilter()
		{
			StopSORFilter(m_Filter);
		}

		/// <summary>
		/// Releases the native instance held in m_Filter.
		/// </summary>
		protected override void DisposeFilter(IntPtr filter)
		{
			DisposeSORFilter(m_Filter);
		}
	}

	/// <summary>
	/// Shared settings for the point-to-plane filters. The threshold can be absolute or relative,
	/// and which one applies is decided once, in the constructor.
	/// </summary>
	public abstract class PointToPlaneFilter : PCLFilterUsingIndices
	{
		/// <summary>
		/// Used when m_UseAbsoluteTH is true; otherwise it stays at 0.
		/// </summary>
		protected readonly double m_PointToPlaneThreshold;
		/// <summary>
		/// Used when m_UseAbsoluteTH is false. It stays at 0 whenever an absolute threshold was
		/// supplied.
		/// </summary>
		protected readonly double m_PointToPlaneStdDevMultiplier;
		protected readonly bool m_UseAbsoluteTH;

		/// <summary>
		/// The threshold takes precedence. For example, (0.05, 2.0) stores threshold 0.05 and
		/// leaves the multiplier at 0, while (null, 2.0) stores multiplier 2.0 with threshold 0. If
		/// both are null, both stay 0 and relative mode is chosen.
		/// </summary>
		public PointToPlaneFilter(double? pointToPlaneThreshold, double? pointToPlaneStdDevMultiplier)
		{
			if (pointToPlaneThreshold.HasValue) { m_PointToPlaneThreshold = pointToPlaneThreshold.Value; }
			else if (pointToPlaneStdDevMultiplier.HasValue) { m_PointToPlaneStdDevMultiplier = pointToPlaneStdDevMultiplier.Value; }

			// The mode depends only on whether a threshold was given, not on the multiplier.
			m_UseAbsoluteTH = pointToPlaneThreshold.HasValue;
		}
	}

	/// <summary>
	/// Point-to-plane filter whose neighbourhoods come from a fixed neighbour count.
	/// </summary>
	public class KNNPointToPlaneFilterWrapper : PointToPlaneFilter
	{
		#region KNNPointToPlane Interop functions

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "CreateKNNPointToPlaneFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern IntPtr CreateKNNPointToPlaneFilter();

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "DisposeKNNPointToPlaneFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void DisposeKNNPointToPlaneFilter(IntPtr instance);

		/// <summary>
		/// The bool parameters (centreToOrigin, useAbsoluteThreshold) are marshalled as 4-byte BOOL
		/// by default, so the native signature must expect that width. The argument order must
		/// match the native export exactly.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplyKNNPointToPlaneFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern bool ApplyKNNPointToPlaneFilter(IntPtr instance,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudX,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudY,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudZ,
			int pointCount,
			bool centreToOrigin,
			int neighboursForPlane,
			bool useAbsoluteThreshold, double pointToPlaneThreshold, double pointToPlaneStdDevMultiplier,
			MessageReporter progressReporter, MessageReporter infoReporter,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indicesOfRetained,
			ref int numberOfRetainedIndices);

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplyKNNPointToPlaneFilterUsingIndices", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern bool ApplyKNNPointToPlaneFilter(IntPtr instance,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudX,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudY,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudZ,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indicesToUse, int indicesCount,
			bool centreToOrigin,
			int neighboursForPlane,
			bool useAbsoluteThreshold, double pointToPlaneThreshold, double pointToPlaneStdDevMultiplier,
			MessageReporter progressReporter, MessageReporter infoReporter,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indicesOfRetained,
			ref int numberOfRetainedIndices);

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "StopKNNPointToPlaneFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void StopKNNPointToPlaneFilter(IntPtr instance);

		#endregion KNNPointToPlane Interop functions

		/// <summary>
		/// Unlike the readonly settings, this property is read on each apply, so changing it
		/// between calls affects the next call.
		/// </summary>
		public bool CentreToOrigin { get; set; }
		private readonly int m_NeighboursForPlane;

		/// <summary>
		/// The base constructor runs first and fixes the threshold mode. Only after that is the
		/// native instance created.
		/// </summary>
		public KNNPointToPlaneFilterWrapper(int neighboursForPlane, double? pointToPlaneThreshold, double? pointToPlaneStdDevMultiplier) :
			base(pointToPlaneThreshold, pointToPlaneStdDevMultiplier)
		{
			m_Filter = CreateKNNPointToPlaneFilter();
			m_NeighboursForPlane = neighboursForPlane;
		}

		~KNNPointToPlaneFilterWrapper()
		{
			Dispose(false);
		}

		protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
			MessageReporter progressUpdater, MessageReporter infoUpdater, int pointCount,
			ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
		{
			// The mode flag, threshold and multiplier are always sent together; native code is
			// handed both values and the flag that says which one applies.
			return ApplyKNNPointToPlaneFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs,
				pointCount, CentreToOrigin, m_NeighboursForPlane,
				m_UseAbsoluteTH, m_PointToPlaneThreshold, m_PointToPlaneStdDevMultiplier,
				progressUpdater, infoUpdater, indicesOfRetained, ref numberOfRetainedIndices);
		}

		protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
			MessageReporter progressUpdater, MessageReporter infoUpdater, int[] indicesToUse, int indicesCount,
			ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
		{
			// Same settings as the count-only call, with the subset inserted after the coordinate
			// arrays.
			return ApplyKNNPointToPlaneFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs,
				indicesToUse, indicesCount, CentreToOrigin, m_NeighboursForPlane,
				m_UseAbsoluteTH, m_PointToPlaneThreshold, m_PointToPlaneStdDevMultiplier,
				progressUpdater, infoUpdater, indicesOfRetained, ref numberOfRetainedIndices);
		}

		public override void StopFilter()
		{
			StopKNNPointToPlaneFilter(m_Filter);
		}

		protected override void DisposeFilter(IntPtr filter)
		{
			DisposeKNNPointToPlaneFilter(m_Filter);
		}
	}

	/// <summary>
	/// Point-to-plane filter whose neighbourhoods come from a search radius, with an octree
	/// resolution passed alongside it. It also exposes a static helper that needs no instance.
	/// </summary>
	public class RadiusNNPointToPlaneFilterWrapper : PointToPlaneFilter
	{
		#region RadiusNNPointToPlane Interop functions

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "CreateRadiusNNPointToPlaneFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern IntPtr CreateRadiusNNPointToPlaneFilter();

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "DisposeRadiusNNPointToPlaneFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void DisposeRadiusNNPointToPlaneFilter(IntPtr instance);

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplyRadiusNNPointToPlaneFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern bool ApplyRadiusNNPointToPlaneFilter(IntPtr instance,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudX,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudY,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudZ,
			int pointCount,
			bool centreToOrigin,
			double octreeResolution, double neighboursSearchRadius,
			bool useAbsoluteThreshold, double pointToPlaneThreshold, double pointToPlaneStdDevMultiplier,
			MessageReporter progressReporter, MessageReporter infoReporter,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indicesOfRetained,
			ref int numberOfRetainedIndices);

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplyRadiusNNPointToPlaneFilterUsingIndices", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern bool ApplyRadiusNNPointToPlaneFilter(IntPtr instance,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudX,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudY,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudZ,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indicesToUse, int indicesCount,
			bool centreToOrigin,
			double octreeResolution, double neighboursSearchRadius,
			bool useAbsoluteThreshold, double pointToPlaneThreshold, double pointToPlaneStdDevMultiplier,
			MessageReporter progressReporter, MessageReporter infoReporter,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indicesOfRetained,
			ref int numberOfRetainedIndices);

		/// <summary>
		/// The export name here is StopRadiusPointToPlaneFilter, which does not follow the RadiusNN
		/// naming of the other exports. Because of ExactSpelling, the string must stay as the
		/// native library spells it.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "StopRadiusPointToPlaneFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void StopRadiusPointToPlaneFilter(IntPtr instance);

		/// <summary>
		/// Takes no filter instance and no reporters, so it can be called without constructing a
		/// wrapper.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "FilterPlaneOutliers", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern bool FilterPlaneOutliers(
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudX,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudY,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudZ,
			int pointCount,
			double pointToPlaneThreshold,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indicesOfRetained,
			ref int numberOfRetainedIndices);

		#endregion RadiusNNPointToPlane Interop functions

		public bool CentreToOrigin { get; set; }
		private readonly double m_NeighboursSearchRadius;
		private readonly double m_OctreeResolution;

		/// <summary>
		/// Note the parameter order: the radius comes before the resolution here, but the native
		/// calls take the resolution first.
		/// </summary>
		public RadiusNNPointToPlaneFilterWrapper(double neighboursSearchRadius, double octreeResolution, double? pointToPlaneThreshold, double? pointToPlaneStdDevMultiplier)
			: base(pointToPlaneThreshold, pointToPlaneStdDevMultiplier)
		{
			m_Filter = CreateRadiusNNPointToPlaneFilter();
			m_NeighboursSearchRadius = neighboursSearchRadius;
			m_OctreeResolution = octreeResolution;
		}

		~RadiusNNPointToPlaneFilterWrapper()
		{
			Dispose(false);
		}

		protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
			MessageReporter progressUpdater, MessageReporter infoUpdater, int pointCount,
			ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
		{
			// The octree resolution is passed before the search radius, matching the native
			// parameter order. Swapping the two still compiles, because both are doubles.
			return ApplyRadiusNNPointToPlaneFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs,
				pointCount, CentreToOrigin, m_OctreeResolution, m_NeighboursSearchRadius,
				m_UseAbsoluteTH, m_PointToPlaneThreshold, m_PointToPlaneStdDevMultiplier,
				progressUpdater, infoUpdater, indicesOfRetained, ref numberOfRetainedIndices);

		}

		protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
		   MessageReporter progressUpdater, MessageReporter infoUpdater, int[] indicesToUse, int indicesCount,
		   ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
		{
			// Same argument order as the count-only call, with the subset and its count after the
			// coordinate arrays.
			return ApplyRadiusNNPointToPlaneFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs,
				indicesToUse, indicesCount, CentreToOrigin, m_OctreeResolution, m_NeighboursSearchRadius,
				m_UseAbsoluteTH, m_PointToPlaneThreshold, m_PointToPlaneStdDevMultiplier,
				progressUpdater, infoUpdater, indicesOfRetained, ref numberOfRetainedIndices);
		}

		public override void StopFilter()
		{
			StopRadiusPointToPlaneFilter(m_Filter);
		}

		protected override void DisposeFilter(IntPtr filter)
		{
			DisposeRadiusNNPointToPlaneFilter(m_Filter);
		}

		/// <summary>
		/// Static helper that filters a whole cloud against an absolute point-to-plane threshold.
		/// It returns the retained indices as an exactly sized array.
		/// </summary>
		public static bool FilterPlaneOutliers(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
			double pointToPlaneThreshold,
			out int[] indicesOfRetained)
		{
			// The count comes from the X array only, so the Y and Z arrays must have at least as
			// many elements.
			var pointCount = cloudPointXs.Length;
			// The output buffer is sized for the worst case, in which every point is retained, so
			// the native side has room to write the full result.
			indicesOfRetained = new int[pointCount];
			// Passed by ref as the buffer capacity. The native call updates it to the retained
			// count.
			var numberOfRetainedIndices = pointCount;

			var result = FilterPlaneOutliers(cloudPointXs, cloudPointYs, cloudPointZs,
				pointCount, pointToPlaneThreshold, indicesOfRetained, ref numberOfRetainedIndices);

			if (result)
			{
				// Trims the buffer to the reported count. For example, with 1000 points and 940
				// retained, the result is a 940-element array of the first 940 entries.
				indicesOfRetained = indicesOfRetained.Take(numberOfRetainedIndices).ToArray();
			}
			// On failure the untrimmed full-size buffer stays in indicesOfRetained, so callers
			// should check the result before using it.
			return result;
		}
	}

	/// <summary>
	/// Normal-space sampling filter. Unlike the other wrappers, its settings are mutable properties
	/// that are read on every apply.
	/// </summary>
	public class NormalSpaceSamplingFilterWrapper : PCLFilterUsingIndices
	{
		#region NormalSpaceSampling Interop functions

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "CreateNormalSpaceSamplingFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern IntPtr CreateNormalSpaceSamplingFilter();

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "DisposeNormalSpaceSamplingFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void DisposeNormalSpaceSamplingFilter(IntPtr instance);

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplyNormalSpaceSamplingFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern bool ApplyNormalSpaceSamplingFilter(IntPtr instance,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudX,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudY,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudZ,
			int pointCount,
			double searchRadius, int kNearestNeighbours, int sampleSize, int binsX, int binsY, int binsZ,
			MessageReporter progressReporter, MessageReporter infoReporter,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indices,
			ref int numberOfIndices);

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "ApplyNormalSpaceSamplingFilterUsingIndices", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern bool ApplyNormalSpaceSamplingFilter(IntPtr instance,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudX,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudY,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]double[] cloudZ,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indicesToUse, int indicesCount,
			double searchRadius, int kNearestNeighbours, int sampleSize, int binsX, int binsY, int binsZ,
			MessageReporter progressReporter, MessageReporter infoReporter,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)]int[] indices,
			ref int numberOfIndices);

		[System.Runtime.InteropServices.DllImport("./PCL/GarviTor.PCL.dll", EntryPoint = "StopNormalSpaceSamplingFilter", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void StopNormalSpaceSamplingFilter(IntPtr instance);

		#endregion NormalSpaceSampling Interop functions

		/// <summary>
		/// The settings below are read at each apply, so changing them between calls affects the
		/// next call without a new native instance.
		/// </summary>
		public int SampleSize { get; set; }

		public double SearchRadius { get; set; }

		public int KNearestNeighbours { get; set; }

		public int BinsX { get; set; }
		public int BinsY { get; set; }
		public int BinsZ { get; set; }

		/// <summary>
		/// Sample-size-only constructor, which applies the defaults: radius 0, 7 neighbours and 10
		/// bins on each axis.
		/// </summary>
		public NormalSpaceSamplingFilterWrapper(int sampleSize)
		{
			m_Filter = CreateNormalSpaceSamplingFilter();
			SampleSize = sampleSize;
			SearchRadius = 0;
			KNearestNeighbours = 7;
			BinsX = BinsY = BinsZ = 10;
		}

		/// <summary>
		/// Only the given optional values are applied. A null radius or neighbour count leaves that
		/// property at its default of 0, because this constructor does not set the 7-neighbour
		/// default used by the other one.
		/// </summary>
		public NormalSpaceSamplingFilterWrapper(double? searchRadius, int? neighboursToFind, int sampleSize, int xBins, int yBins, int zBins)
		{
			m_Filter = CreateNormalSpaceSamplingFilter();
			SampleSize = sampleSize;
			if (searchRadius.HasValue) { SearchRadius = searchRadius.Value; }
			if (neighboursToFind.HasValue) { KNearestNeighbours = neighboursToFind.Value; }
			BinsX = xBins;
			BinsY = yBins;
			BinsZ = zBins;
		}

		~NormalSpaceSamplingFilterWrapper()
		{
			Dispose(false);
		}

		protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
			MessageReporter progressUpdater, MessageReporter infoUpdater, int pointCount,
			ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
		{
			// On failure it returns false at once, leaving the buffer and count as the native call
			// left them.
			if (!ApplyNormalSpaceSamplingFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs,
				pointCount, SearchRadius, KNearestNeighbours, SampleSize, BinsX, BinsY, BinsZ,
				progressUpdater, infoUpdater,
				indicesOfRetained, ref numberOfRetainedIndices))
			{
				return false;
			}
			// Only after success is the native buffer replaced by what ClipAndOrder returns for
			// the reported count. The ref parameter lets the caller receive that new array.
			indicesOfRetained = ClipAndOrder(indicesOfRetained, numberOfRetainedIndices);
			return true;
		}

		protected override bool ApplyFilter(double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
			MessageReporter progressUpdater, MessageReporter infoUpdater,
			int[] indicesToUse, int indicesCount, ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage)
		{
			// Subset variant with the same settings, the subset placed after the coordinate
			// arrays.
			if (!ApplyNormalSpaceSamplingFilter(m_Filter, cloudPointXs, cloudPointYs, cloudPointZs,
				indicesToUse, indicesCount,
				SearchRadius, KNearestNeighbours, SampleSize, BinsX, BinsY, BinsZ,
				progressUpdater, infoUpdater,
				indicesOfRetained, ref numberOfRetainedIndices))
			{
				return false;
			}
			// Same post-processing as the count-only variant, so both paths hand back arrays
			// prepared the same way.
			indicesOfRetained = ClipAndOrder(indicesOfRetained, numberOfRetainedIndices);
			return true;
		}

		public override void StopFilter()
		{
			// Forwards to the native stop function for this wrapper's instance.
			StopNormalSpaceSamplingFilter(m_Filter);
		}

		/// <summary>
		/// Releases the native instance held in m_Filter.
		/// </summary>
		protected override void DisposeFilter(IntPtr filter)
		{
			DisposeNormalSpaceSamplingFilter(m_Filter);
		}
	}
}
