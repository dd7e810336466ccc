/*
 * Passes a projection and zone choice through to the shared projection selector, adding the locate
 * tool's button style; the return value and both out values come straight back.
 */
namespace GarviTor.ZEB.ZEBLocate
{
    public static class ProjectionSelectorDialogue
    {
        public static bool Show(string initialProjection, string initialZone, out string selectedProjection,
            out string selectedZone)
        {
            return global::GarviTor.DotSpatial.Utilities.Projections.ProjectionSelectorDialogue.Show(ZEBLocateWPFInfo.MessageButtonStyle, initialProjection, initialZone,
                out selectedProjection, out selectedZone);
        }
    }
}
