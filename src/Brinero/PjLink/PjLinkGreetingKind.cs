namespace Brinero.PjLink;

/// <summary>
/// What a PJLink endpoint spoke first with, before any command was sent.
///
/// This is the heart of the NoAuth/AuthRequired distinction. PJLink has no
/// handshake: a device configured to accept unauthenticated connections
/// announces itself unsolicited with <c>PJLINK 0</c>, while one that expects a
/// password announces <c>PJLINK 1 &lt;random&gt;</c>. A supplied password must
/// never turn a NoAuth greeting into an authenticated conversation, so the two
/// are modelled as distinct kinds rather than inferred from whether login then
/// succeeds.
/// </summary>
public enum PjLinkGreetingKind
{
    /// <summary>
    /// <c>PJLINK 0</c>: the device accepts unauthenticated commands.
    /// </summary>
    NoAuth,

    /// <summary>
    /// <c>PJLINK 1 &lt;challenge&gt;</c>: the device demands a password. A
    /// password is required even if none is configured.
    /// </summary>
    AuthRequired,

    /// <summary>
    /// <c>PJLINK ERRA</c>: a challenge arrived but the device cannot complete
    /// it (for example, it is in a state that rejects authentication).
    /// </summary>
    AuthFailed,

    /// <summary>
    /// The line was not a valid greeting (wrong digit, malformed challenge, or
    /// unexpected structure).
    /// </summary>
    Malformed,

    /// <summary>
    /// No greeting was received before the read timeout elapsed. This is not
    /// one of the three valid spontaneous greetings, so the transport treats it
    /// as an unreachable projector.
    /// </summary>
    None,
}
