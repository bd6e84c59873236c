/*
 * Turns one PJLink reply line into a response kind plus the value, error code and echoed command
 * body, and maps that kind to a failure kind or a power state. Parse checks cases in a fixed
 * order: an empty line is None, a line starting "PJLINK" that contains "ERRA" is AuthFailed, a
 * line with no '=' or no leading '%' is Malformed, and otherwise the text after '=' decides
 * between Ok, Error and Value. The client reads None as a silent projector that ends the session.
 */
namespace Brinero.PjLink;

using System;

public sealed class PjLinkResponse
{
    public PjLinkResponseKind Kind { get; }
    public string? Value { get; }
    public string? ErrorCode { get; }
    public string? Body { get; }
    public string Raw { get; }

    public PjLinkResponse(PjLinkResponseKind kind, string raw, string? value = null, string? errorCode = null, string? body = null)
    {
        this.Kind = kind;
        this.Raw = raw ?? string.Empty;
        this.Value = value;
        this.ErrorCode = errorCode;
        this.Body = body;
    }

    public bool Success => this.Kind is PjLinkResponseKind.Ok or PjLinkResponseKind.Value;

    public static PjLinkResponse Parse(string raw)
    {
        // Trimming first means a line of only spaces is also classed as None rather than
        // Malformed.
        var trimmed = (raw ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return new PjLinkResponse(PjLinkResponseKind.None, string.Empty);
        }

        // This is tested before the '%' rule because an authentication rejection has no '=' and
        // would otherwise be classed as Malformed.
        if (trimmed.StartsWith("PJLINK", StringComparison.OrdinalIgnoreCase) &&
            trimmed.IndexOf("ERRA", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return new PjLinkResponse(PjLinkResponseKind.AuthFailed, trimmed, errorCode: "ERRA");
        }

        var separatorIndex = trimmed.IndexOf('=');
        if (separatorIndex < 0 || trimmed.Length < 2 || trimmed[0] != '%')
        {
            return new PjLinkResponse(PjLinkResponseKind.Malformed, trimmed);
        }

        // Command field is "%Nnnn" - the echoed command name.
        var command = trimmed.Substring(0, separatorIndex);
        // For "%1POWR=1" the command field is "%1POWR", so the body is "POWR"; a command field
        // shorter than six characters leaves the body null.
        var body = command.Length >= 6 ? command.Substring(2, 4).ToUpperInvariant() : null;
        // The payload is trimmed too, so "%1POWR= OK" still counts as Ok.
        var payload = trimmed.Substring(separatorIndex + 1).Trim();

        if (payload.Equals("OK", StringComparison.OrdinalIgnoreCase))
        {
            return new PjLinkResponse(PjLinkResponseKind.Ok, trimmed, body: body);
        }

        if (payload.StartsWith("ERR", StringComparison.OrdinalIgnoreCase))
        {
            // The code is upper-cased so ToFailureKind can match it exactly; "err3" becomes "ERR3"
            // and so ProjectorBusy.
            return new PjLinkResponse(PjLinkResponseKind.Error, trimmed, errorCode: payload.ToUpperInvariant(), body: body);
        }

        return new PjLinkResponse(PjLinkResponseKind.Value, trimmed, value: payload, body: body);
    }

    // %1POWR=n decoded. n = 2 is cooling and 3 is warm-up.
    public bool TryGetPowerState(out PjLinkPowerState state)
    {
        state = PjLinkPowerState.Standby;
        // Only a one-character value decodes; "10" or an Ok reply returns false with the state
        // left at Standby.
        if (this.Kind != PjLinkResponseKind.Value || this.Value is not { Length: 1 })
        {
            return false;
        }

        switch (this.Value[0])
        {
            case '0':
                state = PjLinkPowerState.Standby;
                return true;
            case '1':
                state = PjLinkPowerState.On;
                return true;
            case '2':
                state = PjLinkPowerState.Cooling;
                return true;
            case '3':
                state = PjLinkPowerState.WarmUp;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// An ERR code outside the listed ones, and any kind not listed, both fall through to
    /// Malformed.
    /// </summary>
    public PjLinkFailureKind ToFailureKind() => this.Kind switch
    {
        PjLinkResponseKind.Ok => PjLinkFailureKind.None,
        PjLinkResponseKind.Value => PjLinkFailureKind.None,
        PjLinkResponseKind.AuthFailed => PjLinkFailureKind.AuthenticationFailed,
        PjLinkResponseKind.Malformed => PjLinkFailureKind.Malformed,
        PjLinkResponseKind.None => PjLinkFailureKind.Unreachable,
        PjLinkResponseKind.Error => this.ErrorCode switch
        {
            "ERR1" => PjLinkFailureKind.Rejected,
            "ERR2" => PjLinkFailureKind.Rejected,
            "ERR3" => PjLinkFailureKind.ProjectorBusy,
            "ERR4" => PjLinkFailureKind.ProjectorError,
            "ERRA" => PjLinkFailureKind.AuthenticationFailed,
            _ => PjLinkFailureKind.Malformed,
        },
        _ => PjLinkFailureKind.Malformed,
    };

    public override string ToString() => this.Raw;
}
