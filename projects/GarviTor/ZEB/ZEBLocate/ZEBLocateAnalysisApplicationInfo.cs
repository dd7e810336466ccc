/*
 * Exposes one fixed application title through a read-only static property, with no state or setup
 * needed.
 */
namespace GarviTor.ZEB.ZEBLocate
{
    public static class ZEBLocateAnalysisApplicationInfo
    {
        public static string ApplicationTitle => "ZEB Locate Analysis";
    }
}
