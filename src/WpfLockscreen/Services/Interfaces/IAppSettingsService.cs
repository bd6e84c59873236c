namespace WpfLockscreen.Services.Interfaces;

using WpfLockscreen.Models;

public interface IAppSettingsService
{
    /// <summary>
    /// Gets the currently loaded settings.
    /// Returns default values if no settings have been loaded yet.
    /// </summary>
    AppSettings CurrentSettings { get; }

    /// <summary>
    /// Loads app-settings from the API for the specified simulator.
    /// Call this once during application initialisation before any
    /// component reads configuration values.
    /// </summary>
    /// <param name="simulatorId">
    /// The simulator ID to load settings for. If null, loads global settings.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if settings were loaded successfully.</returns>
    System.Threading.Tasks.Task<bool> LoadSettingsAsync(
        string? simulatorId = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes app settings from the API. Useful after login or when
    /// the user updates settings.
    /// </summary>
    System.Threading.Tasks.Task<bool> RefreshSettingsAsync(
        string? simulatorId = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised after app-settings are successfully loaded or refreshed.
    /// </summary>
    event System.EventHandler<AppSettings>? SettingsUpdated;

    /// <summary>
    /// Indicates whether settings were loaded from the API (true) or
    /// are using default values (false).
    /// </summary>
    bool IsLoadedFromApi { get; }
}
