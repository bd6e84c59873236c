namespace Brinero.PjLink;

using System.Text.Json.Serialization;

/// <summary>
/// What went wrong. The transport retries exactly one kind; everything else
/// fails fast so a misconfigured device (auth) or a warming-up lamp (busy)
/// does not burn the retry budget guaranteed to give the same answer.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PjLinkFailureKind
{
    /// <summary>No failure; Success is true.</summary>
    None,

    /// <summary>The projector understood and refused the command (ERR1, or ERR2 for an out-of-range parameter).</summary>
    Rejected,

    /// <summary>The projector could not act right now: warm-up or cool-down in
    /// progress (ERR3). The only retryable outcome.</summary>
    ProjectorBusy,

    /// <summary>A projector-reported failure: lamp, fan, temperature, cover, filter
    /// or other device trouble (ERR4). Not retryable, and deliberately distinct
    /// from an operational timeout so the circuit breaker and operators see it.</summary>
    ProjectorError,

    /// <summary>The projector challenged and the password was missing or wrong
    /// (PJLINK ERRA), or auth is disabled but the device wanted a password.</summary>
    AuthenticationFailed,

    /// <summary>Connect or the transaction timed out, which includes read
    /// failures.</summary>
    [JsonStringEnumMemberName("ProjectorUnreachable")]
    Unreachable,

    /// <summary>A response line arrived but is not valid PJLink (bad error
    /// digit, truncated field, or a greeting where a response was expected).</summary>
    Malformed,

    /// <summary>The per-projector circuit breaker is open and the command was
    /// refused without a socket being opened.</summary>
    CircuitOpen,

    /// <summary>The caller cancelled before the transaction completed.</summary>
    Cancelled,
}
