namespace WpfLockscreen.Services.Interfaces;

/// <summary>
/// Service for managing sensitive configuration values that should not
/// be stored in source control or inappropriate configuration files.
///
/// Provides a hierarchical secrets retrieval system:
/// 1. appsettings.json values
/// 2. Environment variables
/// 3. Default values
/// </summary>
public interface ISecretsService
{
    /// <summary>
    /// Gets a secret value by key, checking hierarchically
    /// (appsettings.json → environment variables → defaults).
    /// </summary>
    /// <param name="key">The secret key.</param>
    /// <returns>The secret value, or null if not found.</returns>
    string? GetSecret(string key);

    /// <summary>
    /// Validates that all required secrets are present and warns about
    /// missing values.
    /// </summary>
    /// <returns>True if all required secrets are available.</returns>
    bool ValidateRequiredSecrets();

    /// <summary>
    /// Returns the validation status of all secrets.
    /// </summary>
    SecretValidationResult GetValidationStatus();
}
