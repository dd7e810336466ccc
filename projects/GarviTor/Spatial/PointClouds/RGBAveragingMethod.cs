namespace GarviTor.Spatial.PointClouds
{
    /// <summary>
    /// Defines the methods available for averaging points to find the RGB value
    /// </summary>
    internal enum RGBAveragingMethod
    {
        /// <summary>
        /// Using the average values, including zero points in the calculation
        /// </summary>
        IncludeBlack,
        /// <summary>
        /// Excluding zero values in the calculation
        /// </summary>
        ExcludeBlack,
        /// <summary>
        /// Using a percentage of the unique colour points 
        /// </summary>
        Percentage
    }
}
