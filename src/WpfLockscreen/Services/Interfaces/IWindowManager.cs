namespace WpfLockscreen.Services.Interfaces;

public interface IWindowManager
{
    /// <summary>
    /// Shows the main lock window in fullscreen mode.
    /// </summary>
    void ShowMainWindow([System.Runtime.CompilerServices.CallerMemberName]
        string reason = "");

    /// <summary>Hides the main lock window.</summary>
    void HideMainWindow([System.Runtime.CompilerServices.CallerMemberName]
        string reason = "");

    /// <summary>
    /// Shows the countdown timer window.
    /// The bool parameter is retained for call-site compatibility.
    /// </summary>
    void ShowTimerWindow(System.TimeSpan timeRemaining, bool hasBookingAfter = false);

    /// <summary>Closes the countdown timer window.</summary>
    void CloseTimerWindow();

    /// <summary>Shows the thank you window after a session ends early.</summary>
    void ShowThanksWindow();

    /// <summary>Checks for first run and shows the simulator selection window if needed.</summary>
    bool ShowFirstRunWindow();

    /// <summary>Shows the simulator selection window.</summary>
    bool ShowSimulatorSelectionWindow();

    /// <summary>Closes all open application windows gracefully.</summary>
    void CloseAllWindows();

    /// <summary>
    /// Forcibly shuts down all application windows without waiting for
    /// graceful shutdown.
    /// </summary>
    void ForceCloseAllWindows();

    /// <summary>True if the screen is currently locked.</summary>
    bool IsLocked {
        get;
    }

    /// <summary>True if the main lock window is currently visible.</summary>
    bool IsMainWindowVisible {
        get;
    }

    /// <summary>True if the timer window is currently visible.</summary>
    bool IsTimerWindowVisible {
        get;
    }

    /// <summary>True if the thanks window is currently visible.</summary>
    bool IsThanksWindowVisible {
        get;
    }

    /// <summary>Raised when the lock state changes.</summary>
    event System.EventHandler<bool>? LockStateChanged;

    /// <summary>
    /// Raised for every requested state change (superset of
    /// LockStateChanged); see LockTransition.
    /// </summary>
    event System.EventHandler<LockTransition>? LockTransitioned;

    // ── Post-booking flow events ──────────────────────────────────────────

    /// <summary>
    /// True while the post-booking transition has claimed the GUI for this
    /// simulator.
    /// </summary>
    bool IsInPostBookingTransition {
        get;
    }

    /// <summary>
    /// Claims the GUI for a post-booking transition.
    /// </summary>
    void BeginPostBookingTransition();

    /// <summary>
    /// Releases the GUI claim without a closing presentation.
    /// </summary>
    void EndPostBookingTransition();

    /// <summary>
    /// Closes the thank you window. Used when a new booking takes over before
    /// the countdown expires, or when the lock screen reappears.
    /// </summary>
    void CloseThanksWindow();

    // ── End-of-session pre-lock ──────────────────────────────────────────

    /// <summary>
    /// Schedules the thanks window to appear after a delay.
    /// </summary>
    void ScheduleDelayedThanksWindow(int delayMinutes);

    /// <summary>Cancels any pending delayed thanks window.</summary>
    void CancelDelayedThanksWindow();

    /// <summary>True if a delayed thanks window is currently waiting.</summary>
    bool IsDelayedThanksWindowPending {
        get;
    }
}
