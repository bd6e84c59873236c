using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brinero.PjLink;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.Services.Projector.Local;

namespace WpfLockscreen.Services.Projector;

/// <summary>
/// The app side of the projector control plane.
///
/// Responsibilities:
/// <list type="bullet">
///   <item>announce itself once the simulator registration is confirmed, and again on
///   every reconnect;</item>
///   <item>hold one <see cref="ProjectorSession"/> per projector the API configured;</item>
///   <item>route queued commands - Projector.Configure / Deconfigure, Projector.Power,
///   Projector.Query, Projector.SetInput, Projector.SetMute - to the addressed session,
///   acknowledging a command for a projector this agent does not know as unsupported;</item>
///   <item>apply a configuration change live, <b>rebuilding a projector whose connection
///   changed</b> (a stale socket pointed at the old host would otherwise stay open);</item>
///   <item>restore the last cached registration at startup while the server has not
///   answered yet.</item>
/// </list>
/// </summary>
public sealed class ProjectorAgentService : IProjectorAgentService, IAsyncDisposable, IProjectorAgentTransport, IProjectorPowerSink
{
    private readonly ISignalRService _signalR;
    private readonly IConfiguration _configuration;
    private readonly IProjectorAutomationService _automation;
    private readonly ProjectorRegistrationStore _registrations;
    private readonly ILogger<ProjectorAgentService> _logger;

    /// <summary>One session per configured projector, addressable by its own identity.</summary>
    private readonly ConcurrentDictionary<string, ProjectorSession> _sessions =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly SemaphoreSlim _sessionsLock = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();

    private volatile bool _started;
    private volatile bool _registrationRejected;
    private volatile bool _isRegistered;

    /// <summary>
    /// Set when the hub connection drops, so a reconnect drops whatever was queued
    /// while it was down. A replayed power command after the server has already
    /// timed it out is a second lamp strike.
    /// </summary>
    private volatile bool _connectionWasLost;

    /// <summary>
    /// Set the moment a <c>Projector.Configure</c> actually arrives from the server.
    ///
    /// <para>Distinct from <see cref="_sessions"/> being non-empty, which is also true
    /// of a cached registration - so this is what tells a restore that the server has
    /// already answered and must not be overwritten by a now-stale cached copy. It is never
    /// reset: once the server has spoken, it is the authority about this bay.</para>
    /// </summary>
    private volatile bool _configurationReceived;

