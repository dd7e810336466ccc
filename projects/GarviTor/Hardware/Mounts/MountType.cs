namespace GarviTor.Hardware.Mounts
{
    /// <summary>
    /// How the scanner was carried.
    /// </summary>
    public enum MountType
    {
        Handheld,
        Monopod,
        Backpack
    }
}
