using System;
using System.Linq;
using System.Threading.Tasks;

using GarviTor.Licensing.Utilities;
using GarviTor.Utilities.Licensing;

using gc = System.Console;

namespace GarviTor.Utilities.ConsoleApps
{
    /// <summary>
    /// Simple class to handle licensing.
    /// </summary>
    public class LicensedConsole
    {
        #region Local Members

        /// <summary>
        /// Name of the app for error reporting etc.
        /// </summary>
        private readonly string m_AppID;
        /// <summary>
        /// The type of server we can use to license.
        /// </summary>
        private readonly LicensingType.FNOServerTypes m_ServerType = LicensingType.FNOServerTypes.Port27000;
        /// <summary>
        /// The type of anchoring we are doing with the license file.
        /// </summary>
        private readonly LicensingType.SecureAnchoringTypes m_AnchorType = LicensingType.SecureAnchoringTypes.TamperResistent;
        /// <summary>
        /// The name of the feature used for licensing.
        /// </summary>
        private readonly string m_FeatureName;
        /// <summary>
        /// A description of the feature used for licensing.
        /// </summary>
        private readonly string m_FeatureDescription;
        /// <summary>
        /// The version of the licence feature being used for licensing.
        /// </summary>
        private readonly string m_FeatureVersion;
        /// <summary>
        /// Do we have the option to create a host ID for this client.
        /// </summary>
        private readonly bool m_CanCreateHostID;

        #endregion Local Members

        /// <summary>
        /// Constructor for the console licensing class.
        /// </summary>
        /// <param name="appID">The name for this app.</param>
        /// <param name="featureName">The name of the feature used for licensing.</param>
        /// <param name="featureDescription">A description of the feature used for licensing.</param>
        /// <param name="featureVersion">The version of the licence feature being used for licensing.</param>
        /// <param name="serverType">Defines how/if any server will be used.</param>
        /// <param name="anchorType">How safe should the anchoring be.</param>
        /// <param name="canCreateHostID">Do we have the option to create a host ID for this client.</param>
        public LicensedConsole(
            string appID,
            string featureName,
            string featureDescription,
            string featureVersion,
            LicensingType.FNOServerTypes serverType,
            LicensingType.SecureAnchoringTypes anchorType,
            bool canCreateHostID
            )
        {
            // Only stores the settings; no licence check happens here, so a licence problem shows
            // up only when CheckLicensing is called.
            m_AppID = appID;

            m_FeatureName = featureName;
            m_FeatureDescription = featureDescription;
            m_FeatureVersion = featureVersion;

            m_ServerType = serverType;
            m_AnchorType = anchorType;

            m_CanCreateHostID = canCreateHostID;
        }

        #region Universal Helper Functions

        #region Write to Std Error

        /// <summary>
        /// Construct a string with the error and write it to error out.
        /// </summary>
        /// <param name="errorMessage">The error message itself.</param>
        protected void WriteToStdErr(string errorMessage)
        {
            // Prefixes the app name so output from several tools can be told apart, e.g. appID
            // "Tool" and message "bad path" give "Tool: Error: bad path".
            gc.Error.WriteLine(m_AppID + ": Error: " + errorMessage);
        }

        #endregion Write to Std Error
        
        #region Write to Std Out

        /// <summary>
        /// Construct a string with the message and write it to standard out.
        /// </summary>
        /// <param name="message">The message itself.</param>
        protected void WriteToStdOut(string message)
        {
            // Goes to standard output, not standard error, with an "Info" tag in the same layout
            // as the error line.
            gc.WriteLine(m_AppID + ": Info: " + message);
        }

        #endregion Write to Std Out

        #region Check if we are licensed

        /// <summary>
        /// Checks whether the licence is valid.
        /// </summary>
        /// <param name="trustedStorageFolder">Where can we find the license file?</param>
        /// <param name="errorMessage">An error message if not valid.</param>
        /// <returns>True if licensed, false if not.</returns>
        protected bool CheckLicensing(string trustedStorageFolder, out string errorMessage)
        {
            // A new handler is built on every call, so each call runs a full check with nothing
            // cached between calls.
            Licensing.FeatureLicenceHandler lLicensor = new Licensing.FeatureLicenceHandler(
                m_FeatureName,
                m_FeatureDescription,
                m_FeatureVersion,
                m_ServerType,
                m_AnchorType,
                m_CanCreateHostID);

            // The folder must be fixed before IsLicenceValid, since the check reads the licence
            // from it. A fixed folder is not stored, so it applies only to this handler.
            lLicensor.SetFixedLicenceFolder(trustedStorageFolder);

            // The nearly-expired message is dropped here; callers of CheckLicensing see only the
            // error message and the result.
            string nearlyExpired;
            return lLicensor.IsLicenceValid(out errorMessage, out nearlyExpired);
        }

        #endregion Check if we are licensed

        #region Try to Get Parameters

