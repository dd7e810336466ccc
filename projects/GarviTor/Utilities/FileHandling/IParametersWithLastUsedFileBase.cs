using System.Xml.Serialization;
using Newtonsoft.Json;

namespace GarviTor.Utilities.FileHandling
{
    /// <summary>
    /// Implementers expose a last-used options path kept out of XML and JSON serialisation, and
    /// save the current options there.
    /// </summary>
    public interface IParametersWithLastUsedFileBase
    {
        /// <summary>
        /// A file path to the last used options file
        /// we track the last used options independently
        /// of a given options file using this property
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        string LastUsedOptionsFilePath { get; }

        /// <summary>
        /// Store the current options to the last used
        /// options file location
        /// </summary>
        void StoreOptions();
    }
}
