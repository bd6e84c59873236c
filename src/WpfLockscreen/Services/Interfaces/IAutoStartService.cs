namespace WpfLockscreen.Services.Interfaces;

public interface IAutoStartService
{
    /// <summary>Gets whether auto-start is currently enabled.</summary>
    bool IsAutoStartEnabled { get; }

    /// <summary>Enables auto-start on user login.</summary>
    void EnableAutoStart();

    /// <summary>Disables auto-start on user login.</summary>
    void DisableAutoStart();

    /// <summary>
    /// Convenience method that enables or disables auto-start based on the
    /// provided flag.
    /// </summary>
    void SetAutoStart(bool enabled);
}
