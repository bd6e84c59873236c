/*
 * Reads a spaces object whose values are either a bare UUID string or a full space object, and
 * turns both into SpaceInfo entries keyed by the original property name. Writing always emits the
 * object form, so reading and then writing turns string values into objects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace WpfLockscreen.Models.ApiResponses
{
    /// <summary>
    /// Handles the polymorphic "spaces" dictionary which can contain either
    /// a String (UUID) or an Object (SpaceInfo DTO) for each value.
    /// </summary>
    public class SpacesDictionaryConverter : JsonConverter<Dictionary<string, SpaceInfo>>
    {
        public override Dictionary<string, SpaceInfo> ReadJson(JsonReader reader, Type objectType, Dictionary<string, SpaceInfo>? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var result = new Dictionary<string, SpaceInfo>();

            // A JSON null yields an empty dictionary, never null; existingValue is ignored and a
            // new dictionary is always returned.
            if (reader.TokenType == JsonToken.Null)
                return result;

            var jObject = JObject.Load(reader);
            foreach (var property in jObject.Properties())
            {
                var spaceName = property.Name;

                // Example: "Bay 1": "abc" becomes key "Bay 1" with Name "Bay 1" and Uuid "abc".
                if (property.Value.Type == JTokenType.String)
                {
                    // Legacy format or simple mapping: Name -> UUID
                    var uuid = property.Value.ToString();
                    result[spaceName] = new SpaceInfo
                    {
                        Name = spaceName,
                        Uuid = uuid
                    };
                }
                else if (property.Value.Type == JTokenType.Object)
                {
                    // New format: Key -> { uuid, name }
                    // We use the object's properties, but fallback to key if needed
                    var spaceObj = property.Value.ToObject<SpaceInfo>(serializer);
                    // Values of any other token type, such as numbers, arrays or nulls, are
                    // skipped without error and the space is simply left out.
                    if (spaceObj != null)
                    {
                        // An object with a missing or empty name takes the property key as its
                        // name; a non-empty name wins over the key.
                        if (string.IsNullOrEmpty(spaceObj.Name)) spaceObj.Name = spaceName;
                        result[spaceName] = spaceObj;
                    }
                }
            }

            return result;
        }

        public override void WriteJson(JsonWriter writer, Dictionary<string, SpaceInfo>? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            // Each value goes through the serializer, so SpaceInfo's uuid and name property names
            // are written.
            writer.WriteStartObject();
            foreach (var kvp in value)
            {
                writer.WritePropertyName(kvp.Key);
                serializer.Serialize(writer, kvp.Value);
            }
            writer.WriteEndObject();
        }
    }
}
