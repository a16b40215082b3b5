/*
 * Reads and writes nullable Guids with Newtonsoft.Json. A value is written as its default
 * hyphenated string. When reading, only a string token that parses becomes a Guid; a null token, a
 * bad string or any other token yields null.
 */
using System;
using Newtonsoft.Json;

namespace TorveRia.Common.Converters
{
    public class GuidNullableConverter : JsonConverter<Guid?>
    {
        public override Guid? ReadJson(JsonReader reader, Type objectType, Guid? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType == JsonToken.String)
            {
                // A malformed string reads as null rather than throwing.
                if (Guid.TryParse((string)reader.Value, out var id))
                    return id;
                return null;
            }

            return null;
        }

        public override void WriteJson(JsonWriter writer, Guid? value, JsonSerializer serializer)
        {
            if (value.HasValue)
                writer.WriteValue(value.Value.ToString());
            else
                writer.WriteNull();
        }
    }
}
