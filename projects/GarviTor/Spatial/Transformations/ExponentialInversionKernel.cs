using System;

namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Greatly weighted distance kernel updated via Hu et al.
    /// Linear at the beginning and then an exponential decay.
    /// </summary>
    public class ExponentialInversionKernel : ISphericalProjectionInversionKernel
    {
        #region Privale Settable Members
        /// <summary>
        /// Hidden Point Removal Operator as calculated from the distance of the point to the predefined viewpoint
        /// </summary>
        private double m_HiddenPointRemovalOperator = -0.001;
        #endregion

        #region Kernels Public Methods
        /// <summary>
        /// Set the Hidden Point Removal Operator as calculated from the distance of the point to the predefined viewpoint
        /// </summary>
        /// <param name="hPR">Hidden Point Removal Operator as calculated from the distance of the point to the predefined viewpoint</param>
        public void SetHiddenPointRemovalOperator(double hPR) 
        {
            m_HiddenPointRemovalOperator = hPR;
        }

        /// <summary>
        /// Returns the kernel value for the point being assessed
        /// formula is:
        /// Kernel = distance ^ distanceDampeningFactor
        /// </summary>
        /// <param name="distance">The Eucledian distance to the point being assessed</param>
        public double Run(double distance)
        {
            // With the default exponent -0.001 the kernel is just below 1 for distances above 1
            // and slowly decreasing; distance 0 gives positive infinity.
            return Math.Pow(distance, m_HiddenPointRemovalOperator);
        }
        #endregion
    }
}
