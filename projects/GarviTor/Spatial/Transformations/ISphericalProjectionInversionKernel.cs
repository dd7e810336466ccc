namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Defines a kernel that does the inversion of a spherical projection.
    /// This is run asynchronously for a range of distances.
    /// </summary>
    public interface ISphericalProjectionInversionKernel
    {
        /// <summary>
        /// Runs the inversion for a given distance
        /// </summary>
        /// <param name="distance">The distance being inverted</param>
        /// <returns>The z-value which results in the given distance</returns>
        double Run(double distance);
    }    
}
