/*
 * Carries the outcome of a license check to event subscribers: whether the license is valid and,
 * optionally, why it is not.
 */
namespace WpfLockscreen.Services.Interfaces;

/// <summary>
/// Event arguments for license validation events.
/// </summary>
public class LicenseValidationEventArgs : EventArgs
{
    /// <summary>
    /// Whether the license is valid.
    /// </summary>
    public bool IsValid { get; }

    /// <summary>
    /// Optional error message if validation failed.
    /// </summary>
    public string? ErrorMessage { get; }

    /// <summary>
    /// Creates a new validation result.
    /// </summary>
    /// <param name="isValid">Whether the license is valid.</param>
    /// <param name="errorMessage">Optional error message if validation failed.</param>
    public LicenseValidationEventArgs(bool isValid, string? errorMessage = null)
    {
        // Both values are fixed here and the properties have no setters, so a subscriber cannot
        // change a raised result. The message defaults to null.
        IsValid = isValid;
        ErrorMessage = errorMessage;
    }
}
