using System.Linq;

using GarviTor.Licensing.Utilities;

namespace GarviTor.Utilities.Licensing
{
    /// <summary>
    /// Simple class to handle check the validity of a licence for a feature.
    /// Assumes that all file and errors are within the same folder.
    /// </summary>
    public class FeatureLicenceHandler
    {
        #region Protected Members

        /// <summary>
        /// Information regarding the licensed feature itself.
        /// </summary>
        private readonly LicensedFeature m_FeatureInfo;
        /// <summary>
        /// The type of server we can use to license.
        /// </summary>
        private readonly LicensingType.FNOServerTypes m_ServerType = LicensingType.FNOServerTypes.Port27000;
        /// <summary>
        /// The type of anchoring we are doing with the license file.
        /// </summary>
        private readonly LicensingType.SecureAnchoringTypes m_AnchorType = LicensingType.SecureAnchoringTypes.TamperResistent;
        /// <summary>
        /// Do we have the option to create a HostID for this client.
        /// </summary>
        private readonly bool m_CanCreateHostID;

        /// <summary>
        /// The licensing utility used to check the feature.
        /// </summary>
        private FlexeraUtilities m_FlexeraLicensor;

        #endregion Protected Members

        /// <summary>
        /// Gets the licensing folder being used.
        /// </summary>
        public string LicensingFolder
        {
            // Reads from whichever licensor instance is current, so after ResetLicence this
            // reflects the new instance rather than any folder set before the reset.
            get { return m_FlexeraLicensor.LicensingFolder; }
        }

        #region Constructors

        /// <summary>
        /// Constructor that sets up the licensing handler.
        /// </summary>
        /// <param name="featureName">Then name of the feature that we are licensing.</param>
        /// <param name="featureDescription">A relevant and human readable description for this feature.</param>
        /// <param name="featureVersion">The version number of the licensed feature that is required.</param>
        /// <param name="serverType">Defines how/if any server will be used.</param>
        /// <param name="anchorType">How safe should the anchoring be.</param>
        /// <param name="canCreateHostID">Can this software create a host ID?</param>
        public FeatureLicenceHandler(
            string featureName,
            string featureDescription,
            string featureVersion,
            LicensingType.FNOServerTypes serverType,
            LicensingType.SecureAnchoringTypes anchorType,
            bool canCreateHostID
            )
        {
            // All four fields must be set before ResetLicence runs, because it builds the licensor
            // from them.
            m_FeatureInfo = new LicensedFeature(featureName, featureDescription, featureVersion);
            m_ServerType = serverType;
            m_AnchorType = anchorType;
            m_CanCreateHostID = canCreateHostID;

            // Builds the initial licensor so the folder setters and IsLicenceValid have an
            // instance to call from construction onward.
            ResetLicence();
        }

        #endregion Constructors

        #region Key Functions

        /// <summary>
        /// Re-checks licence info.
        /// </summary>
        public void ResetLicence()
        {
            // Replaces the licensor with a new instance each call. This class does not reapply a
            // folder chosen through the setters on the old instance, so callers need to set the
            // folder again after a reset.
            m_FlexeraLicensor = new FlexeraUtilities(new LicensingType(
                m_ServerType,
                m_AnchorType,
                m_CanCreateHostID));
        }

        /// <summary>
        /// Try to set the licence folder from the license_location.txt file.
        /// </summary>
        public void SetLicenceFolderFromFileIfExists()
        {
            // Acts on the current licensor only; a later ResetLicence replaces it.
            m_FlexeraLicensor.SetLicenceFolderFromFileIfExists();
        }

        /// <summary>
        /// Set and store the licence folder to use for the application.
        /// </summary>
        /// <param name="licensingFolderName">The folder that contains the licensing stuff.</param>
        public void SetAndStoreLicenceFolder(string licensingFolderName)
        {
            // Acts on the current licensor only; a later ResetLicence replaces it.
            m_FlexeraLicensor.SetAndStoreLicenceFolder(licensingFolderName);
        }

        /// <summary>
        /// Set the licence folder to use for the application, won't be stored,
        /// and will persist during this run of the application.
        /// </summary>
        /// <param name="licensingFolderName">The folder that contains the licensing stuff.</param>
        public void SetFixedLicenceFolder(string licensingFolderName)
        {
            // Acts on the current licensor only; a later ResetLicence replaces it.
            m_FlexeraLicensor.SetFixedLicenceFolder(licensingFolderName);
        }

        /// <summary>
        /// Return true/false based on whether the feature is licensed or not.
        /// </summary>
        /// <param name="errorMessage">Human readable error message.</param>
        /// <param name="nearlyExpiredMessage">Human readable message if the licence is nearly expired.</param>
        /// <returns>True if we have a valid licence.</returns>
        public bool IsLicenceValid(out string errorMessage, out string nearlyExpiredMessage)
        {
            errorMessage = "";
            nearlyExpiredMessage = "";
            // Both out values and the result come straight from the licensor call, which
            // overwrites the empty defaults above.
            return m_FlexeraLicensor.IsFeatureVersionLicensed(m_FeatureInfo, out errorMessage, out nearlyExpiredMessage);
        }

        #endregion Key Functions
    }
}
