// Stand-in for the booking backend: its data, in memory, seeded from backend-seed.json.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Backend;

/// <summary>A status report as far as the backend judges it (JSON names are matched case-insensitively).</summary>
public sealed record StatusReport(string? SpaceId, string? ReportSessionId, DateTime? SessionStartedUtc, long? ReportSequence, bool IsLocked);

/// <summary>The stand-in's state: the seed plus what clients and the control endpoints changed.</summary>
public sealed class BackendStore
{
    private readonly object _gate = new();
    private readonly List<JsonObject> _bookings = new();
    private readonly Dictionary<string, JsonObject> _pauses = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, StatusReport> _owners = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _tokens = new();

    public BackendStore(JsonObject seed)
    {
        Seed = seed;
        foreach (var booking in seed["bookings"]?.AsArray() ?? new JsonArray())
        {
            _bookings.Add(booking!.DeepClone().AsObject());
        }
    }

    public JsonObject Seed { get; }

    /// <summary>Uploaded log archives by request id: (spaceId, zip bytes).</summary>
    public ConcurrentDictionary<Guid, (string SpaceId, byte[] Archive)> LogUploads { get; } = new();

    /// <summary>What bays sent to the hub besides registration and status: (method, payload).</summary>
    public ConcurrentQueue<(string Method, JsonElement Payload)> HubMessages { get; } = new();

    public static BackendStore Load(string path) => new(JsonNode.Parse(File.ReadAllText(path))!.AsObject());

    public JsonArray Spaces => Seed["spaces"]!.AsArray();

    public string FacilityId => (string)Seed["facility"]!["uuid"]!;

    public JsonObject? FindSpace(string? spaceId)
        => Spaces.Select(s => s!.AsObject()).FirstOrDefault(s => string.Equals((string?)s["uuid"], spaceId, StringComparison.OrdinalIgnoreCase));

    /// <summary>A new token for seeded credentials, else null.</summary>
    public string? Login(string? email, string? password)
    {
        var user = Seed["users"]!.AsArray().FirstOrDefault(u =>
            string.Equals((string?)u!["email"], email, StringComparison.OrdinalIgnoreCase) && (string?)u!["password"] == password);
        if (user == null)
        {
            return null;
        }

        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = (string)user["email"]!;
        return token;
    }

    public bool IsToken(string? token) => token != null && _tokens.ContainsKey(token);

    /// <summary>Bookings of a space starting in [from, to), by start time, at most <paramref name="limit"/>.</summary>
    public JsonArray Bookings(string? spaceId, DateTimeOffset? from, DateTimeOffset? to, int? limit)
    {
        lock (_gate)
        {
            var found = _bookings
                .Where(b => string.IsNullOrEmpty(spaceId) || string.Equals((string?)b["spaceId"], spaceId, StringComparison.OrdinalIgnoreCase))
                .Where(b => (from == null || Time(b, "startTime") >= from) && (to == null || Time(b, "startTime") < to))
                .OrderBy(b => Time(b, "startTime"))
                .Take(limit ?? int.MaxValue)
                .Select(b => b.DeepClone());
            return new JsonArray(found.ToArray());
        }
    }

    /// <summary>Adds a booking, or replaces the one with the same uuid. Returns (booking, isNew).</summary>
    public (JsonObject Booking, bool IsNew) PutBooking(JsonObject booking)
    {
        var space = FindSpace((string?)booking["spaceId"]) ?? Spaces[0]!.AsObject();
        booking["uuid"] ??= Guid.NewGuid().ToString();
        booking["spaceId"] = (string?)space["uuid"];
        booking["state"] ??= "booked";
        booking["spaces"] = new JsonArray(new JsonObject { ["name"] = (string?)space["name"] });
        booking["player"] ??= new JsonObject { ["firstName"] = "Stand-in", ["lastName"] = "Player", ["email"] = "player@stand-in.test" };
        Time(booking, "startTime");
        Time(booking, "endTime");
        lock (_gate)
        {
            var index = _bookings.FindIndex(b => (string?)b["uuid"] == (string?)booking["uuid"]);
            if (index >= 0)
            {
                _bookings[index] = booking;
            }
            else
            {
                _bookings.Add(booking);
            }

            return ((JsonObject)booking.DeepClone(), index < 0);
        }
    }

