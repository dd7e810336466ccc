using System;
using GarviTor.Spatial.PointClouds;

namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Linear HPR distance dampening kernel to be used by the spherical projection method
    /// </summary>
    public class LinearKernel : ISphericalProjectionInversionKernel
    {
        #region Privale Settable Members
        /// <summary>
        /// Hidden Point Removal Operator as calculated from the distance of the point to the predefined viewpoint
        /// </summary>
        private double m_HiddenPointRemovalOperator;

        /// <summary>
        /// Pre-defined log of the optical radius
        /// </summary>
        private const double s_LogOfTheOptimalRadius = 3.6;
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
        /// Calculates the Hidden Point Removal Operator as from the distance of the point to the predefined viewpoint
        /// </summary>
        /// <param name="distance">The Eucledian distance to the point being assessed</param>
        public void CalculateHiddenPointRemovalOperator(double distance)
        {
            // Twice distance·10^3.6, about 7962 times the distance, so with this operator Run
            // returns a large positive value for any modest distance.
            m_HiddenPointRemovalOperator = 2 * CalculateRadiusForSphericalPojection(distance);
        }

        /// <summary>
        /// Returns the kernel value for the point being assessed
        /// formula is:
        /// Kernel = horizonVisibilityOperator - distance
        /// where the OperatorValue can be set directly or calculated from an operator calculation mapping
        /// </summary>
        /// <param name="distance">The Eucledian distance to the point being assessed</param>
        public double Run(double distance)
        {
            // Output decreases linearly as distance grows; the operator must be set or calculated
            // first, otherwise it is 0 and the result is just -distance.
            return m_HiddenPointRemovalOperator - distance;
        }

        /// <summary>
        /// This calculates the Hidden Point Removal Operator from the distance of the point to the Viewpoint
        /// 
        /// Typical eye vision 20/20 will detect a spatial distinction of ~ (1minute of arc) which for a 1.4m human (> 1m) is3 1mm.
        /// We've set this to 5mm as an acceptable spatial representation of the width of an edge (ie a maximal high removing operator)
        /// Stanford Theory does:
        /// tan(arc_y) = (object_y/dist)
        /// where arc_y = Q 
        /// Q is the angular distance of the object_y to the centre of the visible (spherical) view.
        /// a tangental/opp relationship.
        /// String is rotated -90d in elevation, so the arcy is on the y axis
        /// arc_y = π*(arc_x/180) is the same in elevation as arc_x is on azimuth, so later calc is the same.
        /// But the objects surface has a width/triangularity which acts on the tan(Q) and is not directly related to the distance to the object.
        /// given the sensor beam is 1.5mRad @ 5m that is the width of the triangle bounded by the edges of the object with its width as a chord.
        /// 
        /// rearranging for CosEq to find our desired triangularity (height) of the tip of the triangle, such that its a generic width for all points.
        /// so we're saying for all points, regardless of shape distance, size - they will have a width that approximates the accuracy of the sensor.
        /// this way we mimic a perfect sensor seeing an object but scaled appropriately for the scanner used.
        /// if your accuracy varies between, say 2 sensors then we need to make a 3D gaussian kernel rather than have it bias either way.
        /// horzVisibleOperator = desiredHeight (derived above) / Sin(radiansOptimalRadius)
        /// so adjustment for optimal radius
        /// Hypotenuse is OA (the distance from the observer to the scanned object)
        /// we don't know the adj or theta of the right angle tri, but we know X and O.
        /// we don't actually care that they're apex at the same point,
        /// but that the tri's are similar and will derive from the eyeBeamRays.
        /// We're also basing the whole thing on a common distance to the viewpoint which we've fixed (as an adjusted Operator value) rather than calcualted live (as it would take far too long to calculate + remove hidden points).
        ///
        /// So our optimal removal is defined as:
        /// Sin(desiredHeightOfTriTip/(distance+desiredHeightOfTriTip)) = Sin(desiredHeight/(horzVisibleOperator*2))
        /// = desiredHeight/(horzVisibleOperator*2) * Cos(desiredHeight/(horzVisibleOperator*2)) = desiredHeightOfTriTip/(distance+desiredHeightOfTriTip)
        /// I've scaled the radius to the distance so the acceptable width is a function of the distance away we are, maybe revise s_LogOfTheOptimalRadius up
        /// As our radiusForSphericalProjection is 10^s_LogOfTheOptimalRadius e.g. 10^3.6
        /// Or As an adjusted distance scale * 10^s_LogOfTheOptimalRadius e.g. 10d^s_LogOfTheOptimalRadius * OptimalRadiusScaleToDistance value
        /// which means this average negative scaling of -3 (log) derived from another experimental average 
        /// deviance off of the mean surface normal rather than strictly what Katz states in terms of our literal sensor accuracies
        /// </summary>
        /// <param name="distance">The distance (x,y,z or euclidian) of the point</param>
        /// <returns>Optimal radius as a function of the distance of the point (in metres)</returns>
        private double CalculateRadiusForSphericalPojection(double distance)
        {
            // 10^3.6 is about 3981, so a distance of 2 gives about 7962.
            return distance * Math.Pow(10, s_LogOfTheOptimalRadius);
        }
        #endregion
    }
}