        /// <summary>
        /// Handle extracting a double parameter value from the string given.
        /// Will write to errors and return true/false.
        /// </summary>
        /// <param name="userInput">The string to check and convert to a double.</param>
        /// <param name="parameterName">The name of the input parameter.</param>
        /// <param name="value">The output, double value.</param>
        /// <returns>True on success.</returns>
        protected bool TryToGetDouble(
            string userInput,
            string parameterName,
            out double value)
        {
            // Parsing follows the current culture, so the decimal separator accepted depends on
            // the machine locale. Null or empty input fails and leaves value at 0.
            bool lIsValid = double.TryParse(userInput, out value);
            if (!lIsValid)
            {
                // Errors go to standard error with the parameter name and raw input; the caller
                // decides whether to stop.
                WriteToStdErr(string.Format("Invalid {0} value (input was {1}).", parameterName, userInput));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handle extracting a unsigned int parameter value from the string given.
        /// Will write to errors and return true/false.
        /// </summary>
        /// <param name="userInput">The string to check and convert to an unsigned int.</param>
        /// <param name="parameterName">The name of the input parameter.</param>
        /// <param name="value">The output, unsigned int value.</param>
        /// <returns>True on success.</returns>
        protected bool TryToGetUInt(
            string userInput,
            string parameterName,
            out uint value)
        {
            // Fails for negative text such as "-1" and for anything above 4294967295, leaving
            // value at 0.
            bool lIsValid = uint.TryParse(userInput, out value);
            if (!lIsValid)
            {
                WriteToStdErr(string.Format("Invalid {0} value (input was {1}).", parameterName, userInput));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handle extracting a int parameter value from the string given.
        /// Will write to errors and return true/false.
        /// </summary>
        /// <param name="userInput">The string to check and convert to an int.</param>
        /// <param name="parameterName">The name of the input parameter.</param>
        /// <param name="value">The output, int value.</param>
        /// <returns>True on success.</returns>
        protected bool TryToGetInt(
            string userInput,
            string parameterName,
            out int value)
        {
            // Fails outside -2147483648 to 2147483647 or for non-integer text such as "2.5",
            // leaving value at 0.
            bool lIsValid = int.TryParse(userInput, out value);
            if (!lIsValid)
            {
                WriteToStdErr(string.Format("Invalid {0} value (input was {1}).", parameterName, userInput));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handle extracting a byte parameter value from the string given.
        /// Will write to errors and return true/false.
        /// </summary>
        /// <param name="userInput">The string to check and convert to a byte.</param>
        /// <param name="parameterName">The name of the input parameter.</param>
        /// <param name="value">The output, byte value.</param>
        /// <returns>True on success.</returns>
        protected bool TryToGetByte(
            string userInput,
            string parameterName,
            out byte value)
        {
            // Accepts only 0 to 255, so "256" or "-1" fails and value is left at 0.
            bool lIsValid = byte.TryParse(userInput, out value);
            if (!lIsValid)
            {
                WriteToStdErr(string.Format("Invalid {0} value (input was {1}).", parameterName, userInput));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handle extracting a float parameter value from the string given.
        /// Will write to errors and return true/false.
        /// </summary>
        /// <param name="userInput">The string to check and convert to a float.</param>
        /// <param name="parameterName">The name of the input parameter.</param>
        /// <param name="value">The output, float value.</param>
        /// <returns>True on success.</returns>
        protected bool TryToGetFloat(
            string userInput,
            string parameterName,
            out float value)
        {
            // Culture-dependent like the double parse; text beyond float range fails rather than
            // clamping, and precision is lower than double.
            bool lIsValid = float.TryParse(userInput, out value);
            if (!lIsValid)
            {
                WriteToStdErr(string.Format("Invalid {0} value (input was {1}).", parameterName, userInput));
                return false;
            }

            return true;
        }

        #endregion Try to Get Parameters

        #region Exception and Error Handler

        /// <summary>
        /// Gets called if there is an unhandled exception.
        /// </summary>
        /// <param name="sender">The object that sent the event.</param>
        /// <param name="e">The args related to the exception.</param>
        protected void OnUnhandledException(
            object sender,
            UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so concatenation uses its ToString, which for an
            // Exception includes the type, message and stack trace. This handler only reports; it
            // does not stop the process from terminating.
            WriteToStdErr("Unhandled Exception: " + e.ExceptionObject);
        }

        /// <summary>
        /// Gets called if there is an unhandled exception in asynchronous code across allocated threads.
        /// </summary>
        /// <param name="sender">The object that sent the event.</param>
        /// <param name="e">The args related to the exception.</param>
        protected void OnUnobservedTaskException(
            object sender,
            UnobservedTaskExceptionEventArgs e)
        {
            // e.Exception is an AggregateException, so its text lists every inner exception from
            // the faulted task. The exception is not marked observed here.
            WriteToStdErr("Task Exception: " + e.Exception);
        }

        #endregion Exception and Error Handler

        #endregion Universal Helper Functions
    }
}
