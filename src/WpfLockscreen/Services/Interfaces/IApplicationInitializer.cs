namespace WpfLockscreen.Services.Interfaces;

/// <summary>
/// Service for initializing the complete application workflow.
/// Handles connectivity, URL updates, and data retrieval.
/// </summary>
public interface IApplicationInitializer
{
    /// <summary>
    /// Performs the complete application initialization workflow,
    /// including connectivity checks and data refresh.
    /// </summary>
    System.Threading.Tasks.Task InitializeAsync();

    /// <summary>
    /// Raised after connectivity is lost and then restored.
    /// </summary>
    event System.EventHandler? ConnectivityRestored;
}
