using Brinero.PjLink;
using Microsoft.Extensions.Logging;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.Services.Projector.Local;

namespace WpfLockscreen.Services;

/// <summary>
/// Automatic projector control, decided by the local booking logic.
/// </summary>
public sealed class ProjectorAutomationService : IProjectorAutomationService, IDisposable
{
    private readonly IProjectorController _controller;
    private readonly IProjectorStateResolver _resolver;
    private readonly ProjectorControlSettings _settings;
    private readonly ProjectorTransitionJournal _journal;
    private readonly ILogger<ProjectorAutomationService> _logger;
    private readonly object _lock = new();

    private bool _manualControl;
    private Timer? _autoOffTimer;
    private DateTime? _manualControlExpiresAt;
    private volatile IProjectorPowerSink? _powerSink;

    /// <summary>
    /// Set by a console power command. While it holds, the periodic reconcile leaves the lamp
    /// alone; the next lock-state change clears it.
    /// </summary>
    private bool? _externalOverrideOn;

    private volatile BookingControlMode _mode;

    /// <summary>Tick count at which the console hold expires; -1 when there is none.</summary>
    private long _externalOverrideExpiresTicks = -1;

    /// <summary>
    /// At most one booking-driven power command outstanding at a time - see
    /// <see cref="CommandAsync"/>. Zero is free, non-zero is held.
    /// </summary>
    private int _commandInFlight;

