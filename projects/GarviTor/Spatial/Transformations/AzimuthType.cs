namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Defines the different types of azimuth calculations
    /// </summary>
    public enum AzimuthType
    {
        /// <summary>
        /// North clockwise, 0 - 360 degrees
        /// </summary>
        NorthClockwise,
        /// <summary>
        /// East clockwise, 0 - 360 degrees.
        /// </summary>
        /// <remarks>Angle increases clockwise, but the axes are East and North</remarks>
        EastClockwise,
        /// <summary>
        /// East counter-clockwise: 0 - 360degrees
        /// </summary>
        /// <remarks>Angle increases counter clockwise with the axes being East and North</remarks>
        EastCounterClockwise
    }
}
