namespace WpfLockscreen.Services.Interfaces;

/// <summary>
/// Provides process lifecycle control without coupling callers to
/// WPF details.
/// </summary>
public interface IApplicationLifecycleService
{
    /// <summary>
    /// Requests application shutdown with the given exit code.
    /// </summary>
    void Shutdown(int exitCode = 0);

    /// <summary>
    /// Restarts the application.
    /// </summary>
    void Restart();
}