    public ProjectorAutomationService(
        IProjectorController controller,
        IProjectorStateResolver resolver,
        ProjectorControlSettings settings,
        ProjectorTransitionJournal journal,
        ILogger<ProjectorAutomationService> logger)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _autoOffTimer = new Timer(OnAutoOffElapsed, null, Timeout.Infinite, Timeout.Infinite);
    }

    private TimeSpan ExternalOverrideHold => TimeSpan.FromMinutes(_settings.ManualOverrideMinutes);

    /// <summary>Raised after the lamp was switched off, or manual control ended with no projector to switch.</summary>
    public event EventHandler? TurnedOff;

    /// <summary>Raised when the manual control window expires and the lamp was switched off.</summary>
    public event EventHandler? AutoTurnedOff;

    public bool IsManualControlActive
    {
        get { lock (_lock) return _manualControl; }
    }

    public bool IsExternalOverrideActive
    {
        get { lock (_lock) return ExternalOverrideActiveLocked(); }
    }

    public BookingControlMode ControlMode => _mode;

    public void SetBookingControlMode(BookingControlMode mode, string reason)
    {
        if (_mode == mode) return;

        _mode = mode;
        _logger.LogInformation(
            "Booking-driven projector control is now {Mode} - {Reason}",
            mode switch
            {
                BookingControlMode.Enabled => "ACTIVE",
                BookingControlMode.Disabled => "INERT (the lamp will not follow the schedule)",
                _ => "on this bay's own PJLink settings (no projector registered with the API)",
            },
            reason);
    }

    private bool ProjectorAvailable => _mode == BookingControlMode.Enabled;

    private bool SkipBecauseNoProjector(string reason)
    {
        if (ProjectorAvailable) return false;

        _logger.LogDebug(
            "Projector command skipped ({Reason}) - {Why}",
            reason,
            _mode == BookingControlMode.NotRegistered
                ? "no projector is registered for this bay, so there is nothing to connect to"
                : "booking-driven control is disabled for this bay's projector");
        return true;
    }

    /// <summary>
    /// Route booking-driven commands through the session that already owns the projector's PJLink
    /// socket, rather than opening a second one. Pass null to fall back to the local transport.
    /// </summary>
    public void AttachPowerSink(IProjectorPowerSink? sink)
    {
        _powerSink = sink;
        _logger.LogInformation(
            sink == null
                ? "Projector power sink detached - booking-driven commands go out on this app's own PJLink socket"
                : "Projector power sink attached - booking-driven commands go through the session that already owns this bay's PJLink socket (a projector accepts one connection at a time)");
    }

    /// <summary>Record that a console power command drove the lamp. See <see cref="ReconcileAsync"/>.</summary>
    public void NoteExternalPower(bool on, string source)
    {
        lock (_lock)
        {
            _externalOverrideOn = on;
            _externalOverrideExpiresTicks = Environment.TickCount64 + (long)ExternalOverrideHold.TotalMilliseconds;
        }
        _logger.LogInformation(
            "Projector {State} by {Source} - manual control of the lamp for the next {Minutes} minutes. The booking logic will not change it until that expires or the lock screen next changes state.",
            on ? "ON" : "OFF", source, (int)ExternalOverrideHold.TotalMinutes);
    }

    /// <inheritdoc />
    /// <remarks>
    /// A lock-state change ends any console power hold and hands the lamp back to the booking logic.
    /// </remarks>
    public async Task ApplyLockStateAsync(bool locked, string reason, CancellationToken ct = default)
    {
        ClearExternalOverride(reason);
        await EvaluateAsync(locked, reason, respectExternalOverride: false, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task ReconcileAsync(bool locked, CancellationToken ct = default)
        => EvaluateAsync(locked, "periodic reconcile", respectExternalOverride: true, ct);

    private async Task EvaluateAsync(bool locked, string reason, bool respectExternalOverride, CancellationToken ct)
    {
        // Checked first: a point with no projector has nothing to reconcile, and deciding that in
        // the resolver would have required a connection attempt to find out.
        if (SkipBecauseNoProjector(reason)) return;

        lock (_lock)
        {
            if (_manualControl)
            {
                _logger.LogDebug("Projector decision skipped ({Reason}) - manual control is active", reason);
                return;
            }

            if (respectExternalOverride && ExternalOverrideActiveLocked())
            {
                _logger.LogDebug("Projector decision skipped ({Reason}) - a console power command still holds the lamp {State}",
                    reason, _externalOverrideOn == true ? "ON" : "OFF");
                return;
            }
        }

        var desired = await _resolver.ResolveAsync(locked, ct).ConfigureAwait(false);
        if (desired == DesiredProjectorState.Hold) return;

        // Read the lamp before deciding, rather than acting on our assumption of its state: the
        // lamp can be switched outside this app, and the anti-cycling floor below only judges
        // commands WE sent.
        var observed = await ReadPowerStateAsync(ct).ConfigureAwait(false);
        if (observed is not { } current)
        {
            _logger.LogInformation("Projector state could not be read ({Reason}) - holding until the next check rather than commanding blind", reason);
            return;
        }

        var command = Decide(desired, current);
        if (command is not { } power)
        {
            _logger.LogDebug("Projector already {State} for a bay that wants {Desired} ({Reason}) - nothing to send",
                current, desired, reason);
            return;
        }

        await CommandAsync(power, $"{reason}: {current} -> {desired}", enforceFloor: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The one command that corrects the lamp to what the booking needs, given what it is.
    /// </summary>
    /// <remarks>
    /// Deciding from the OBSERVED state means a lamp switched by hand is still corrected on the
    /// next reconcile tick.
    /// </remarks>
    private static bool? Decide(DesiredProjectorState desired, PjLinkPowerState observed)
        => (desired, observed) switch
        {
            (DesiredProjectorState.On, PjLinkPowerState.Standby) => true,
            (DesiredProjectorState.Off, PjLinkPowerState.On) => false,
            // Mid warm-up or cool-down: whatever is happening is expected to complete.
            _ => null,
        };

    /// <summary>
    /// The lamp's real state - through the owning session when one exists, so this never opens a
    /// second connection alongside the one the booking is driven through.
    /// </summary>
    /// <remarks>
    /// Any read that succeeded refreshes the journal, which the floor consults before it
    /// authorises the next change.
    /// </remarks>
    private async Task<PjLinkPowerState?> ReadPowerStateAsync(CancellationToken ct)
    {
        var sink = _powerSink;
        var observed = sink is { CanCommandProjector: true }
            ? await sink.TryGetPowerStateAsync(ct).ConfigureAwait(false)
            : await _controller.GetPowerStateAsync(ct).ConfigureAwait(false);

        if (observed is { } state) _journal.Observe(state, DateTime.UtcNow);
        return observed;
    }

    /// <summary>
    /// Send a power command, subject to the anti-cycling floor and to exclusivity.
    /// </summary>
    /// <returns>True when the command went out and was accepted; false when refused or failed.</returns>
    private async Task<bool> CommandAsync(bool on, string reason, bool enforceFloor, CancellationToken ct)
    {
        if (enforceFloor && _journal.IsWithinFloor(_settings.MinStateChange, DateTime.UtcNow, out var remaining))
        {
            _logger.LogInformation(
                "Projector {Target} refused ({Reason}) - the lamp changed state {Ago:F0}s ago and the anti-cycling floor has {Remaining:F0}s left",
                on ? "ON" : "OFF", reason, (_settings.MinStateChange - remaining).TotalSeconds, remaining.TotalSeconds);
            return false;
        }

        // Exclusivity: a command already in flight owns this transition, and the next reconcile
        // resolves whatever it left behind.
        if (Interlocked.CompareExchange(ref _commandInFlight, 1, 0) != 0)
        {
            _logger.LogDebug("Projector {Target} skipped ({Reason}) - a power command is already in flight", on ? "ON" : "OFF", reason);
            return false;
        }

        try
        {
            _logger.LogInformation("Turning projector {Target} ({Reason})", on ? "ON" : "OFF", reason);
            if (!await SendPowerAsync(on, ct).ConfigureAwait(false))
            {
                _logger.LogWarning("Failed to turn projector {Target} ({Reason})", on ? "ON" : "OFF", reason);
                return false;
            }

            if (!on)
            {
                _logger.LogInformation("Projector off confirmed - raising TurnedOff event");
                TurnedOff?.Invoke(this, EventArgs.Empty);
            }
            return true;
        }
        finally
        {
            Interlocked.Exchange(ref _commandInFlight, 0);
        }
    }

    private bool ExternalOverrideActiveLocked()
        => _externalOverrideOn.HasValue && Environment.TickCount64 < _externalOverrideExpiresTicks;

    private void ClearExternalOverride(string reason)
    {
        bool cleared;
        lock (_lock)
        {
            cleared = ExternalOverrideActiveLocked();
            _externalOverrideOn = null;
            _externalOverrideExpiresTicks = -1;
        }
        if (cleared)
            _logger.LogInformation("Server projector override cleared - {Reason} hands the lamp back to the booking logic", reason);
    }

    /// <summary>
    /// Route a power command through the connection that owns this bay's projector, falling back
    /// to the local transport only when it has none.
    /// </summary>
    private async Task<bool> SendPowerAsync(bool on, CancellationToken ct)
    {
        var sink = _powerSink;
        if (sink is { CanCommandProjector: true })
        {
            var viaSink = await sink.TrySetPowerAsync(on, ct).ConfigureAwait(false);

            if (viaSink is { } result) return result;

            _logger.LogDebug("Power sink had no session after all - falling back to the local PJLink transport");
        }

        return on
            ? await _controller.TurnOnAsync(ct).ConfigureAwait(false)
            : await _controller.TurnOffAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// How much longer the current manual control window lasts, or <see langword="null"/> when
    /// there is no manual control in effect.
    /// </summary>
    public TimeSpan? RemainingManualControlTime
    {
        get
        {
            lock (_lock)
            {
                if (!_manualControl || _manualControlExpiresAt is null)
                    return null;

                var left = _manualControlExpiresAt.Value - DateTime.UtcNow;
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }
    }

    public async Task EnsureOnAsync(CancellationToken ct = default)
    {
        if (SkipBecauseNoProjector("EnsureOn")) return;

        lock (_lock)
        {
            if (_manualControl)
            {
                _logger.LogDebug("Manual control active; skip EnsureOn");
                return;
            }
        }
        await CommandIfNeededAsync(on: true, "EnsureOn", ct).ConfigureAwait(false);
    }

    public async Task EnsureOffAsync(CancellationToken ct = default)
    {
        if (SkipBecauseNoProjector("EnsureOff")) return;

        lock (_lock)
        {
            if (_manualControl)
            {
                _logger.LogDebug("Manual control active; skip EnsureOff");
                return;
            }
        }
        await CommandIfNeededAsync(on: false, "EnsureOff", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared body of <see cref="EnsureOnAsync"/> and <see cref="EnsureOffAsync"/>: read the lamp,
    /// and send only what would change it. The caller checks the automation skips first.
    /// </summary>
    private async Task CommandIfNeededAsync(bool on, string reason, CancellationToken ct)
    {
        var observed = await ReadPowerStateAsync(ct).ConfigureAwait(false);
        if (observed is not { } current)
        {
            _logger.LogInformation("Projector state could not be read ({Reason}) - not commanding blind", reason);
            return;
        }

        var command = Decide(on ? DesiredProjectorState.On : DesiredProjectorState.Off, current);
        if (command is not { } power)
        {
            _logger.LogDebug("Projector is {State} - {Reason} has nothing to send", current, reason);
            return;
        }

        // Not floor-enforced: a read-back that says the lamp is not doing what the logic needs is
        // evidence, and the read-back itself supersedes the floor.
        await CommandAsync(power, reason, enforceFloor: false, ct).ConfigureAwait(false);
    }

    public async Task<bool> HandleManualUnlockAsync(int durationMinutes, CancellationToken ct = default)
    {
        if (durationMinutes < 1) durationMinutes = 1;
        if (durationMinutes > 1440) durationMinutes = 1440;

        _logger.LogInformation("HandleManualUnlockAsync called - duration: {Duration} minutes", durationMinutes);

        lock (_lock)
        {
            _manualControl = true;
            _manualControlExpiresAt = DateTime.UtcNow.AddMinutes(durationMinutes);
            StartAutoOffTimer(durationMinutes);
        }

        // The window starts regardless of what the projector does. The manual-control timer
        // above owns this window, and the auto-off path switches the lamp off and raises
        // TurnedOff when it expires.
        _logger.LogInformation("Manual control activated for {Duration} minutes - preventing automatic window state changes", durationMinutes);

        if (!ProjectorAvailable)
        {
            _logger.LogInformation(
                "No projector registered for this bay - unlocking the screen for {Duration} minutes without opening a PJLink connection",
                durationMinutes);
            return true;
        }

        var lampOn = await SendPowerAsync(on: true, ct).ConfigureAwait(false);
        if (lampOn)
            _logger.LogInformation("Manual unlock successful - projector is on, manual control active for {Duration} minutes", durationMinutes);
        else
            _logger.LogWarning(
                "Manual unlock: projector did not accept power ON - keeping the screen unlocked for {Duration} minutes anyway",
                durationMinutes);

        return lampOn;
    }

    public async Task<bool> HandleManualCommandAsync(bool turnOn, CancellationToken ct = default)
    {
        _logger.LogInformation("HandleManualCommandAsync called - turnOn: {TurnOn}", turnOn);
        if (turnOn)
        {
            // A bare "turn on" enters the guarded unlock path: the deadline and the auto-off
            // when it expires.
            return await HandleManualUnlockAsync(_settings.ManualOverrideMinutes, ct);
        }

        if (!ProjectorAvailable)
        {
            // No projector to talk to - clear the manual control window. The caller re-locks on
            // TurnedOff.
            lock (_lock)
            {
                _manualControl = false;
                _manualControlExpiresAt = null;
                StopAutoOffTimer();
            }
            _logger.LogInformation("No projector registered for this bay - clearing manual control without opening a PJLink connection");
            TurnedOff?.Invoke(this, EventArgs.Empty);
            return true;
        }

        _logger.LogInformation("Manual turn OFF - calling TurnOffAsync");
        var success = await SendPowerAsync(on: false, ct).ConfigureAwait(false);
        _logger.LogInformation("TurnOffAsync returned: {Result}", success);

        if (success)
        {
            lock (_lock)
            {
                _manualControl = false;
                _manualControlExpiresAt = null;
                StopAutoOffTimer();
            }
            _logger.LogInformation("Manual turn OFF successful - raising TurnedOff event");
            TurnedOff?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            _logger.LogWarning("Manual turn OFF failed - TurnOffAsync returned false");
        }

        return success;
    }

    public void ResetManualControl()
    {
        lock (_lock)
        {
            _manualControl = false;
            _manualControlExpiresAt = null;
            StopAutoOffTimer();
        }
    }

    private void StartAutoOffTimer(int durationMinutes = 60)
    {
        var duration = (int)TimeSpan.FromMinutes(durationMinutes).TotalMilliseconds;
        _autoOffTimer?.Change(duration, Timeout.Infinite);
        _logger.LogInformation("Auto-off timer started ({Duration} minute manual unlock)", durationMinutes);
    }

    private void StopAutoOffTimer()
    {
        _autoOffTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _logger.LogDebug("Auto-off timer stopped");
    }

    private async void OnAutoOffElapsed(object? state)
    {
        DateTime? expiresAt;
        lock (_lock) expiresAt = _manualControlExpiresAt;
        var superseded = false;
        try
        {
            _logger.LogInformation("Auto-off timer elapsed. Turning projector off and clearing manual control.");

            // An unlock that expires with no projector to talk to still has to lock the
            // screen, which is what TurnedOff is raised for.
            var turnedOffSuccessfully = !ProjectorAvailable ||
                                        await SendPowerAsync(on: false, CancellationToken.None).ConfigureAwait(false);

            lock (_lock)
            {
                // A manual unlock started while the lamp was switching off owns a new window and timer.
                superseded = _manualControlExpiresAt != expiresAt;
                if (superseded) return;
                _manualControl = false;
                _manualControlExpiresAt = null;
            }

            if (turnedOffSuccessfully)
            {
                _logger.LogInformation("Auto turn OFF successful - raising AutoTurnedOff and TurnedOff events");
                AutoTurnedOff?.Invoke(this, EventArgs.Empty);
                TurnedOff?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _logger.LogWarning("Failed to auto-turn off projector");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in auto-off timer");
        }
        finally
        {
            if (!superseded) StopAutoOffTimer();
        }
    }

    public void Dispose()
    {
        _autoOffTimer?.Dispose();
    }
}
