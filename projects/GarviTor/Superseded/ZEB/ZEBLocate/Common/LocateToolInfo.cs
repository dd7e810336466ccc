/*
 * Describes the locate tool to the licensing layer by overriding the ApplicationLicenceInfo
 * properties with constant values: its Wibu product, display title and licence feature name.
 */
using GarviTor.Licensing.Utilities;
using GarviTor.Licensing.Utilities.WibuLicensing;

namespace GarviTor.ZEB.ZEBLocate.Common
{
    /// <summary>See base class.</summary>
    public class LocateToolInfo : ApplicationLicenceInfo
    {
        /// <summary>See base class.</summary>
        public override Product WibuProduct
        {
            get
            {
                return Product.zeb_locate;
            }
        }

        /// <summary>See base class.</summary>
        public override string ApplicationTitle
        {
            get { return "ZEB Locate"; }
        }

        /// <summary>See base class.</summary>
        public override string LicenceFeatureName
        {
            // Spelled the same as the Product.zeb_locate member returned above.
            get { return "zeb_locate"; }
        }
    }

}
