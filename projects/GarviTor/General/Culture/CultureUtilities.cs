using System.Globalization;
using System.Threading;

namespace GarviTor.General.Culture
{
    public static class CultureUtilities
    {
        /// <summary>
        /// Sets English (United Kingdom) for this thread and every thread started later.
        /// </summary>
        public static void SetCulturesToEnglishGB()
        {
            var culture = CultureInfo.GetCultureInfo("en-GB");
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }
}