    public ProjectorAgentService(
        ISignalRService signalR,
        IConfiguration configuration,
        IProjectorAutomationService automation,
        ProjectorRegistrationStore registrations,
        ILogger<ProjectorAgentService> logger)
    {
        _signalR = signalR ?? throw new ArgumentNullException(nameof(signalR));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _automation = automation ?? throw new ArgumentNullException(nameof(automation));
        _registrations = registrations ?? throw new ArgumentNullException(nameof(registrations));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>True once the API has confirmed it holds a projector connection for this bay.</summary>
    public bool IsRegistered => _isRegistered;

    /// <summary>Exposed for the dashboard / diagnostics.</summary>
    public int ConfiguredProjectorCount => _sessions.Count;

    /// <summary>
    /// True when the API says software automation owns this bay - i.e. at least
    /// one live session has <c>automationEnabled: true</c>.
    /// </summary>
    public bool ServerOwnsProjectorControl => _sessions.Values.Any(s => s.AutomationEnabled);

    /// <summary>
    /// True only when this machine can unambiguously address one configured projector.
    /// A multi-projector site still owns automation, but the hardware lock currently
    /// has only one live booking factor and lacks a machine-to-projector mapping.
    /// </summary>
    public bool CanCommandProjector => _sessions.Count == 1;

    /// <summary>
    /// <see cref="IProjectorPowerSink"/>: let the hardware-lock plane switch the local
    /// projector. Null when the result is ambiguous or this machine has no configured
    /// projector assignment, so locking still proceeds.
    /// </summary>
    public async Task<bool?> TrySetPowerAsync(bool on, CancellationToken ct = default)
    {
        ProjectorSession? session = FindSession(null);
        if (session == null)
        {
            // No machine-to-projector configuration, or more than one configured
            // projector, is not a failed lock. The API has provider work to do.
            return null;
        }

        // This is a direct local write. Linking the agent's lifetime makes an
        // app shutdown cancel the lock command instead of leaving shutdown waiting on it.
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        return await session.SetPowerLocallyAsync(on,
            linked.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// <see cref="IProjectorPowerSink"/>'s power-state reading from this agent's own session.
    /// Null unless exactly one projector is configured - the same
    /// unambiguity rule <see cref="TrySetPowerAsync"/> follows, kept here so the lock and the
    /// read-only surface answer the same projector for the same configuration.
    /// </summary>
    public async Task<PjLinkPowerState?> TryGetPowerStateAsync(CancellationToken ct = default)
    {
        ProjectorSession? session = FindSession(null);
        if (session == null)
        {
            return null;
        }

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        return await session.GetPowerStateAsync(linked.Token).ConfigureAwait(false);
    }

    private bool Enabled
    {
        get
        {
            bool parsed;
            return !(bool.TryParse(_configuration["ProjectorAgent:Enabled"], out parsed) && !parsed);
        }
    }

    /// <summary>
    /// The bay this machine serves, as configured by <c>SimulatorId</c>.
    /// </summary>
    private string? SpaceId => _configuration["SimulatorId"];

    /// <summary>
    /// How long, in milliseconds, a session settles after a power transition.
    /// Falls back to 45000 when the setting is missing, unreadable or not positive.
    /// </summary>
    private int PowerSettleMs
    {
        get
        {
            int raw;
            return int.TryParse(_configuration["ProjectorAgent:PowerSettleMs"], out raw) && raw > 0
                ? raw
                : ProjectorSession.DefaultPowerSettleMs;
        }
    }

    public Task StartAsync()
    {
        if (_started)
        {
            return Task.CompletedTask;
        }

        if (!Enabled)
        {
            _logger.LogInformation(
                "Projector agent disabled by configuration (ProjectorAgent:Enabled=false) - no projector sockets will be opened");
            return Task.CompletedTask;
        }

        _started = true;

        _signalR.OnCommandReceived += OnCommandReceived;
        _signalR.OnSimulatorRegistered += OnSimulatorRegistered;
        _signalR.OnSimulatorRegistrationRejected += OnSimulatorRegistrationRejected;
        _signalR.OnProjectorAgentRegistered += OnProjectorAgentRegistered;
        _signalR.OnConnectionStatusChanged += OnConnectionStatusChanged;

        _logger.LogInformation("Projector agent started - waiting for simulator registration");

        // Restore the last-known registration so the bay can keep driving its projector
        // while the API has not answered yet. Runs off the call path: it reads a file,
        // and nothing here may be awaited by the caller.
        _ = Task.Run(RestoreCachedRegistrationAsync);

        // If the hub connection is already up, the simulator-registration event may already
        // have fired and will not fire again until the next reconnect.
        if (_signalR.IsConnected)
        {
            QueueHello();
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (!_started)
        {
            return;
        }

        _started = false;

        _signalR.OnCommandReceived -= OnCommandReceived;
        _signalR.OnSimulatorRegistered -= OnSimulatorRegistered;
        _signalR.OnSimulatorRegistrationRejected -= OnSimulatorRegistrationRejected;
        _signalR.OnProjectorAgentRegistered -= OnProjectorAgentRegistered;
        _signalR.OnConnectionStatusChanged -= OnConnectionStatusChanged;

        await ClearSessionsAsync("agent stopping").ConfigureAwait(false);
        _isRegistered = false;
    }

    private void OnConnectionStatusChanged(string status)
    {
        if (!string.Equals(status, "Connected", StringComparison.OrdinalIgnoreCase))
        {
            _connectionWasLost = true;
        }
    }

    private void OnSimulatorRegistered()
    {
        if (_registrationRejected)
        {
            return;
        }

        QueueHello();
    }

    private void QueueHello()
    {
        _ = Task.Run(SendHelloAsync);
    }

    private async Task SendHelloAsync()
    {
        string? spaceId = SpaceId;
        if (string.IsNullOrWhiteSpace(spaceId))
        {
            _logger.LogWarning("Projector agent cannot say hello - SimulatorId is not configured");
            return;
        }

        // Anything queued before the connection dropped has already been timed out by the
        // server, so executing it now would actuate something nobody is still watching.
        if (_connectionWasLost)
        {
            _connectionWasLost = false;
            await DropInFlightCommandsAsync().ConfigureAwait(false);
        }

        ProjectorAgentHelloDto hello = new ProjectorAgentHelloDto
        {
            SpaceId = spaceId,
            ProtocolVersion = ProjectorProtocol.CurrentVersion,
            AgentVersion = AgentVersion,
            Capabilities = new[] { "pjlink.power", "pjlink.lamp", "pjlink.input", "pjlink.mute", "pjlink.sha256" },
        };

        bool okHello = await _signalR.InvokeHubAsync("ProjectorAgentHello", hello, _lifetime.Token).ConfigureAwait(false);

        if (okHello)
        {
            _logger.LogInformation(
                "ProjectorAgentHello sent for space {SpaceId} (protocol v{Version}, agent {AgentVersion})",
                spaceId, ProjectorProtocol.CurrentVersion, AgentVersion);
        }
        else
        {
            _logger.LogWarning("ProjectorAgentHello could not be delivered - will retry on the next registration");
        }
    }

    private void OnSimulatorRegistrationRejected(string reason)
    {
        _registrationRejected = true;
        _isRegistered = false;

        // When the API rejects the simulator id, the app never marks itself registered,
        // and bookings, pause events and projector commands stop arriving for this bay.
        // It must be loud and it must say what to fix rather than what was tried.
        _logger.LogError(
            "SIMULATOR REGISTRATION REJECTED: {Reason}. " +
            "This bay (SimulatorId {SpaceId}) does not belong to the client this app authenticated as. " +
            "No bookings, pause events or projector commands will arrive until FacilityId/SimulatorId are corrected. " +
            "Not retrying - the answer will not change.",
            string.IsNullOrWhiteSpace(reason) ? "no reason given" : reason, SpaceId);

        // The last answer we trusted cannot be true any more - the API has just
        // said this bay does not belong to the client we authenticated as. Left on
        // disk, it would make the next boot open a projector connection the server
        // says is not for this bay.
        _registrations.Clear("this bay does not belong to the client the app authenticated as");

        // Stop polling a projector nobody is waiting on, exactly as "not verified" does.
        _ = Task.Run(() => ClearSessionsAsync("simulator registration rejected"));
    }

    private void OnProjectorAgentRegistered(object payload)
    {
        ProjectorAgentRegisteredDto outcome = ReadRegistration(payload);

        switch (outcome.Outcome)
        {
            case ProjectorAgentRegistrationOutcome.Registered:
                _isRegistered = true;
                _logger.LogInformation(
                    "Projector agent registered - {Count} projector(s) configured for this bay, server protocol v{Version}",
                    outcome.ConfiguredProjectors, outcome.ProtocolVersion);
                break;

            case ProjectorAgentRegistrationOutcome.NotVerified:
                _isRegistered = false;
                _logger.LogError(
                    "Projector agent NOT verified for space {SpaceId} - the server will not dispatch " +
                    "projector commands to this bay. This is a registry/configuration problem, not a " +
                    "transient fault.", SpaceId);
                _registrations.Clear("the agent is not verified for this space");
                _ = Task.Run(() => ClearSessionsAsync("agent not verified"));
                break;

            case ProjectorAgentRegistrationOutcome.ProtocolTooOld:
                _isRegistered = false;
                _logger.LogError(
                    "Projector agent protocol v{Ours} is too old for this server (it expects v{Theirs}). " +
                    "Projector control stays with the local booking logic until this app is updated.",
                    ProjectorProtocol.CurrentVersion, outcome.ProtocolVersion);
                _ = Task.Run(() => ClearSessionsAsync("protocol too old"));
                break;
        }
    }

    private ProjectorAgentRegisteredDto ReadRegistration(object payload)
    {
        ProjectorAgentRegisteredDto result = new ProjectorAgentRegisteredDto
        {
            Outcome = ProjectorAgentRegistrationOutcome.Registered,
            ProtocolVersion = ProjectorProtocol.CurrentVersion,
        };

        JObject? root = ProjectorPayload.AsObject(payload);
        if (root == null)
        {
            _logger.LogWarning("ProjectorAgentRegistered arrived with an unreadable payload; assuming Registered");
            return result;
        }

        JToken? outcomeToken = root.GetValue("outcome", StringComparison.OrdinalIgnoreCase);
        if (outcomeToken != null &&
            Enum.TryParse(outcomeToken.ToString(), true, out ProjectorAgentRegistrationOutcome parsed))
        {
            result.Outcome = parsed;
        }

        JToken? protocolToken = root.GetValue("protocolVersion", StringComparison.OrdinalIgnoreCase);
        if (protocolToken != null && int.TryParse(protocolToken.ToString(), out int protocol))
        {
            result.ProtocolVersion = protocol;
        }

        JToken? countToken = root.GetValue("configuredProjectors", StringComparison.OrdinalIgnoreCase);
        if (countToken is JArray array)
        {
            result.ConfiguredProjectors = array.Count;
        }
        else if (countToken != null && int.TryParse(countToken.ToString(), out int count))
        {
            result.ConfiguredProjectors = count;
        }

        return result;
    }

    /// <summary>
    /// The application's assembly version, reported whole; "unknown" when it cannot be read.
    /// </summary>
    private static string? AgentVersion
    {
        get
        {
            Version? v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v?.ToString() ?? "unknown";
        }
    }

    private void OnCommandReceived(string command, object? data)
    {
        if (string.IsNullOrEmpty(command) || !command.StartsWith("Projector.", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            switch (command)
            {
                case "Projector.Configure":
                    _ = Task.Run(() => HandleConfigureAsync(data));
                    break;

                case "Projector.Deconfigure":
                    _ = Task.Run(() => HandleDeconfigureAsync(data));
                    break;

                case "Projector.Power":
                    Dispatch<ProjectorPowerCommandDto>(command, data, (session, dto) =>
                    {
                        _automation.NoteExternalPower(dto.On, "the API control plane");
                        session.EnqueuePower(dto);
                    });
                    break;

                case "Projector.Query":
                    Dispatch<ProjectorQueryCommandDto>(command, data,
                        (session, dto) => session.EnqueueQuery(dto));
                    break;

                case "Projector.SetInput":
                    Dispatch<ProjectorInputCommandDto>(command, data,
                        (session, dto) => session.EnqueueInput(dto));
                    break;

                case "Projector.SetMute":
                    Dispatch<ProjectorMuteCommandDto>(command, data,
                        (session, dto) => session.EnqueueMute(dto));
                    break;

                default:
                    _logger.LogWarning("Unknown projector command received: {Command}", command);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to route projector command {Command}", command);
        }
    }

    /// <summary>
    /// Routes one queued projector command to the session for its addressed projector.
    ///
    /// <para>There is no addressed session when the API has not yet configured this
    /// projector - an operator is controlling one the agent has not been told about.
    /// The command is acknowledged as unsupported rather than left to time out, which
    /// tells the operator plainly that this projector is not registered here.</para>
    /// </summary>
    private void Dispatch<T>(string command, object? data, Action<ProjectorSession, T> enqueue)
        where T : ProjectorCommandDto
    {
        T? dto = ProjectorPayload.Deserialize<T>(data);
        if (dto == null || string.IsNullOrWhiteSpace(dto.CommandId))
        {
            _logger.LogWarning("{Command} arrived without a readable payload - cannot acknowledge it", command);
            return;
        }

        ProjectorSession? session = FindSession(dto.ProjectorId);
        if (session == null)
        {
            _logger.LogWarning(
                "{Command} for unknown projector {ProjectorId} - acknowledging as unsupported",
                command, dto.ProjectorId);

            _ = Task.Run(() => SendCommandResultAsync(new ProjectorCommandResultDto
            {
                CommandId = dto.CommandId,
                ProjectorId = dto.ProjectorId,
                Outcome = ProjectorCommandOutcome.Unsupported,
                FailureKind = PjLinkFailureKind.Rejected,
                FailureMessage = "this agent has no configuration for that projector",
            }, _lifetime.Token));
            return;
        }

        enqueue(session, dto);
    }

    /// <summary>
    /// Finds the session a command is addressed to by <paramref name="projectorId"/>.
    ///
    /// <para>A command that names no projector is accepted when exactly one is
    /// configured. With several projectors and no id there is no way to tell which
    /// was meant, so none is guessed.</para>
    /// </summary>
    private ProjectorSession? FindSession(string? projectorId)
    {
        if (!string.IsNullOrWhiteSpace(projectorId) && _sessions.TryGetValue(projectorId!, out ProjectorSession? session))
        {
            return session;
        }

        if (!string.IsNullOrWhiteSpace(projectorId))
        {
            return null;
        }

        List<ProjectorSession> all = _sessions.Values.ToList();
        return all.Count == 1 ? all[0] : null;
    }

    private async Task HandleConfigureAsync(object? data)
    {
        ProjectorConfigureDto? dto = ProjectorPayload.Deserialize<ProjectorConfigureDto>(data);
        if (dto == null)
        {
            _logger.LogWarning("Projector.Configure arrived with an unreadable payload - ignoring");
            return;
        }

        await ApplyConfigurationAsync(dto, fromCache: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the projector sessions from the last registration the server sent, read off
    /// disk at startup - but only while the server has not yet sent one of its own.
    ///
    /// <para>An API that does not answer would otherwise leave the pod without any projector
    /// session until it does. Restoring the cached answer is what lets the pod keep driving
    /// its projector in the meantime.</para>
    ///
    /// <para>The cache is written the instant the server sends a fresh one, so the two are
    /// never generations apart.</para>
    /// </summary>
    private async Task RestoreCachedRegistrationAsync()
    {
        try
        {
            IReadOnlyList<ProjectorConfigDto>? snapshot = _registrations.Load(_configuration["PJLink:Password"]);
            if (snapshot == null)
            {
                return;
            }

            if (!_sessions.IsEmpty || _configurationReceived)
            {
                // The server has already answered this boot. Its view is authoritative,
                // and possibly newer than what is on disk.
                return;
            }

            if (snapshot.Count == 0)
            {
                // The last word the server gave for this bay was "nothing to power from here".
                // Honouring that keeps a pod that never had a projector from opening a PJLink
                // connection at all when it cannot reach the API.
                _logger.LogInformation("Cached registration says this bay has no projector - no PJLink connection will be opened");
                ApplyPowerSink();
                return;
            }

            _logger.LogInformation(
                "Restoring {Count} projector(s) from the cached registration - the server has not answered yet",
                snapshot.Count);

            await ApplyConfigurationAsync(
                new ProjectorConfigureDto
                {
                    SpaceId = SpaceId,
                    Projectors = snapshot.ToList(),
                },
                fromCache: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore the cached projector registration");
        }
    }

    private async Task ApplyConfigurationAsync(ProjectorConfigureDto dto, bool fromCache)
    {
        List<ProjectorConfigDto> incoming = dto.Projectors ?? new List<ProjectorConfigDto>();

        if (!fromCache)
        {
            _configurationReceived = true;
            _registrations.Save(dto.SpaceId ?? SpaceId, incoming);
        }

        await _sessionsLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (fromCache && _configurationReceived)
            {
                // The server answered while the restore waited for the lock; its view stands.
                return;
            }

            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (ProjectorConfigDto config in incoming)
            {
                if (string.IsNullOrWhiteSpace(config.ProjectorId) || string.IsNullOrWhiteSpace(config.Host))
                {
                    _logger.LogWarning("Ignoring a projector entry with no id or no host");
                    continue;
                }

                keep.Add(config.ProjectorId);
                WarnOnConfigMismatch(config);

                if (_sessions.TryGetValue(config.ProjectorId, out ProjectorSession? existing))
                {
                    if (existing.MatchesConnection(config))
                    {
                        existing.UpdateSettings(config);
                        existing.ResetCircuit(); // fresh configuration: a projector known to be bad is worth another try
                        continue;
                    }

                    // The socket is pointed at the old host. Rebuilding is the only way
                    // to move it - a session captures its connection target for life.
                    await existing.DisposeAsync().ConfigureAwait(false);
                    _sessions.TryRemove(config.ProjectorId, out _);
                }

                _sessions[config.ProjectorId] = new ProjectorSession(
                    config, dto.SpaceId ?? SpaceId, this, _logger, PowerSettleMs);

                _logger.LogInformation(
                    "Projector {ProjectorId} configured: {Host}:{Port}, class {Class}, " +
                    "connect timeout {ConnectMs}ms, poll {PollSeconds}s, automation {Automation}",
                    config.ProjectorId, config.Host, config.Port, (int)config.PjLinkClass,
                    config.ConnectTimeoutMs, config.PollSeconds,
                    config.AutomationEnabled ? "enabled" : "disabled");
            }

            // A projector the API no longer lists is no longer this bay's responsibility.
            foreach (string removed in _sessions.Keys.Where(id => !keep.Contains(id)).ToList())
            {
                if (_sessions.TryRemove(removed, out ProjectorSession? session))
                {
                    _logger.LogInformation("Projector {ProjectorId} removed by Projector.Configure", removed);
                    await session.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _sessionsLock.Release();
        }

        ApplyPowerSink();
    }

    private async Task HandleDeconfigureAsync(object? data)
    {
        ProjectorDeconfigureDto? dto = ProjectorPayload.Deserialize<ProjectorDeconfigureDto>(data);
        string reason = dto?.Reason ?? "no reason given";
        List<string> ids = dto?.ProjectorIds ?? new List<string>();

        await _sessionsLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // An empty list means "everything on this bay".
            List<string> targets = ids.Count == 0 ? _sessions.Keys.ToList() : ids;

            foreach (string projectorId in targets)
            {
                if (_sessions.TryGetValue(projectorId, out ProjectorSession? session))
                {
                    _logger.LogWarning(
                        "Projector {ProjectorId} deconfigured: {Reason}. Polling stops and the cached password is dropped.",
                        projectorId, reason);

                    _sessions.TryRemove(projectorId, out _);
                    await session.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _sessionsLock.Release();
        }

        // The server has taken these projectors from this bay, so the next boot must not
        // reopen their connections on the strength of the old answer; the rest stay cached.
        // Saving an empty list when none remain - not clearing - keeps "no snapshot" and
        // "no projector" separate.
        _registrations.Save(SpaceId, _registrations.Load(null)?.Where(p => _sessions.ContainsKey(p.ProjectorId)).ToList() ?? new List<ProjectorConfigDto>());

        ApplyPowerSink();
    }

    private async Task ClearSessionsAsync(string reason)
    {
        await _sessionsLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_sessions.Count > 0)
            {
                _logger.LogInformation("Dropping {Count} projector session(s): {Reason}", _sessions.Count, reason);
            }

            foreach (ProjectorSession session in _sessions.Values.ToList())
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }

            _sessions.Clear();
        }
        finally
        {
            _sessionsLock.Release();
        }

        ApplyPowerSink();
    }

    private async Task DropInFlightCommandsAsync()
    {
        await _sessionsLock.WaitAsync().ConfigureAwait(false);
        try
        {
            int dropped = _sessions.Values.Sum(session => session.DropPendingCommands());

            if (dropped > 0)
            {
                _logger.LogInformation(
                    "Dropped {Count} queued projector command(s) across the reconnect - " +
                    "the server has already timed them out, and replaying a power command is a second lamp strike",
                    dropped);
            }
        }
        finally
        {
            _sessionsLock.Release();
        }
    }

    /// <summary>
    /// <para>Tells the hardware-lock plane whether and what it may switch.</para>
    /// <para>
    /// Power may be switched only when exactly one projector is configured for this bay.
    /// </para>
    /// <para>
    /// With no registered projector the bay is reported as not registered; otherwise
    /// <b>automation owns it when any registered projector has</b>
    /// <c>automationEnabled: true</c>, and booking control stays local when none has.
    /// </para>
    /// </summary>
    private void ApplyPowerSink()
    {
        // One unambiguous projector is required, but not sufficient. The hardware plane
        // has no machine-to-projector mapping or current booking projector identity, so it
        // must not blank or wake every projector assigned to this one machine.
        _automation.AttachPowerSink(CanCommandProjector ? this : null);

        if (_sessions.IsEmpty)
        {
            _automation.SetBookingControlMode(BookingControlMode.NotRegistered,
                "no projector is registered with the API for this bay");
            return;
        }

        bool serverOwns = ServerOwnsProjectorControl;
        _automation.SetBookingControlMode(
            serverOwns ? BookingControlMode.Enabled : BookingControlMode.Disabled,
            serverOwns ? "a registered projector has automationEnabled: true" : "every registered projector has automationEnabled: false");
    }

    private void WarnOnConfigMismatch(ProjectorConfigDto config)
    {
        string? localHost = _configuration["PJLink:Host"];
        string? localPassword = _configuration["PJLink:Password"];

        if (!string.IsNullOrWhiteSpace(localHost) &&
            !string.Equals(localHost, config.Host, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "Projector {ProjectorId} is registered at {RegistryHost} but this bay's own PJLink setting says {LocalHost}. " +
                "The registered address is the one being used; the local setting only applies when no projector is registered, " +
                "so a change made there has no effect until then.",
                config.ProjectorId, config.Host, localHost);
        }

        if (!string.IsNullOrEmpty(localPassword) &&
            !string.IsNullOrEmpty(config.Password) &&
            !string.Equals(localPassword, config.Password, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "Projector {ProjectorId} has a different PJLink password in the API registry than in this bay's own settings. " +
                "The registered one is in use; if authentication starts failing, the local setting is the stale copy.",
                config.ProjectorId);
        }
    }

    // ------------------------------------------------------------------
    // IProjectorAgentTransport - called back by the sessions
    // ------------------------------------------------------------------

    public async Task SendStatusAsync(ProjectorStatusDto status, CancellationToken ct)
    {
        if (!await _signalR.InvokeHubAsync("ProjectorStatus", status, ct).ConfigureAwait(false))
        {
            // The next poll sends a fresh one, so losing this is not fatal - but it
            // should be visible.
            _logger.LogDebug(
                "Projector status for {ProjectorId} could not be delivered (hub not connected)", status.ProjectorId);
        }
    }

    public async Task SendCommandResultAsync(ProjectorCommandResultDto result, CancellationToken ct)
    {
        bool ok = await _signalR.InvokeHubAsync("ProjectorCommandResult", result, ct).ConfigureAwait(false);

        if (ok)
        {
            _logger.LogInformation(
                "Acknowledged command {CommandId} for {ProjectorId}: {Outcome} ({FailureKind}) - " +
                "projector said {Reply}, power {Observed}",
                result.CommandId, result.ProjectorId, result.Outcome, result.FailureKind,
                result.PjLinkResponse ?? result.FailureMessage ?? "<nothing>",
                result.ObservedPowerState?.ToString() ?? "not read");
        }
        else
        {
            _logger.LogWarning(
                "Could not acknowledge command {CommandId} for {ProjectorId} - the hub connection was down",
                result.CommandId, result.ProjectorId);
        }
    }

    // ------------------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        try
        {
            _lifetime.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        await StopAsync().ConfigureAwait(false);
        _lifetime.Dispose();
        _sessionsLock.Dispose();
    }
}
