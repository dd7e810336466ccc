/*
 * Serializes double and double? values as JSON numbers rounded to a fixed number of decimal
 * places, and cannot read them back.
 */
using System;
using Newtonsoft.Json;

namespace GarviTor.General.JsonUtilities
{
    /// <summary>
    /// Writes a double (or a nullable one) rounded to a number of decimal places.
    /// </summary>
    public class DoubleJsonConverter : JsonConverter
    {
        /// <summary>
        /// Passed to Math.Round on every write, which throws unless it is between 0 and 15.
        /// </summary>
        private readonly int m_Decimals;

        public DoubleJsonConverter(int decimals)
        {
            m_Decimals = decimals;
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(double) || objectType == typeof(double?);

        /// <summary>
        /// False tells Json.NET not to use this converter when reading, so ReadJson is not reached
        /// in normal deserialization.
        /// </summary>
        public override bool CanRead => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Math.Round rounds midpoints to even by default: with 2 decimals, 3.14159 gives 3.14
            // and 0.125 gives 0.12.
            if (value == null)
                writer.WriteNull();
            else
                writer.WriteValue(Math.Round((double)value, m_Decimals));
        }
    }
}
