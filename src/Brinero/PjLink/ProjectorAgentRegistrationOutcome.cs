namespace Brinero.PjLink;

using System.Text.Json.Serialization;

/// <summary>
/// Overall outcome of projector work attributed to one simulator session.
/// Anything other than Registered means projector control is unavailable for
/// the session, but the simulator must still keep the advertisement screen
/// usable.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProjectorAgentRegistrationOutcome
{
    Registered,

    /// <summary>
    /// The simulator itself registered, but the server could not (or did not
    /// choose to) establish projector responsibility. Advertisement playback is
    /// unaffected; only the command dispatcher stays down for this connection.
    /// </summary>
    NotVerified,

    /// <summary>
    /// The PJLink agent connection authenticated with a protocol version the
    /// server does not speak. An update or administrative action is required;
    /// the PJLink agent keeps retrying so recovery requires no manual restart.
    /// </summary>
    ProtocolTooOld,
}
