using System.Collections.Generic;

namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Represents a class that processed a point set to a spherical projection
    ///
    /// </summary>
    public class SphericalProjection
    {
        #region Private Members
        
        /// <summary>
        /// The viewpoint to use in the spherical projection
        /// </summary>
        private IBasePoint m_ViewPoint;

        /// <summary>
        /// Whether the viewpoint has been set by the client - in whcih case it is used, otherwise (0,0,0) is used
        /// </summary>
        private bool m_IsViewPointSet;

        /// <summary>
        /// The distance dampening kernel to use in the spherical projection constructor
        /// </summary>
        private readonly ISphericalProjectionInversionKernel m_Kernel;
        #endregion

        #region Public Methods
        /// <summary>
        /// Set the viewpoint to use in the spherical projection
        /// </summary>
        /// <param name="viewPoint">The viewpoint to use in the spherical projection</param>
        public void SetViewPoint(IBasePoint viewPoint)
        {
            m_ViewPoint = viewPoint;

            // A viewpoint at the origin counts as unset, because subtracting (0,0,0) would change
            // nothing.
            m_IsViewPointSet = viewPoint != null && (viewPoint.X != 0.0d || viewPoint.Y != 0.0d || viewPoint.Z != 0.0d);
        }

        /// <summary>
        /// Processes a XYZRPH point and outputs a new X, Y and Z value
        /// </summary>
        /// <param name="pointIn">The point to use</param>
        /// <param name="x">The inverted x value</param>
        /// <param name="y">The inverted y value</param>
        /// <param name="z">The inverted z value</param>
        public void Process<T>(T pointIn, ref double x, ref double y, ref double z) where T : ICloneablePoint<T>
        {
            // Subtract returns a new point when the viewpoint is set, so the caller's point is not
            // modified.
            var pointCopy = CentrePoint(pointIn);

            SphericalProjectionCalculation((IBasePoint)pointCopy, m_Kernel, ref x, ref y, ref z);
        }

        /// <summary>
        /// Iterates through a list of XYZRPH points and returns a set of new coordinates calculated 
        /// to place a point's position as close to the viewpoint as possible
        /// </summary>
        /// <param name="points">The set of points to use</param>
        /// <param name="xValues">The new X values</param>
        /// <param name="yValues">The new Y values</param>
        /// <param name="zValues">The new Z values</param>
        public void Process<T>(List<T> points, out double[] xValues, out double[] yValues, out double[] zValues) where T : ICloneablePoint<T>
        {
            xValues = new double[points.Count];
            yValues = new double[points.Count];
            zValues = new double[points.Count];

            // The three output arrays are parallel: index i in each belongs to points[i].
            for(var i = 0; i < points.Count; i++)
            {
                //Take a copy of the point being iterated over
                var pointCopy = CentrePoint(points[i]);

                SphericalProjectionCalculation((IBasePoint)pointCopy, m_Kernel, ref xValues[i], ref yValues[i], ref zValues[i]);
            }
        }

        /// <summary>
        /// Iterates through a list of XYZRPH points and returns a set of new coordinates calculated 
        /// to place a point's position as close to the viewpoint as possible (* 3 for each X, Y and Z value)
        /// </summary>
        /// <param name="points">The set of points to use</param>
        /// <param name="sphericalValues">The new X, Y and Z values</param>
        public void Process<T>(List<T> points, out double[] sphericalValues) where T : ICloneablePoint<T>
        {
            // Interleaved layout x0,y0,z0,x1,y1,z1 and so on, three entries per point.
            sphericalValues = new double[points.Count*3];

            var x = 0;
            for (var i = 0; i < points.Count; i++)
            {
                //Take a copy of the point being iterated over
                var pointCopy = CentrePoint(points[i]);

                SphericalProjectionCalculation((IBasePoint)pointCopy, m_Kernel, ref sphericalValues[x],
                    ref sphericalValues[x + 1], ref sphericalValues[x + 2]);
                x += 3;
            }
        }
        #endregion

        #region Public Constructor
        /// <summary>
        /// Create a spherical projection of the point cloud using a distance dampening/scaling method (Kernel)
        /// </summary>
        /// <param name="kernel">The distance dampening kernel to use</param>
        public SphericalProjection(ISphericalProjectionInversionKernel kernel) 
        {
            m_Kernel = kernel;
            // The origin default is ignored until SetViewPoint supplies a non-zero point, because
            // m_IsViewPointSet starts false.
            m_ViewPoint = new GeoXYZDataPoint(0,0,0);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Centre points to their scanner position
        /// </summary>
        /// <param name="point">The point being centred</param>
        private T CentrePoint<T>(T point) where T : ICloneablePoint<T>
        {
            // The cast in the callers requires T to also implement IBasePoint, which the generic
            // constraint does not enforce.
            return m_IsViewPointSet ? point.Subtract(m_ViewPoint) : point;
        }

        /// <summary>
        /// Calculates the spherical projection of a point
        /// </summary>
        /// <param name="point">The point being inverted</param>
        /// <param name="kernel">The kernel to be used in the inversion calculation</param>
        /// <param name="x">The inverted x value</param>
        /// <param name="y">The inverted y value</param>
        /// <param name="z">The inverted z value</param>
        private void SphericalProjectionCalculation(IBasePoint point, ISphericalProjectionInversionKernel kernel, ref double x, ref double y, ref double z)
        {
            // Places a point as close to the viewpont as (scaled Z) distance will allow in XY plane
            x = point.X / point.Norm() * kernel.Run(point.Norm());
            y = point.Y / point.Norm() * kernel.Run(point.Norm());
            z = point.Z / point.Norm() * kernel.Run(point.Norm());
        }

        #endregion
    }
}