    public JsonObject? DeleteBooking(string uuid)
    {
        lock (_gate)
        {
            var booking = _bookings.FirstOrDefault(b => string.Equals((string?)b["uuid"], uuid, StringComparison.OrdinalIgnoreCase));
            if (booking != null)
            {
                _bookings.Remove(booking);
            }

            return booking;
        }
    }

    /// <summary>Sets the scheduled pause of a space (the first one when none is named).</summary>
    public JsonObject SetPause(JsonObject pause)
    {
        var spaceId = (string?)(FindSpace((string?)pause["spaceId"]) ?? Spaces[0]!)["uuid"];
        pause["spaceId"] = spaceId;
        lock (_gate)
        {
            _pauses[spaceId!] = pause;
        }

        return pause;
    }

    /// <summary>The space's pause status; a pause whose end has passed is over.</summary>
    public JsonObject PauseStatus(string? spaceId)
    {
        JsonObject? pause;
        lock (_gate)
        {
            _pauses.TryGetValue(spaceId ?? string.Empty, out pause);
        }

        var endsAt = pause?["pauseEndsAt"] is JsonValue end ? DateTimeOffset.Parse((string)end!) : (DateTimeOffset?)null;
        var paused = pause?["isPaused"]?.GetValue<bool>() == true && (endsAt == null || endsAt > DateTimeOffset.UtcNow);
        return new JsonObject
        {
            ["isPaused"] = paused,
            ["scheduleName"] = paused ? (string?)pause!["scheduleName"] : null,
            ["pauseEndsAt"] = paused ? endsAt?.UtcDateTime : null,
            ["spaceId"] = spaceId,
            ["courseId"] = FacilityId
        };
    }

    public JsonObject ValidateCode(string? code)
    {
        var match = Seed["pauseCodes"]!.AsArray().FirstOrDefault(c => (string?)c!["code"] == code);
        if (match == null)
        {
            return new JsonObject { ["isValid"] = false, ["message"] = "Invalid code" };
        }

        return new JsonObject
        {
            ["isValid"] = true,
            ["codeId"] = match["codeId"]?.DeepClone(),
            ["name"] = match["name"]?.DeepClone(),
            ["codeType"] = match["codeType"]?.DeepClone(),
            ["durationMinutes"] = match["durationMinutes"]?.DeepClone(),
            ["message"] = "Code accepted"
        };
    }

    /// <summary>
    /// Judges a status report. Per space the newest (session, sequence) owns the state: an
    /// older sequence of the same session is "stale", a session started before the owner's is
    /// "session_not_owner". A report without an envelope gets an empty (legacy) answer.
    /// </summary>
    public JsonObject Acknowledge(StatusReport report)
    {
        if (FindSpace(report.SpaceId) == null)
        {
            return new JsonObject { ["accepted"] = false, ["reason"] = "unknown_space" };
        }

        if (report.ReportSessionId == null || report.ReportSequence == null)
        {
            return new JsonObject();
        }

        lock (_gate)
        {
            _owners.TryGetValue(report.SpaceId!, out var owner);
            string? reason = owner == null ? null
                : owner.ReportSessionId == report.ReportSessionId ? (report.ReportSequence <= owner.ReportSequence ? "stale" : null)
                : report.SessionStartedUtc < owner.SessionStartedUtc ? "session_not_owner" : null;
            if (reason == null)
            {
                _owners[report.SpaceId!] = report;
            }

            return new JsonObject
            {
                ["accepted"] = reason == null,
                ["reason"] = reason,
                ["sessionId"] = report.ReportSessionId,
                ["sequence"] = report.ReportSequence,
                ["isLocked"] = (reason == null ? report : owner!).IsLocked,
                ["acceptedAtUtc"] = DateTime.UtcNow
            };
        }
    }

    /// <summary>Reads (and so checks) an ISO time of a booking.</summary>
    private static DateTimeOffset Time(JsonObject booking, string name)
        => DateTimeOffset.Parse((string?)booking[name] ?? throw new ArgumentException($"booking needs {name}"));
}
