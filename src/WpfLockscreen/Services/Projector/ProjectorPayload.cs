using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WpfLockscreen.Services.Projector;

/// <summary>
/// Single point of payload->typed-object conversion for the projector message pipeline. The hub
/// sends most messages as a JSON STRING, but payloads may also arrive as parsed tokens or other
/// objects. Any new message type only needs one line: Deserialize<T>(message.Data).
/// </summary>
internal static class ProjectorPayload
{
    private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        MissingMemberHandling = MissingMemberHandling.Ignore,
        NullValueHandling = NullValueHandling.Ignore
    };

    /// <summary>
    /// null data -> null; STRING data -> deserialize it as JSON; other data -> serialize it to JSON
    /// first, then deserialize. Malformed JSON yields null.
    /// </summary>
    public static T? Deserialize<T>(object? data) where T : class
    {
        var json = ToJson(data);
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
        catch (JsonException)
        {
            return null;   // malformed wire - drop, no throw
        }
    }

    /// <summary>
    /// Same pipeline but mutable - for handlers that reach through JObject field paths.
    /// Returns null when the payload is not a JSON object.
    /// </summary>
    public static JObject? AsObject(object? data)
    {
        var json = ToJson(data);
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JToken.Parse(json) as JObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>Normalize any payload into the JSON string form JsonConvert can deserialize.</summary>
    private static string? ToJson(object? data)
    {
        switch (data)
        {
            case null:
                return null;
            case string s:
                return s;   // the raw wire string as-is
            case JToken token:
                return token.ToString(Formatting.None);
        }

        var raw = data.ToString();
        if (!string.IsNullOrWhiteSpace(raw)
            && (raw.TrimStart().StartsWith("{", StringComparison.Ordinal)
                || raw.TrimStart().StartsWith("[", StringComparison.Ordinal)))
        {
            return raw;   // object whose text form is already JSON
        }

        try
        {
            return JsonConvert.SerializeObject(data, Settings);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
