/*
 * Licence format versions, with undefined as the zero default.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace GarviTor.Licensing.Utilities
{
    public enum LicenceFormatVersion
    {
        undefined = 0,
        v1 = 1,
        v2 = 2
    }
}
