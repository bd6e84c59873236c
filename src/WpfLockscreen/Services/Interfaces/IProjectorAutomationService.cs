namespace WpfLockscreen.Services.Interfaces;

public interface IProjectorAutomationService
{
    // ---- Desired-state control -------------------------------------------

    /// <summary>
    /// Drive the projector to on (desired state = On). No-op if already on.
    /// </summary>
    System.Threading.Tasks.Task EnsureOnAsync(
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Drive the projector to off (desired state = Off). No-op if already off.
    /// </summary>
    System.Threading.Tasks.Task EnsureOffAsync(
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Handle a manual power command, subject to manual-control
    /// supersession rules.
    /// </summary>
    System.Threading.Tasks.Task<bool> HandleManualCommandAsync(
        bool turnOn,
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Handle a manual unlock, which enters bounded manual control for the
    /// given duration.
    /// </summary>
    System.Threading.Tasks.Task<bool> HandleManualUnlockAsync(
        int durationMinutes,
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Release manual control and resume normal desired-state driving.
    /// </summary>
    void ResetManualControl();

    /// <summary>
    /// Whether a manual override or unlock is currently active.
    /// </summary>
    bool IsManualControlActive {
        get;
    }

    // ---- Lock-state integration ------------------------------------------

    /// <summary>
    /// React to a lock-state transition: unlocked -> on, locked -> off
    /// unless a booking is near, subject to manual-control supersession.
    /// </summary>
    System.Threading.Tasks.Task ApplyLockStateAsync(
        bool locked,
        string reason,
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Periodic reconciliation entry point: verify actual projector power
    /// state matches the resolved desired state, correcting any drift.
    /// </summary>
    System.Threading.Tasks.Task ReconcileAsync(
        bool locked,
        System.Threading.CancellationToken ct = default);

    // ---- External power awareness ----------------------------------------

    /// <summary>
    /// Record externally observed projector power, so the service doesn't
    /// fight a third-party app that turned the projector off.
    /// </summary>
    void NoteExternalPower(bool on, string source);

    /// <summary>
    /// Whether a third-party power-off is currently being respected.
    /// </summary>
    bool IsExternalOverrideActive {
        get;
    }

    /// <summary>The projector control mode for the current booking lifecycle.</summary>
    BookingControlMode ControlMode {
        get;
    }

    /// <summary>Apply the booking control mode before the next transition.</summary>
    void SetBookingControlMode(BookingControlMode mode, string reason);

    // ---- Power sink ------------------------------------------------------

    /// <summary>
    /// Attach a sink that handles power on/off. Must be called before
    /// first use.
    /// </summary>
    void AttachPowerSink(IProjectorPowerSink? sink);

    // ---- Manual control timing surface -----------------------------------

    /// <summary>
    /// Time remaining on the current manual control window, or null if no
    /// manual control is active.
    /// </summary>
    System.TimeSpan? RemainingManualControlTime {
        get;
    }

    // ---- Events ----------------------------------------------------------

    /// <summary>
    /// Raised after a commanded projector power-off.
    /// </summary>
    event System.EventHandler? TurnedOff;

    /// <summary>
    /// Raised when the projector was turned off automatically.
    /// </summary>
    event System.EventHandler? AutoTurnedOff;
}
