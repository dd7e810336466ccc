namespace GarviTor.Licensing.Utilities
{
    /// <summary>
    /// A FlexNet feature that a tool needs: its name, a description for the user and the version.
    /// </summary>
    public class LicensedFeature
    {
        public string Name { get; }
        public string Description { get; }
        public string Version { get; }

        public LicensedFeature(string name, string description, string version)
        {
            Name = name;
            Description = description;
            Version = version;
        }
    }
}
