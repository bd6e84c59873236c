namespace Brinero.PjLink.Client;

// The reply to a single PJLink command, or the transport status that stood in
// for one.
//
// Separating "the projector answered" from "we could not get to it" matters:
// ERR3 (busy) is a condition the agent should report, not a connection
// failure.

public sealed class PjLinkCommandResult
{
    public PjLinkCommandResult(PjLinkCommand command, PjLinkResponse? response, PjLinkFailureKind failureKind, string? message = null)
    {
        this.Command = command;
        this.Response = response;
        this.FailureKind = failureKind;
        this.Message = message;
    }

    public PjLinkCommand Command { get; }

    public PjLinkResponse? Response { get; }

    public PjLinkFailureKind FailureKind { get; }

    public string? Message { get; }

    public bool Success => this.FailureKind == PjLinkFailureKind.None && this.Response != null && this.Response.Success;

    public string? ErrorCode => this.Response?.ErrorCode;

    public bool TryGetPowerState(out PjLinkPowerState state)
    {
        state = PjLinkPowerState.Standby;
        return this.Response != null && this.Response.TryGetPowerState(out state);
    }

    internal static PjLinkCommandResult Failed(PjLinkCommand command, PjLinkFailureKind kind, string message, PjLinkResponse? response = null)
        => new(command, response, kind, message);
}
