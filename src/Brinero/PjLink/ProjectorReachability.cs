namespace Brinero.PjLink;

using System.Text.Json.Serialization;

/// <summary>
/// Overall reachability state of one simulator's projector, as reported to
/// the server. Independent of booking state.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProjectorReachability
{
    Reachable,
    ProjectorUnreachable,
    AuthenticationFailed,
}
