using System.Collections.Concurrent;
using System.Linq;
using Brinero.PjLink;
using Brinero.PjLink.Client;
using Microsoft.Extensions.Logging;

namespace WpfLockscreen.Services.Projector;

/// <summary>
/// One live connection to one projector, and the only thing that talks to it.
///
/// A projector accepts a single TCP connection at a time, so every PJLink
/// command, the poll loop and the on-demand reads all go through ONE worker
/// task fed from a queue. That is what stops a bookings-driven power command
/// from colliding with an API read in the middle of another half-finished
/// exchange.
///
/// Power is reconciled here against a read-back because projectors acknowledge
/// "%1POWR=OK" and then may not follow it. The ACK is recorded, not trusted, and
/// the observed power is what gets reported back.
/// </summary>
internal sealed class ProjectorSession : IAsyncDisposable
{
    /// <summary>
    /// Cadence of the full status sweep.
    /// </summary>
    private const int MinSweepIntervalMs = 600_000;

    /// <summary>
    /// How long to leave a projector to complete a power transition (lamp up or
    /// down) before reading the state back — the projector keeps reporting
    /// warming-up / cooling until then. Measure per projector model before
    /// lowering it: a sweep during a warm-up is a second command dropped on the
    /// floor.
    /// </summary>
    public const int DefaultPowerSettleMs = 45_000;

    /// <summary>
    /// Bounded extra settle checks after the first read-back finds the
    /// projector still warming up or cooling. While it stays in a transition
    /// state we DO NOT send another power command (each PJLink command can reset
    /// the projector's warm-up or cool-down timer); after this many checks we
    /// give up quietly — with a warning — and the server observes the reported
    /// transitioning state.
    /// </summary>
    private const int MaxSettleChecks = 2;

    private readonly ProjectorConfigDto _config;
    private readonly PjLinkClient _client;
    private readonly IProjectorAgentTransport _transport;
    private readonly ILogger _logger;

    private readonly ConcurrentQueue<QueuedWork> _queue = new();
    private readonly SemaphoreSlim _wakeup = new(0);
    private readonly CancellationTokenSource _cts = new();

    private readonly int _powerSettleMs;

    private readonly string _spaceId;
    /// <summary>
    /// One unit of queued work and what to do with it if it never runs because
    /// the session shut down first. The drop callback is how a caller waiting on
    /// the work (for example <see cref="SetPowerLocallyAsync"/> or
    /// <see cref="GetPowerStateAsync"/>) still gets an answer instead of waiting
    /// for a worker that no longer exists.
    /// </summary>
    private sealed class QueuedWork
    {
        public QueuedWork(Func<CancellationToken, Task> work, Action? onDropped = null)
        {
            Work = work;
            OnDropped = onDropped;
        }

        public Func<CancellationToken, Task> Work { get; }
        public Action? OnDropped { get; }
    }

    private readonly Task _worker;

    private long _nextHeartbeatTicks;
    private long _nextSweepTicks;
    private long _postTransitionSweepTicks = -1; // off until a power command schedules one
    private bool? _expectedPowerOn; // the power command just acknowledged, pending read-back
    private bool _powerRetryAvailable; // one re-send per power-OFF transition
    // Bounded extra settle checks still allowed after THIS transition while the
    // projector reports warming-up / cooling at the first read-back.
    private int _settleChecksLeft;

    public ProjectorSession(
        ProjectorConfigDto config,
        string spaceId,
        IProjectorAgentTransport transport,
        ILogger logger,
        int powerSettleMs = DefaultPowerSettleMs)
    {
        _config = config;
        _powerSettleMs = powerSettleMs > 0 ? powerSettleMs : DefaultPowerSettleMs;
        _spaceId = spaceId;
        _transport = transport;
        _logger = logger;

        _client = new PjLinkClient(
            new PjLinkClientOptions
            {
                Host = config.Host,
                Port = config.Port,
                AuthMode = config.AuthMode,
                Password = config.Password,
                PjLinkClass = config.PjLinkClass,
                ConnectTimeoutMs = config.ConnectTimeoutMs > 0 ? config.ConnectTimeoutMs : 2000
            },
            logger);

        // Sweep first thing after connecting. The sweep also pushes the first
        // heartbeat a full interval out, so the two don't double up at the start.
        _nextHeartbeatTicks = Environment.TickCount64;
        _nextSweepTicks = Environment.TickCount64;

        _worker = Task.Run(() => RunAsync(_cts.Token));
    }

