namespace WpfLockscreen.Services.Interfaces;

public enum LicenseStartupResult
{
    /// <summary>Token is valid; simulator is authorized.</summary>
    Valid,

    /// <summary>
    /// Token is missing, expired, or revoked. Simulator is not authorized.
    /// </summary>
    Invalid,

    /// <summary>
    /// No internet connectivity. Application is suspended until
    /// connectivity is restored.
    /// </summary>
    WaitingForNetwork,
}
