namespace Brinero.PjLink;

using System.Text.Json.Serialization;

/// <summary>
/// Whether the server applied a power/input/mute request.
///
/// "Failed" means the request did not go through and the dispatcher retries
/// with a bounded backoff. Authentication, projector error and circuit-open
/// failures are *not* retryable and come back as an ordinary outcome instead.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProjectorCommandOutcome
{
    Accepted,
    Failed,
    Unsupported,
}