    public string ProjectorId => _config.ProjectorId;
    public string Endpoint => _client.Endpoint;
    public bool AutomationEnabled => _config.AutomationEnabled;

    private int PollIntervalMs => Math.Max(5, _config.PollSeconds) * 1000;

    /// <summary>
    /// True when this session talks to the right projector over the right
    /// connection. Anything else means the agent must rebuild it rather than
    /// reuse it.
    /// </summary>
    public bool MatchesConnection(ProjectorConfigDto other) =>
        string.Equals(_config.Host, other.Host, StringComparison.OrdinalIgnoreCase) &&
        _config.Port == other.Port &&
        _config.AuthMode == other.AuthMode &&
        _config.PjLinkClass == other.PjLinkClass &&
        _config.ConnectTimeoutMs == other.ConnectTimeoutMs &&
        string.Equals(_config.Password, other.Password, StringComparison.Ordinal);

    // ------------------------------------------------------------------ queueing

    public void EnqueuePower(ProjectorPowerCommandDto dto) =>
        Enqueue(ct => ExecutePowerAsync(dto, ct));

    /// <summary>
    /// Power driven by the local booking logic, run through the same single
    /// worker so it can never collide with a server-owned command in flight.
    /// Returns whether the projector acknowledged the power command.
    /// </summary>
    public Task<bool> SetPowerLocallyAsync(bool on, CancellationToken ct = default)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // On drop the claim resolves to false rather than being cancelled, so the middleware's await always completes.
        Enqueue(async workerCt =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(workerCt, ct);
            var result = await ExecuteLocalPowerAsync(on, linked.Token).ConfigureAwait(false);
            completion.TrySetResult(result);
        },
            onDropped: () => completion.TrySetResult(false));
        return completion.Task;
    }

    public void EnqueueQuery(ProjectorQueryCommandDto dto) =>
        Enqueue(ct => ExecuteQueryAsync(dto, ct));

    public void EnqueueInput(ProjectorInputCommandDto dto) =>
        Enqueue(ct => ExecuteInputAsync(dto, ct));

    public void EnqueueMute(ProjectorMuteCommandDto dto) =>
        Enqueue(ct => ExecuteMuteAsync(dto, ct));

    /// <summary>
    /// Discard everything still waiting. Used when the server has cancelled the
    /// intent those commands were issued under - running them would do exactly
    /// what the cancellation was sent to prevent.
    /// </summary>
    public int DropPendingCommands()
    {
        var dropped = 0;
        while (_queue.TryDequeue(out var work))
        {
            work.OnDropped?.Invoke(); // any waiter (e.g. middleware SetPower) resolves fail
            dropped++;
        }
        return dropped;
    }

    /// <summary>
    /// On-demand power read for the local middleware, through the same single
    /// worker as server commands and polling. Null means the projector could not
    /// be read (unreachable, or the session is shutting down), which the caller
    /// must treat as UNKNOWN — assuming "off" here would hide a projector that is
    /// merely warming up and let the middleware cut power out from under it.
    /// </summary>
    public Task<PjLinkPowerState?> GetPowerStateAsync(CancellationToken ct = default)
    {
        var completion = new TaskCompletionSource<PjLinkPowerState?>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Resolve if we drop without running (e.g. shutdown while this waits).
        Enqueue(async workerCt =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(workerCt, ct);
            var result = await _client.SendAsync(PjLinkCommand.QueryPower(_config.PjLinkClass), linked.Token).ConfigureAwait(false);
            completion.TrySetResult(result.TryGetPowerState(out var state) ? state : null);
        },
            onDropped: () => completion.TrySetResult(null));

        return completion.Task;
    }

    /// <summary>
    /// Clear this bay's circuit breaker now rather than waiting out the cool-down
    /// window.
    /// </summary>
    public void ResetCircuit() => _client.ResetCircuit();

    /// <summary>
    /// Take new policy settings from the server's reported manifest. Connection
    /// settings stay unchanged here; changing host/port/auth is handled as a
    /// session rebuild because those values are immutable on this instance.
    /// Policy is hot-applied without restart.
    /// </summary>
    public void UpdateSettings(ProjectorConfigDto config)
    {
        var wasAutomated = _config.AutomationEnabled;

        _config.Name = config.Name;
        _config.AutomationEnabled = config.AutomationEnabled;
        _config.PollSeconds = config.PollSeconds;
        _config.StatusStaleSeconds = config.StatusStaleSeconds;
        _config.LinkedHardwareDeviceId = config.LinkedHardwareDeviceId;

        // The one switch an operator can toggle live.
        if (wasAutomated != config.AutomationEnabled)
        {
            _logger.LogInformation(
                "Projector {ProjectorId} automation {State} - {Owner} now owns on/off for this bay",
                _config.ProjectorId,
                config.AutomationEnabled ? "enabled" : "disabled",
                config.AutomationEnabled ? "the API control plane" : "the local booking logic");
        }
    }

    private void Enqueue(Func<CancellationToken, Task> work, Action? onDropped = null)
    {
        _queue.Enqueue(new QueuedWork(work, onDropped));

        try
        {
            _wakeup.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already awake and guaranteed to re-check the queue.
        }
    }

    // ------------------------------------------------------------------ worker loop

    private async Task RunAsync(CancellationToken ct)
    {
        _logger.LogInformation(
            "Projector session started for {ProjectorId} at {Endpoint} (poll {PollSeconds}s, automation {Automation})",
            _config.ProjectorId, _client.Endpoint, _config.PollSeconds,
            _config.AutomationEnabled ? "server-owned" : "local");

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Drain commands first, a poll may be a full sweep and we never
                // want one to delay a power-on that just arrived.
                while (_queue.TryDequeue(out var work))
                {
                    try
                    {
                        await work.Work(ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        // A command whose work never got to deliver its own result
                        // is still resolved as dropped so its waiter cannot hang.
                        work.OnDropped?.Invoke();
                    }
                }

                await RunDuePollsAsync(ct).ConfigureAwait(false);

                await _wakeup.WaitAsync(IdleTick, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A wedged projector or an unhandled error must never kill the
                // worker - it is the only thing feeding this bay. The client's
                // breaker decides what gets attempted next.
                _logger.LogError(ex, "Projector session for {ProjectorId} hit an unexpected error; continuing", _config.ProjectorId);

                try
                {
                    await Task.Delay(IdleTick, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        _logger.LogInformation("Projector session stopped for {ProjectorId}", _config.ProjectorId);
    }

    private async Task RunDuePollsAsync(CancellationToken ct)
    {
        var now = Environment.TickCount64;

        var settleSweepDue = _postTransitionSweepTicks >= 0
            && now - _postTransitionSweepTicks >= 0;

        if (now >= _nextSweepTicks || settleSweepDue)
        {
            _postTransitionSweepTicks = -1;
            var sweep = await SweepAsync(ct).ConfigureAwait(false);

            // The sweep that settles a power command is also what reconciles it:
            // by now the projector has had its settle window and says what it is,
            // so the acknowledgement and the reality can finally be compared.
            if (settleSweepDue)
            {
                await VerifyPowerAsync(sweep, ct).ConfigureAwait(false);
            }
            return;
        }

        if (now >= _nextHeartbeatTicks)
        {
            await HeartbeatAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cheap reachability check: one power query at the configured cadence.
    /// Everything else comes from the periodic sweep.
    /// </summary>
    private async Task HeartbeatAsync(CancellationToken ct)
    {
        _nextHeartbeatTicks = Environment.TickCount64 + PollIntervalMs;

        var power = await _client.SendAsync(PjLinkCommand.QueryPower(_config.PjLinkClass), ct).ConfigureAwait(false);

        var status = NewStatus();
        status.Reachability = MapReachability(power);

        if (power.TryGetPowerState(out var state))
        {
            status.PowerState = state;
        }
        else if (!power.Success)
        {
            status.FailureMessage = power.Message;
        }

        await _transport.SendStatusAsync(status, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Everything a projector will tell us about itself, at a slow fixed
    /// cadence rather than the heartbeat rate - these change rarely.
    /// </summary>
    private async Task<ProjectorStatusDto> SweepAsync(CancellationToken ct)
    {
        var now = Environment.TickCount64;

        _nextSweepTicks = now + MinSweepIntervalMs;
        // The sweep carries its own power query, so it counts as the heartbeat too.
        _nextHeartbeatTicks = now + PollIntervalMs;

        var status = await ReadFullStatusAsync(ct).ConfigureAwait(false);
        await _transport.SendStatusAsync(status, ct).ConfigureAwait(false);

        return status;
    }

    /// <summary>
    /// The full status read shared by the periodic sweep and on-demand queries,
    /// so both probe every variable the status reports.
    /// </summary>
    private async Task<ProjectorStatusDto> ReadFullStatusAsync(CancellationToken ct)
    {
        var cls = _config.PjLinkClass;

        var commands = new[]
        {
            PjLinkCommand.QueryPower(cls),
            PjLinkCommand.QueryErrorStatus(cls),
            PjLinkCommand.QueryLamp(cls),
            PjLinkCommand.QueryInput(cls),
            PjLinkCommand.QueryMute(cls),
            PjLinkCommand.QueryName(cls),
            PjLinkCommand.QueryManufacturer(cls),
            PjLinkCommand.QueryProduct(cls),
            PjLinkCommand.QueryClass(cls)
        };

        var results = await _client.SendAsync(commands, ct).ConfigureAwait(false);

        var status = NewStatus();
        status.Reachability = MapReachability(results[0]);

        if (results[0].TryGetPowerState(out var power))
        {
            status.PowerState = power;
        }

        if (PjLinkErrorStatus.TryParse(results[1].Response, out var errors) && errors is not null)
        {
            status.ErrorFan = errors.Fan;
            status.ErrorLamp = errors.Lamp;
            status.ErrorTemperature = errors.Temperature;
            status.ErrorCoverOpen = errors.CoverOpen;
            status.ErrorFilter = errors.Filter;
            status.ErrorOther = errors.Other;
        }

        if (PjLinkLampInfo.TryParse(results[2].Response, out var lamps) && lamps is not null)
        {
            status.Lamps = lamps.Select(lamp => new ProjectorLampDto
            {
                Index = lamp.Index,
                Hours = lamp.Hours,
                IsOn = lamp.IsOn
            }).ToList();
        }

        status.InputSource = ValueOf(results[3]);
        ApplyMuteState(status, ValueOf(results[4]));
        status.ProjectorName = ValueOf(results[5]);
        status.Manufacturer = ValueOf(results[6]);
        status.Model = ValueOf(results[7]);
        status.ClassInfo = ParseClass(ValueOf(results[8]));

        if (status.Reachability != ProjectorReachability.Reachable)
        {
            status.FailureMessage = results[0].Message;
        }

        return status;
    }

    // ------------------------------------------------------------------ command handlers

    /// <summary>
    /// Send power, read it back, acknowledge the command and report the
    /// observed state.
    /// </summary>
    private async Task ExecutePowerAsync(ProjectorPowerCommandDto dto, CancellationToken ct)
    {
        var send = await SendPowerAsync(dto.On, source: "the API control plane", ct).ConfigureAwait(false);
        await AcknowledgeAsync(dto, send.Result, send.Observed, ct).ConfigureAwait(false);
        await PushPostCommandStatusAsync(send.ReadBack, send.Observed, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The local-logic twin of <see cref="ExecutePowerAsync"/>: same send, read
    /// back and settle scheduling, but the answer is returned to the in-process
    /// caller instead of becoming a command acknowledgement.
    /// </summary>
    private async Task<bool> ExecuteLocalPowerAsync(bool on, CancellationToken ct)
    {
        var (result, readBack, observed) = await SendPowerAsync(on, source: "the booking logic", ct).ConfigureAwait(false);

        await PushPostCommandStatusAsync(readBack, observed, ct).ConfigureAwait(false);

        return result.Success; // result drives the lockdown middleware
    }

    /// <summary>
    /// The shared power exchange: one command, one read-back, the acknowledgement
    /// trap diagnostics, and the settle/reconcile scheduling. OBSERVED result
    /// first, the "command was accepted and ignored" warning second.
    /// </summary>
    private async Task<(PjLinkCommandResult Result, PjLinkCommandResult ReadBack, PjLinkPowerState? Observed)> SendPowerAsync(
        bool on,
        string source,
        CancellationToken ct)
    {
        var cls = _config.PjLinkClass;

        var results = await _client.SendAsync(
            new[] { PjLinkCommand.Power(on, cls), PjLinkCommand.QueryPower(cls) },
            ct).ConfigureAwait(false);

        var result = results[0];
        var readBack = results[1];

        PjLinkPowerState? observed = null;

        if (readBack.TryGetPowerState(out var state))
        {
            observed = state;
        }

        _logger.LogInformation(
            "Projector {ProjectorId} power {Target} ({Source}): {Endpoint} replied {Reply}, read-back {Observed}",
            _config.ProjectorId,
            on ? "ON" : "OFF",
            source,
            _client.Endpoint,
            results[0].Response?.Raw ?? results[0].Message ?? "<no reply>",
            observed?.ToString() ?? "unreadable");

        // This is THE trap diagnostic: a projector answering "%1POWR=OK" while its
        // power variable still reads the opposite state - it accepted the command
        // and ignored it (typically while the lamp is warming up or cooling down).
        if (result.Success
            && observed.HasValue
            && ((on && observed.Value == PjLinkPowerState.Standby)
                || (!on && observed.Value == PjLinkPowerState.On)))
        {
            _logger.LogWarning(
                "Projector {ProjectorId} acknowledged power {Target} with =OK but reads back {Observed} - the command was accepted and ignored (typical while the lamp is warming up or cooling down)",
                _config.ProjectorId,
                on ? "ON" : "OFF",
                observed.Value);
        }

        // A read this early may still show the old state or a transition. Schedule
        // a sweep once the settle window has passed and remember what was asked,
        // so that sweep can reconcile the acknowledgement with the reality.
        _postTransitionSweepTicks = Environment.TickCount64 + _powerSettleMs;
        _expectedPowerOn = result.Success ? on : null;
        _powerRetryAvailable = result.Success && !on;
        _settleChecksLeft = MaxSettleChecks;
        return (result, readBack, observed);
    }

    /// <summary>
    /// The settle-window sweep has now read the projector's power state back,
    /// which is authoritative (OK says nothing).
    ///
    /// Bounded settle checks (warm-up / cool-down):
    /// if the projector is STILL warming up or cooling at the read-back, do NOT
    /// send another power command — each PJLink command can reset the
    /// projector's warm-up or cool-down timer. Reschedule up to
    /// <see cref="MaxSettleChecks"/> further checks, each after another
    /// settle-window delay, sending nothing in between. Still transitioning
    /// after that, give up with a warning and let the server observe and
    /// reconcile the transitioning state.
    ///
    /// A settled state that does not match the request is re-sent only for a
    /// power-OFF, and only once per transition; otherwise it is logged and left
    /// to the server.
    /// </summary>
    private async Task VerifyPowerAsync(ProjectorStatusDto status, CancellationToken ct)
    {
        if (_expectedPowerOn is not { } expectedOn)
        {
            return;
        }

        if (status.PowerState is not { } observed)
        {
            // Nothing to compare against, so there is nothing to judge.
            _expectedPowerOn = null;
            _powerRetryAvailable = false;
            return;
        }

        if (observed is PjLinkPowerState.WarmUp or PjLinkPowerState.Cooling)
        {
            // Warm-up / cool-down is the projector settling after this command,
            // NOT evidence the command was dropped. Sending another POWR here
            // would risk resetting its warm-up/cool timer; and failing upward now
            // would report a transient false mismatch. So: no send, just a bounded
            // extra check or two.
            if (_settleChecksLeft-- > 0)
            {
                _postTransitionSweepTicks = Environment.TickCount64 + _powerSettleMs;
                return;
            }

            // Settle checks exhausted and the projector is still transitioning.
            // Warn, then give up and let the server observe/reconcile the
            // transitioning state.
            _logger.LogWarning(
                "Projector {ProjectorId} is still {State} {Seconds}s after power {Target} - giving up on the settle check; the server has the transitioning state",
                _config.ProjectorId,
                observed,
                (MaxSettleChecks + 1) * (_powerSettleMs / 1000),
                expectedOn ? "ON" : "OFF");

            _expectedPowerOn = null;
            _powerRetryAvailable = false;
            return;
        }

        var complied = expectedOn ? observed == PjLinkPowerState.On : observed == PjLinkPowerState.Standby;

        _expectedPowerOn = null;

        if (complied)
        {
            _powerRetryAvailable = false;
            return;
        }

        if (!_powerRetryAvailable)
        {
            // No re-send allowed for this transition: hand the state upward and
            // let the server decide.
            _logger.LogWarning(
                "Projector {ProjectorId} did not comply with power {Target}: it reads back {State} after the settle window. Not re-sending - the server decides what happens next.",
                _config.ProjectorId,
                expectedOn ? "ON" : "OFF",
                observed);
            return;
        }

        // Power-OFF stall: the projector acknowledged OFF and ignored it. ONE
        // re-send of OFF, not a retry loop, followed by a read-back.
        _powerRetryAvailable = false;

        _logger.LogWarning(
            "Projector {ProjectorId} acknowledged power OFF but still reads back {State} - re-sending OFF once",
            _config.ProjectorId,
            observed);

        var cls = _config.PjLinkClass;

        var results = await _client.SendAsync(
            new[] { PjLinkCommand.Power(false, cls), PjLinkCommand.QueryPower(cls) },
            ct).ConfigureAwait(false);

        PjLinkPowerState? readBack = null;

        if (results[1].TryGetPowerState(out var retryState))
        {
            readBack = retryState;
        }

        _logger.LogInformation(
            "Projector {ProjectorId} power OFF re-sent: {Endpoint} replied {Reply}, read-back {Observed}",
            _config.ProjectorId,
            _client.Endpoint,
            results[0].Response?.Raw ?? results[0].Message ?? "<no reply>",
            readBack?.ToString() ?? "unreadable");

        // Report the outcome like any other reading.
        await PushPostCommandStatusAsync(results[1], readBack, ct).ConfigureAwait(false);

        // Read the state back again once the re-sent OFF has had the same
        // settle window.
        _postTransitionSweepTicks = Environment.TickCount64 + _powerSettleMs;
    }

    private async Task ExecuteQueryAsync(ProjectorQueryCommandDto dto, CancellationToken ct)
    {
        var status = await ReadFullStatusAsync(ct).ConfigureAwait(false);

        var now = Environment.TickCount64;
        _nextSweepTicks = now + MinSweepIntervalMs;
        _nextHeartbeatTicks = now + PollIntervalMs;

        await _transport.SendStatusAsync(status, ct).ConfigureAwait(false);

        var reachable = status.Reachability == ProjectorReachability.Reachable;

        await _transport.SendCommandResultAsync(new ProjectorCommandResultDto
        {
            CommandId = dto.CommandId,
            ProjectorId = dto.ProjectorId,
            Outcome = reachable ? ProjectorCommandOutcome.Accepted : ProjectorCommandOutcome.Failed,
            FailureKind = reachable
                ? null
                : status.Reachability == ProjectorReachability.AuthenticationFailed
                    ? PjLinkFailureKind.AuthenticationFailed
                    : PjLinkFailureKind.Unreachable,
            ObservedPowerState = status.PowerState,
            FailureMessage = status.FailureMessage
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send the input change, read it straight back, and report the result the
    /// same way as every command: an acknowledgement that means delivery, then
    /// a status snapshot that means what the projector says now.
    /// </summary>
    private async Task ExecuteInputAsync(ProjectorInputCommandDto dto, CancellationToken ct)
    {
        var cls = _config.PjLinkClass;

        var results = await _client.SendAsync(
            new[] { PjLinkCommand.SetInput(dto.Input, cls), PjLinkCommand.QueryInput(cls) },
            ct).ConfigureAwait(false);

        await AcknowledgeAsync(dto, results[0], observed: null, ct).ConfigureAwait(false);

        var status = NewStatus();
        status.Reachability = MapReachability(results[0]);
        status.InputSource = ValueOf(results[1]);

        if (status.Reachability != ProjectorReachability.Reachable)
        {
            status.FailureMessage = results[0].Message;
        }

        await _transport.SendStatusAsync(status, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Apply the mute state the command names and read it straight back. When
    /// audio and video are both named with the same state, one combined
    /// audio/video mute command is sent rather than two.
    /// </summary>
    private async Task ExecuteMuteAsync(ProjectorMuteCommandDto dto, CancellationToken ct)
    {
        var cls = _config.PjLinkClass;

        var sets = new List<PjLinkCommand>();

        if (dto.Audio is { } audio && dto.Video is { } video && audio == video)
        {
            sets.Add(PjLinkCommand.SetMute(PjLinkMuteTarget.AudioVideo, audio, cls));
        }
        else
        {
            if (dto.Audio is { } audioOnly)
            {
                sets.Add(PjLinkCommand.SetMute(PjLinkMuteTarget.Audio, audioOnly, cls));
            }

            if (dto.Video is { } videoOnly)
            {
                sets.Add(PjLinkCommand.SetMute(PjLinkMuteTarget.Video, videoOnly, cls));
            }
        }

        if (sets.Count == 0)
        {
            // A mute command that names neither is answered as rejected rather
            // than running a query that would look like the mute it asked for worked.
            await _transport.SendCommandResultAsync(new ProjectorCommandResultDto
            {
                CommandId = dto.CommandId,
                ProjectorId = dto.ProjectorId,
                Outcome = ProjectorCommandOutcome.Failed,
                FailureKind = PjLinkFailureKind.Rejected,
                FailureMessage = "SetMute named neither audio nor video"
            }, ct).ConfigureAwait(false);
            return;
        }

        // Every set command, then one read-back of the resulting state so the
        // status carries what the projector says rather than what was asked.
        var setCount = sets.Count;
        sets.Add(PjLinkCommand.QueryMute(cls));

        var results = await _client.SendAsync(sets.ToArray(), ct).ConfigureAwait(false);

        var setResults = results.Take(setCount).ToArray();
        var reported = setResults.FirstOrDefault(result => !result.Success) ?? setResults[0];

        await AcknowledgeAsync(dto, reported, observed: null, ct).ConfigureAwait(false);

        var status = NewStatus();
        status.Reachability = MapReachability(reported);
        ApplyMuteState(status, ValueOf(results[setCount]));

        if (status.Reachability != ProjectorReachability.Reachable)
        {
            status.FailureMessage = reported.Message;
        }

        await _transport.SendStatusAsync(status, ct).ConfigureAwait(false);
    }

    private Task AcknowledgeAsync(
        ProjectorCommandDto dto,
        PjLinkCommandResult result,
        PjLinkPowerState? observed,
        CancellationToken ct)
    {
        return _transport.SendCommandResultAsync(new ProjectorCommandResultDto
        {
            CommandId = dto.CommandId,
            ProjectorId = dto.ProjectorId,
            Outcome = result.Success ? ProjectorCommandOutcome.Accepted : ProjectorCommandOutcome.Failed,
            FailureKind = result.Success ? null : result.FailureKind,
            ErrorCode = result.ErrorCode,
            PjLinkResponse = result.Response?.Raw,
            ObservedPowerState = observed,
            FailureMessage = result.Message
        }, ct);
    }

    private async Task PushPostCommandStatusAsync(PjLinkCommandResult readBack, PjLinkPowerState? observed, CancellationToken ct)
    {
        var status = NewStatus();
        status.Reachability = MapReachability(readBack);
        status.PowerState = observed;

        if (status.Reachability != ProjectorReachability.Reachable)
        {
            status.FailureMessage = readBack.Message;
        }

        await _transport.SendStatusAsync(status, ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ helpers

    private ProjectorStatusDto NewStatus() => new()
    {
        ProjectorId = _config.ProjectorId,
        SpaceId = _spaceId,
        ObservedAtUtc = DateTime.UtcNow
    };

    /// <summary>
    /// Only a successful, decoded response carries a value worth reporting - an
    /// error is never written into the matching field as if it were a reading.
    /// </summary>
    private static string? ValueOf(PjLinkCommandResult result) =>
        result.Response?.Kind == PjLinkResponseKind.Value ? result.Response.Value : null;

    /// <summary>
    /// Mute is reported as separate audio and video flags. Only writes the
    /// fields the reading actually covers, so a value it cannot decide never
    /// overwrites a field it knows.
    /// </summary>
    private static void ApplyMuteState(ProjectorStatusDto status, string? value)
    {
        if (value is not { Length: 2 } || value[1] is not ('0' or '1'))
        {
            return;
        }

        var muted = value[1] == '1';

        switch (value[0])
        {
            case '1':
                status.VideoMuted = muted;
                break;
            case '2':
                status.AudioMuted = muted;
                break;
            case '3':
                status.VideoMuted = muted;
                status.AudioMuted = muted;
                break;
        }
    }

    private static PjLinkClass? ParseClass(string? value) => value switch
    {
        "1" => PjLinkClass.Class1,
        "2" => PjLinkClass.Class2,
        _ => null
    };

    private static ProjectorReachability MapReachability(PjLinkCommandResult result) => result.FailureKind switch
    {
        PjLinkFailureKind.None => ProjectorReachability.Reachable,
        PjLinkFailureKind.Rejected => ProjectorReachability.Reachable,
        PjLinkFailureKind.AuthenticationFailed => ProjectorReachability.AuthenticationFailed,
        PjLinkFailureKind.ProjectorBusy => ProjectorReachability.Reachable,
        PjLinkFailureKind.ProjectorError => ProjectorReachability.Reachable,
        _ => ProjectorReachability.ProjectorUnreachable
    };

    public async ValueTask DisposeAsync()
    {
        // Fail anything still queued (e.g. a middleware SetPower awaiting a projector) so it doesn't hang on shutdown.
        DropPendingCommands();

        try
        {
            _cts.Cancel();
            await _worker.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Projector session for {ProjectorId} did not stop cleanly", _config.ProjectorId);
        }
        finally
        {
            DropPendingCommands(); // and anything queued while the worker was finishing
            _client.Dispose();
            _cts.Dispose();
            _wakeup.Dispose();

            // Drop the credential.
            _config.Password = null;
        }
    }

    private static readonly TimeSpan IdleTick = TimeSpan.FromSeconds(1);
}
