namespace Brinero.PjLink;

/// <summary>
/// Versioned wire contract shared by every link in the projector control chain
/// (simulator to server, server to simulator, simulator to PJLink agent).
///
/// Every model serialized over the SignalR hub must convert enums as strings,
/// not numbers: the rule is "reject unknown, don't guess", and a numeric enum
/// silently flips meaning the day a member is inserted mid-range.
/// </summary>
public static class ProjectorProtocol
{
    /// <summary>
    /// Projector contract version. Bumped only for breaking changes; new fields
    /// are additive and do not require a bump.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Capability tokens. Closed and deliberately coarse: extend by adding a
    /// token, never by changing these strings (older peers parse them too).
    /// </summary>
    public static class Capabilities
    {
        public const string Power = "pjlink.power";
        public const string Lamp = "pjlink.lamp";
        public const string Input = "pjlink.input";
        public const string Mute = "pjlink.mute";
        public const string Sha256 = "pjlink.sha256";
    }

    /// <summary>
    /// Hub methods invoked by a simulator on behalf of a PJLink agent. The server
    /// never forwards commands to simulators; it rejects any caller that is not a
    /// registered agent with its BrineroId set.
    /// </summary>
    public static class HubMethods
    {
        public const string AgentHello = "ProjectorAgentHello";
        public const string CommandResult = "ProjectorCommandResult";
        public const string Status = "ProjectorStatus";
    }

    /// <summary>
    /// Hub events sent back to a connection. Without the rejection event the
    /// client would continue as though its registration succeeded, treating the
    /// simulator as online.
    /// </summary>
    public static class HubEvents
    {
        public const string SimulatorRegistrationRejected = "SimulatorRegistrationRejected";
        public const string AgentRegistered = "ProjectorAgentRegistered";
    }

    /// <summary>
    /// Server-to-simulator command names carried by the existing Command hub
    /// method. They are namespaced so they can never collide with the bare
    /// "PowerOn"/"PowerOff" (booking onset and vacancy), "UpdateClient"/
    /// "ShowDetails" and "ReloadConfiguration" (remote admin actions) commands,
    /// all of which still flow through the same method.
    /// </summary>
    public static class ServerCommands
    {
        public const string Configure = "Projector.Configure";
        public const string Deconfigure = "Projector.Deconfigure";
        public const string Query = "Projector.Query";
        public const string Power = "Projector.Power";
        public const string SetInput = "Projector.SetInput";
        public const string SetMute = "Projector.SetMute";

        /// <summary>
        /// The "is this one of ours" test for filtering commands out of the
        /// shared Command event. Shared by server and simulator wiring so
        /// adding a command cannot make the two ends disagree about what is
        /// routed where.
        /// </summary>
        public const string Prefix = "Projector.";
    }
}
