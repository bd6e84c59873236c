/*
 * Reads a warnings list that may arrive as null, as a string holding an embedded JSON array, or as
 * a real array. The result is always a list, never null. Writing always emits the plain array form
 * through the serializer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WpfLockscreen.Models;

public class TimeBasedWarningsConverter : JsonConverter<List<TimeBasedWarning>>
{
    public override List<TimeBasedWarning> ReadJson(
        JsonReader reader,
        Type                      objectType,
        List<TimeBasedWarning>?   existingValue,
        bool                      hasExistingValue,
        JsonSerializer            serializer)
    {
        try
        {
            // Null → empty list
            if (reader.TokenType == JsonToken.Null)
                return [];

            // Legacy JSON-embedded string
            if (reader.TokenType == JsonToken.String)
            {
                var jsonString = reader.Value?.ToString();
                if (string.IsNullOrWhiteSpace(jsonString)) return [];

                // The embedded text is parsed with JsonConvert's default settings, not with the
                // settings of the serializer passed in.
                var embedded = JsonConvert.DeserializeObject<List<TimeBasedWarning>>(jsonString);

                return embedded ?? [];
            }

            // Real array, read whole first so that a bad element leaves the reader after the array
            if (reader.TokenType == JsonToken.StartArray)
                return JToken.Load(reader).ToObject<List<TimeBasedWarning>>(serializer) ?? [];

            // Fallback
            return [];
        }
        catch (Exception)
        {
            // Any parse failure, such as a malformed embedded string, gives an empty list instead
            // of failing the whole enclosing object.
            return [];
        }
    }

    public override void WriteJson(
        JsonWriter    writer,
        List<TimeBasedWarning>? value,
        JsonSerializer        serializer)
        => serializer.Serialize(writer, value);
}
