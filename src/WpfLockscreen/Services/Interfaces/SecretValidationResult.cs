/*
 * Holds the outcome of a secrets check in settable properties. Both name lists start empty rather
 * than null, so callers can enumerate them at once.
 */
namespace WpfLockscreen.Services.Interfaces;

/// <summary>
/// Result of user secrets validation
/// </summary>
public class SecretValidationResult
{
    public bool IsValid { get; set; }
    public string[] MissingSecrets { get; set; } = [];
    public string[] ConfiguredSecrets { get; set; } = [];
    public string ValidationMessage { get; set; } = string.Empty;
}
