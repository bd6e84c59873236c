namespace WpfLockscreen.Services.Interfaces;

using WpfLockscreen.Models;

/// <summary>
/// Manages scheduled and API-driven pause state.
/// </summary>
public interface IScreenPauseService
{
    /// <summary>Fires when scheduled-pause state changes.</summary>
    event System.EventHandler<ScreenPauseEvent>? PauseStateChanged;

    /// <summary>Fires when API-driven pause state changes.</summary>
    event System.EventHandler<ApiPauseMessage>? ApiPauseStateChanged;

    /// <summary>True if currently within any scheduled pause period.</summary>
    bool IsScheduledPauseActive {
        get;
    }

    /// <summary>True if an API-initiated pause is currently active.</summary>
    bool IsApiPauseActive {
        get;
    }

    /// <summary>Name of the active schedule, or empty if no pause is active.</summary>
    string ActiveScheduleName {
        get;
    }

    /// <summary>End time of the active pause, or null if no pause is active.</summary>
    System.DateTime? PauseEndsAt {
        get;
    }

    /// <summary>Reason for the active API pause, or empty if not paused.</summary>
    string ApiPauseReason {
        get;
    }

    /// <summary>
    /// Fetches the current pause status for the given space.
    /// </summary>
    System.Threading.Tasks.Task<ScreenPauseStatus?>
        CheckPauseStatusAsync(System.Guid? spaceId = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes a pause event received via SignalRControlService.
    /// </summary>
    void HandlePauseEvent(ScreenPauseEvent pauseEvent);

    /// <summary>
    /// Processes an API-initiated pause event received via SignalRControlService.
    /// </summary>
    void HandleApiPauseEvent(ApiPauseMessage apiPauseMessage);
}
