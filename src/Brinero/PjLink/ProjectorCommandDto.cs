/*
 * Holds the data shapes the hub and the agent send to each other: the agent's hello and its
 * registration reply, configure and deconfigure sets, power, query, input and mute commands that
 * share a base with a command id and a projector id, a result per command, and status snapshots.
 * Each type is a plain class of settable properties with defaults, so a serializer can fill it.
 * Non-null strings start empty and lists start empty, so a field missing from a message never
 * leaves them null.
 */
namespace Brinero.PjLink;

// Projector commands and status exchanged between the hub and the agent.

using System.Text.Json.Serialization;

// Agent -> hub.
public sealed class ProjectorAgentHelloDto
{
    public string SpaceId { get; set; } = string.Empty;
    public string? AgentVersion { get; set; }
    /// <summary>
    /// Starts at 1 when the agent does not set it.
    /// </summary>
    public int ProtocolVersion { get; set; } = 1;
    public string[] Capabilities { get; set; } = System.Array.Empty<string>();
}

public sealed class ProjectorAgentRegisteredDto
{
    public ProjectorAgentRegistrationOutcome Outcome { get; set; }
    public int ConfiguredProjectors { get; set; }
    public int ProtocolVersion { get; set; }
}

// One projector's configuration, as the agent is told it.
public sealed class ProjectorConfigDto
{
    public string ProjectorId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// 4352 and the 2000 ms connect timeout below are the same defaults PjLinkClientOptions uses.
    /// </summary>
    public int Port { get; set; } = 4352;
    public PjLinkClass PjLinkClass { get; set; } = PjLinkClass.Class1;
    public PjLinkAuthMode AuthMode { get; set; }
    public string? Password { get; set; }
    public int ConnectTimeoutMs { get; set; } = 2000;
    public int PollSeconds { get; set; } = 60;
    /// <summary>
    /// The default of 180 is three times the 60-second PollSeconds default.
    /// </summary>
    public int StatusStaleSeconds { get; set; } = 180;
    public bool AutomationEnabled { get; set; }
    public string? LinkedHardwareDeviceId { get; set; }
}

public sealed class ProjectorConfigureDto
{
    // Set at the top level too, so the agent's space-membership check has a
    // single value to inspect.
    public string? SpaceId { get; set; }
    /// <summary>
    /// Starts as an empty list, so an empty configure message still gives a non-null list to loop
    /// over.
    /// </summary>
    public System.Collections.Generic.List<ProjectorConfigDto> Projectors { get; set; } = new();
}

public sealed class ProjectorDeconfigureDto
{
    public string? SpaceId { get; set; }
    public System.Collections.Generic.List<string> ProjectorIds { get; set; } = new();
    public string? Reason { get; set; }
}

// Hub -> agent: a projector operation.
public abstract class ProjectorCommandDto
{
    /// <summary>
    /// ProjectorCommandResultDto carries the same pair of CommandId and ProjectorId fields.
    /// </summary>
    public string CommandId { get; set; } = string.Empty;
    public string ProjectorId { get; set; } = string.Empty;
}

public sealed class ProjectorPowerCommandDto : ProjectorCommandDto
{
    public bool On { get; set; }
}

public sealed class ProjectorQueryCommandDto : ProjectorCommandDto
{
}

public sealed class ProjectorInputCommandDto : ProjectorCommandDto
{
    public string Input { get; set; } = string.Empty;
}

// An unchanged component is carried over by the agent rather than re-asserted.
public sealed class ProjectorMuteCommandDto : ProjectorCommandDto
{
    /// <summary>
    /// Null marks a component as unchanged, so a command may set audio, video, both or neither.
    /// </summary>
    public bool? Audio { get; set; }
    public bool? Video { get; set; }
}

public sealed class ProjectorCommandResultDto
{
    public string CommandId { get; set; } = string.Empty;
    public string ProjectorId { get; set; } = string.Empty;
    public ProjectorCommandOutcome Outcome { get; set; }
    /// <summary>
    /// This attribute leaves FailureKind out of the written JSON when it is null, instead of
    /// writing a null value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PjLinkFailureKind? FailureKind { get; set; }
    public string? ErrorCode { get; set; }
    /// <summary>
    /// A string here, unlike the PjLinkResponse class with the same name.
    /// </summary>
    public string? PjLinkResponse { get; set; }
    public PjLinkPowerState? ObservedPowerState { get; set; }
    public string? FailureMessage { get; set; }
}

public sealed class ProjectorLampDto
{
    public int Index { get; set; }
    public int Hours { get; set; }
    public bool IsOn { get; set; }
}

// Agent -> hub.
public sealed class ProjectorStatusDto
{
    public string ProjectorId { get; set; } = string.Empty;
    public string? SpaceId { get; set; }

    // Null when the projector could not be reached at all.
    public PjLinkPowerState? PowerState { get; set; }
    public ProjectorReachability Reachability { get; set; }
    public System.DateTime ObservedAtUtc { get; set; }

    /// <summary>
    /// Each error category is nullable and set on its own.
    /// </summary>
    public PjLinkErrorLevel? ErrorFan { get; set; }
    public PjLinkErrorLevel? ErrorLamp { get; set; }
    public PjLinkErrorLevel? ErrorTemperature { get; set; }
    public PjLinkErrorLevel? ErrorCoverOpen { get; set; }
    public PjLinkErrorLevel? ErrorFilter { get; set; }
    public PjLinkErrorLevel? ErrorOther { get; set; }

    /// <summary>
    /// Null rather than empty when no lamp data is reported.
    /// </summary>
    public System.Collections.Generic.List<ProjectorLampDto>? Lamps { get; set; }

    public string? InputSource { get; set; }
    public bool? AudioMuted { get; set; }
    public bool? VideoMuted { get; set; }

    public string? ProjectorName { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public PjLinkClass? ClassInfo { get; set; }

    public string? FailureMessage { get; set; }
}
