/*
 * Asks the CodeMeter runtime for the product named by the text of the WibuProduct enum value, such
 * as ProgramFunction_Locate_Main, at the server name given at construction.
 */
using CodeMeter;

namespace GarviTor.Licensing.Utilities
{
    /// <summary>
    /// Checks the application's product on a CodeMeter hardware key, on this machine or on the
    /// named licence server.
    /// </summary>
    public class WibuFeatureLicenceHandler : FeatureLicenceHandler
    {
        private readonly ApplicationLicenceInfo m_ApplicationLicenceInfo;
        private readonly string m_ServerName;

        public WibuFeatureLicenceHandler(ApplicationLicenceInfo applicationLicenceInfo, string serverName)
        {
            m_ApplicationLicenceInfo = applicationLicenceInfo;
            m_ServerName = serverName;
        }

        public override bool IsLicenceValid(out string errorMessage, out string message)
        {
            // This handler never gives a note, so message is empty on both paths.
            message = "";
            if (CmRuntime.Access(m_ApplicationLicenceInfo.WibuProduct.ToString(), m_ServerName, out var accessError))
            {
                errorMessage = "";
                return true;
            }
            // The application title comes first and the runtime's error text follows, so the user
            // sees which tool failed and why.
            errorMessage = $"{m_ApplicationLicenceInfo.ApplicationTitle} is not licensed. {accessError}";
            return false;
        }
    }
}
