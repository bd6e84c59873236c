namespace WpfLockscreen.Services.Interfaces;

using WpfLockscreen.Models;

/// <summary>
/// Raises time-based warnings when a warning time threshold fires.
/// </summary>
public interface IWarningService : System.IDisposable
{
    /// <summary>Fires once per fired threshold per session.</summary>
    event System.EventHandler<TimeBasedWarning>? WarningTriggered;

    /// <summary>Arms the observer; idempotent.</summary>
    void Start();

    /// <summary>
    /// Permanently disarms the observer.
    /// </summary>
    void Stop();
}
