namespace WpfLockscreen.Services.Interfaces;

public interface ILicenseService
{
    /// <summary>
    /// Validates the license at startup and reports whether the simulator is
    /// authorized, unauthorized, or waiting for network connectivity.
    /// </summary>
    System.Threading.Tasks.Task<LicenseStartupResult> InitializeAsync();

    /// <summary>
    /// Check whether the simulator's license token is valid.
    /// </summary>
    System.Threading.Tasks.Task<bool> CheckLicenseAsync();

    /// <summary>
    /// Start the daily license check loop.
    /// </summary>
    System.Threading.Tasks.Task StartDailyLicenseCheckAsync();

    /// <summary>Stops the daily license check loop.</summary>
    void StopLicenseCheck();

    /// <summary>
    /// Returns the license keys for use in SignalR authentication.
    /// </summary>
    System.Threading.Tasks.Task<string?>
        GetLicenseKeysAsync();

    /// <summary>
    /// Raised when a license validation completes.
    /// </summary>
    event System.EventHandler<LicenseValidationEventArgs>? LicenseValidationCompleted;

    /// <summary>Raised when the network becomes unavailable during a license check.</summary>
    event System.EventHandler<NetworkWaitEventArgs>? WaitingForNetwork;

    /// <summary>
    /// Raised when internet connectivity is restored after a period of being
    /// offline and the application needs a restart.
    /// </summary>
    event System.EventHandler? InternetRestoredRestartRequired;
}
