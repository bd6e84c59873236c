/*
 * Reads secret values from the injected configuration and checks that a fixed set of required keys
 * hold real values. GetSecret returns null for placeholder text or when reading throws, while
 * GetValidationStatus sorts each required key into missing or configured and lists optional keys
 * only when set. ValidateRequiredSecrets reduces that status to a bool. Both paths share
 * IsPlaceholderValue, so a value rejected by one is rejected by the other.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services
{
    /// <summary>
    /// Service for managing sensitive configuration stored in .NET User Secrets
    /// User Secrets are stored outside the project directory in %APPDATA%\Microsoft\UserSecrets\
    /// </summary>
    public class SecretsService : ISecretsService
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<SecretsService> _logger;

        // Define the expected secret keys
        private readonly string[] _requiredSecrets = new[]
        {
            "ClubUserEmail",
            "ClubUserPassword",
            "SecurityCodes:PauseCode",
            "SecurityCodes:SettingsCode",
            "SecurityCodes:LongPauseCode"
        };

        /// <summary>
        /// Optional keys never affect IsValid; they appear in ConfiguredSecrets with an "
        /// (optional)" suffix only when set to a non-placeholder value.
        /// </summary>
        private readonly string[] _optionalSecrets = new[]
        {
            "PJLink:Password",
            "Admin:ApiKeys:0"  // First admin API key (optional)
        };

        public SecretsService(IConfiguration configuration, ILogger<SecretsService> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        public string? GetSecret(string key)
        {
            try
            {
                // An unset key yields null, which passes the placeholder check and is returned as
                // null; an empty string is returned as-is, whereas validation counts empty as
                // missing.
                var value = _configuration[key];

                // Check if value is a placeholder
                if (IsPlaceholderValue(value))
                {
                    _logger.LogWarning("Configuration key '{Key}' contains placeholder value - please configure real value", key);
                    // A placeholder is reported as absent, so callers treat it the same as an
                    // unset key.
                    return null;
                }

                return value;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving secret for key: {Key}", key);
                return null;
            }
        }

        public bool ValidateRequiredSecrets()
        {
            // The full status is recomputed on every call; nothing is cached between calls.
            return GetValidationStatus().IsValid;
        }

        public SecretValidationResult GetValidationStatus()
        {
            var missingSecrets = new List<string>();
            var configuredSecrets = new List<string>();

            // Check required secrets
            foreach (var secretKey in _requiredSecrets)
            {
                var value = _configuration[secretKey];
                // Empty and placeholder values both count as missing, for example
                // "REPLACE_WITH_PASSWORD" or "enter_your_code".
                if (string.IsNullOrEmpty(value) || IsPlaceholderValue(value))
                {
                    missingSecrets.Add(secretKey);
                }
                else
                {
                    configuredSecrets.Add(secretKey);
                }
            }

            // Check optional secrets (just for reporting)
            foreach (var secretKey in _optionalSecrets)
            {
                var value = _configuration[secretKey];
                if (!string.IsNullOrEmpty(value) && !IsPlaceholderValue(value))
                {
                    configuredSecrets.Add(secretKey + " (optional)");
                }
            }

            // Example: with two required keys unset, the message reads "Missing 2 required
            // secrets: " followed by those two keys, comma-separated in declaration order.
            var isValid = missingSecrets.Count == 0;
            var validationMessage = isValid
                ? "All required secrets are configured"
                : $"Missing {missingSecrets.Count} required secrets: {string.Join(", ", missingSecrets)}";

            return new SecretValidationResult
            {
                IsValid = isValid,
                MissingSecrets = missingSecrets.ToArray(),
                ConfiguredSecrets = configuredSecrets.ToArray(),
                ValidationMessage = validationMessage
            };
        }

        /// <summary>
        /// Checks if a value is a placeholder that should be replaced
        /// </summary>
        private static bool IsPlaceholderValue(string? value)
        {
            // Null or empty returns false, so emptiness must be checked separately. Matching is
            // case-insensitive and, except for the prefix rule, anywhere in the value, so
            // "my_your_pin" matches.
            if (string.IsNullOrEmpty(value))
                return false;

            // Common placeholder patterns
            return value.StartsWith("REPLACE_WITH_", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("CHANGE-ME", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("YOUR_", StringComparison.OrdinalIgnoreCase);
        }
    }
}
