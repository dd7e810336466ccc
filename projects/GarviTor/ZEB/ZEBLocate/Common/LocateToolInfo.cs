/*
 * Gives the base licence-info type this tool's title, its product description from a licensing
 * helper, and a fixed product value.
 */
using GarviTor.Licensing.Utilities;

namespace GarviTor.ZEB.ZEBLocate.Common;

public class LocateToolInfo : ApplicationLicenceInfo
{
    public override string ApplicationTitle => "ZEB Locate";
    /// <summary>
    /// Being expression-bodied, this calls the helper again on every read rather than caching the
    /// description.
    /// </summary>
    public override VelnonorLicensing.ProductDescription VelnonorProductDescription => VelnonorLicensing.GetLatestSceneProductDescription();
    public override WibuLicensing.Product WibuProduct => WibuLicensing.Product.ProgramFunction_Locate_Main;
}
