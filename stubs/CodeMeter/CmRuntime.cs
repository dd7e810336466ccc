// STAND-IN for the CodeMeter runtime (the hardware licence key service), which is not part of
// this build. It holds no licences and no key: every access is refused with a message naming
// what is missing. Nothing (no key, setting or date) makes it grant a licence.
namespace CodeMeter
{
    public static class CmRuntime
    {
        /// <summary>
        /// Asks the runtime (on the given server, or this machine for "") for a product licence.
        /// </summary>
        public static bool Access(string productName, string serverName, out string errorMessage)
        {
            errorMessage = $"No CodeMeter licence for {productName}: the CodeMeter runtime is not available (this build carries a stand-in that always refuses).";
            return false;
        }
    }
}
