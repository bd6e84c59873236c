/*
 * Makes the projector follow the lock screen: once started, each lock state change from the window
 * manager is handed to the automation service with a readable reason, and that service decides
 * what the projector actually does. Start subscribes once and Dispose unsubscribes, so the pair
 * brackets the period in which lock changes reach the projector. After Dispose, Start may
 * subscribe again.
 */
using Microsoft.Extensions.Logging;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services.Projector;

/// <summary>
/// Ties the projector's display state to the lock screen.
///
/// When the lock screen is hidden, the screen is released for a booking and the
/// projector should be on. When the lock screen is shown again, the projector
/// may go off. Every command goes through
/// <see cref="IProjectorAutomationService"/>, which makes the final decision.
/// </summary>
public sealed class ProjectorLockSyncService : IProjectorLockSyncService, IDisposable
{
    private readonly IWindowManager _windowManager;
    private readonly IProjectorAutomationService _automation;
    private readonly ILogger<ProjectorLockSyncService> _logger;
    /// <summary>
    /// Guards Start and Dispose so that repeated calls neither add a second handler, which would
    /// send every change twice, nor remove one that was never added.
    /// </summary>
    private bool _started;

    public ProjectorLockSyncService(
        IWindowManager windowManager,
        IProjectorAutomationService automation,
        ILogger<ProjectorLockSyncService> logger)
    {
        _windowManager = windowManager ?? throw new ArgumentNullException(nameof(windowManager));
        _automation = automation ?? throw new ArgumentNullException(nameof(automation));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Start()
    {
        if (_started)
        {
            return;
        }
        _started = true;
        _windowManager.LockStateChanged += OnLockStateChanged;
        _logger.LogInformation("Projector now follows the lock screen: lamp on when the screen is released for a booking, off when it comes back");
    }

    private void OnLockStateChanged(object? sender, bool locked)
    {
        // Off the UI thread: the decision reads booking state and may send
        // projector commands, both of which are asynchronous.
        _ = Task.Run(async () =>
        {
            try
            {
                await _automation.ApplyLockStateAsync(
                    locked,
                    locked ? "lock screen shown" : "lock screen hidden").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // With no caller awaiting the task, an exception here is only logged; otherwise
                // the failure would go unobserved. The next lock change simply tries again.
                _logger.LogError(ex,
                    "Failed to apply the projector state for a lock screen that was {State}",
                    locked ? "shown" : "hidden");
            }
        });
    }

    public void Dispose()
    {
        if (!_started)
        {
            return;
        }
        _windowManager.LockStateChanged -= OnLockStateChanged;
        _started = false;
    }
}
