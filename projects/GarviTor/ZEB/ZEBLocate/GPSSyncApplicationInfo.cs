/*
 * Exposes one fixed application title through a read-only static property, with no state or setup
 * needed.
 */
namespace GarviTor.ZEB.ZEBLocate
{
    public static class GPSSyncApplicationInfo
    {
        public static string ApplicationTitle => "GPS Sync";
    }
}
