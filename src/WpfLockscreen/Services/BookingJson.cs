/*
 * Turns booking wire JSON into Newtonsoft tokens and rejects any text after the first value other
 * than comments. It also maps a player object to and from a (first name, full name, email) tuple
 * and converts API timestamp strings to UTC.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WpfLockscreen.Services;

/// <summary>
/// JSON parsing helpers for booking wire data. Uses Newtonsoft.Json with date parsing turned off,
/// so timestamp strings are kept as they arrive.
/// </summary>
internal static class BookingJson
{
    /// <summary>Parses a JSON array or throws <see cref="JsonReaderException"/>.</summary>
    public static JArray ParseArray(string json)
        => Parse(json) as JArray
           ?? throw new JsonReaderException("Expected a JSON array of bookings.");

    /// <summary>Any top-level JSON value as <see cref="JToken"/>.</summary>
    public static JToken Parse(string json)
    {
        // With date handling off, ISO timestamps stay JToken strings rather than becoming DateTime
        // values, so ParseApiTimestampToUtc sees the exact text.
        using var reader = new JsonTextReader(new StringReader(json))
        {
            DateParseHandling = DateParseHandling.None,
        };

        var token = JToken.ReadFrom(reader);
        while (reader.Read())
        {
            if (reader.TokenType != JsonToken.Comment)
            {
                throw new JsonReaderException("Additional text found in JSON string after parsing content.");
            }
        }

        return token;
    }

    public static (string FirstName, string FullName, string Email) ReadPlayer(JToken player)
    {
        // A missing or JSON-null player gives three empty strings instead of throwing.
        if (player is null || player.Type == JTokenType.Null)
        {
            return (string.Empty, string.Empty, string.Empty);
        }

        var firstName = (string?)player["firstName"] ?? string.Empty;
        var lastName = (string?)player["lastName"] ?? string.Empty;
        string fullName;
        // With a last name, the full name is built from both parts: "Ann" and "Lee" give "Ann
        // Lee". Without one, a non-empty "fullName" field is used, and failing that the first
        // name.
        if (!string.IsNullOrWhiteSpace(lastName))
        {
            fullName = (firstName + " " + lastName).Trim();
        }
        else
        {
            var playerFullName = (string?)player["fullName"];
            fullName = !string.IsNullOrEmpty(playerFullName) ? playerFullName : firstName;
        }

        // Only the email is trimmed; first and full names keep their spacing.
        var email = ((string?)player["email"] ?? string.Empty).Trim();
        return (firstName, fullName, email);
    }

    public static JObject? WritePlayer(string firstName, string fullName, string email)
    {
        // A full name alone is not enough to write a player. Both first name and email must not be
        // empty, or the result is null.
        if (string.IsNullOrEmpty(firstName) && string.IsNullOrEmpty(email))
        {
            return null;
        }

        return new JObject
        {
            ["firstName"] = firstName,
            ["fullName"] = fullName,
            ["email"] = email,
        };
    }

    /// <summary>Parses API timestamp strings to UTC.</summary>
    public static DateTime ParseApiTimestampToUtc(string value)
        => DateTimeOffset.Parse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None)
            .UtcDateTime;
}
