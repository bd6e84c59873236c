namespace Brinero.PjLink;

using System.Text.Json.Serialization;

/// <summary>
/// A projector's reported power state, as encoded by the PJLink POWR
/// command's single-digit response. The two transitional
/// states (Cooling, WarmUp) are reported distinctly rather than being
/// inferred by polling, so a command issued mid-transition can queue
/// behind the projector instead of being rejected or overlapping the
/// physical transition.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PjLinkPowerState
{
    /// <summary>Projector is in standby (off).</summary>
    Standby,

    /// <summary>Projector is on and running.</summary>
    On,

    /// <summary>Projector is cooling down after a power-off. Ignores power
    /// and input commands until this completes.</summary>
    Cooling,

    /// <summary>Projector is warming up after a power-on. Ignores power
    /// and input commands until this completes.</summary>
    WarmUp,
}
