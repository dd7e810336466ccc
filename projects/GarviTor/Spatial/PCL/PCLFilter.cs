/*
 * Base for native point-cloud filters that keep an unmanaged handle in m_Filter and release it
 * through the subclass's DisposeFilter. Callers use the public ApplyFilter. It checks the three
 * coordinate arrays, replaces null progress or info reporters with a do-nothing callback and
 * allocates the retained-index buffer. It then hands everything to the subclass's protected
 * ApplyFilter. ClipAndOrder trims and sorts an index array for subclasses.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace GarviTor.Spatial.PCL
{
    public abstract class PCLFilter : System.IDisposable
    {
        protected const string DllPath = "./PCL/GarviTor.PCL.dll";
        protected IntPtr m_Filter = IntPtr.Zero;

        /// <summary>
        /// Cdecl callback type that native code can call with messages; the string arrives as a
        /// narrow C string.
        /// </summary>
        [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
        public delegate void MessageReporter([MarshalAs(UnmanagedType.LPStr)] string message);

        protected abstract void DisposeFilter(IntPtr filter);

        public abstract void StopFilter();

#region Dispose    
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The handle is zeroed after release, so a second Dispose call does not release it
            // again.
            if (m_Filter != IntPtr.Zero)
            {
                this.DisposeFilter(m_Filter);                
                m_Filter = IntPtr.Zero;
            }
            if (disposing)
            {
                System.GC.SuppressFinalize(this);
            }
        }
#endregion

        public bool ApplyFilter(
            double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
            MessageReporter progressUpdater, MessageReporter infoUpdater,
            out int[] indicesOfRetained, out int numberOfRetainedIndices, out string errorMessage)
        {
            // The point count is taken from the X array, and the validation in the next overload
            // checks that all three arrays share that length.
            int pointCount = cloudPointXs.Length;
            return ApplyFilter(cloudPointXs, cloudPointYs, cloudPointZs, pointCount,
                    progressUpdater, infoUpdater,
                    out indicesOfRetained, out numberOfRetainedIndices, out errorMessage);
        }

        public bool ApplyFilter(
            double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs, int pointCount,
            MessageReporter progressUpdater, MessageReporter infoUpdater,
            out int[] indicesOfRetained, out int numberOfRetainedIndices, out string errorMessage)
        {
            if (!ValidateAndSetupParameters(cloudPointXs, cloudPointYs, cloudPointZs, pointCount,
                ref progressUpdater, ref infoUpdater,
                out indicesOfRetained, out numberOfRetainedIndices, out errorMessage)) {
                return false;
            }

            // The protected overload takes pointCount after the reporters and receives the buffers
            // by ref, so the subclass can fill or replace them.
            return ApplyFilter(cloudPointXs, cloudPointYs, cloudPointZs,
                progressUpdater, infoUpdater,
                pointCount,
                ref indicesOfRetained, ref numberOfRetainedIndices, ref errorMessage);
        }
        
        abstract protected bool ApplyFilter(
            double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs,
            MessageReporter progressUpdater, MessageReporter infoUpdater,
            int pointCount,
            ref int[] indicesOfRetained, ref int numberOfRetainedIndices, ref string errorMessage);

        
        protected bool ValidateAndSetupParameters(
            double[] cloudPointXs, double[] cloudPointYs, double[] cloudPointZs, int pointCount,
            ref MessageReporter progressUpdater, ref MessageReporter infoUpdater,
            out int[] indicesOfRetained, out int numberOfRetainedIndices, out string errorMessage)
        {
            errorMessage = "";
            indicesOfRetained = null;
            numberOfRetainedIndices = 0;

            if (cloudPointXs == null || cloudPointYs == null || cloudPointZs == null ||
                cloudPointXs.Length != cloudPointYs.Length || cloudPointXs.Length != cloudPointZs.Length ||
                cloudPointXs.Length == 0)
            {
                errorMessage = "Invalid point cloud data for filter.";
                return false;
            }

            if (progressUpdater == null)
            {
                progressUpdater = new MessageReporter(this.DummyUpdater);
            }

            if (infoUpdater == null)
            {
                infoUpdater = new MessageReporter(this.DummyUpdater);
            }

            // The buffer is sized for every point; numberOfRetainedIndices starts at zero and
            // reaches the subclass by ref.
            indicesOfRetained = new int[pointCount];            
            return true;
        }

        protected void DummyUpdater(string message)
        {

        }

        protected int[] ClipAndOrder(int[] unorderedArray, int firstNElements)
        {
            // Returns null when the array is null, when fewer than one element is asked for, or
            // when more are asked for than the array holds. Otherwise it takes the first N and
            // sorts them ascending, so [5, 2, 9, 1] with N = 3 gives [2, 5, 9].
            if (unorderedArray == null || firstNElements < 1 || unorderedArray.Length < firstNElements) { return null; }
            return (unorderedArray.Take(firstNElements).OrderBy(x => x)).ToArray();
        }
    }
}
