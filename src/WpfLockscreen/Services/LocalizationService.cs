/*
 * Switches the application's localized strings by swapping XAML resource dictionaries in the
 * application-wide merged dictionaries, looks strings up by key, and picks a clock format. The
 * constructor merges the en-US dictionary at once, so lookups work before any language is chosen.
 * SetLanguage later removes the current language's dictionary, adds the requested one and keeps
 * _currentLanguage in step with what is merged. GetString reads from the merged application
 * resources, and GetTimeFormat combines the current language with the 24-hour setting from the
 * settings service. Every public method catches and logs exceptions instead of letting them
 * propagate.
 */
using System.Windows;
using Microsoft.Extensions.Logging;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;
using Application = System.Windows.Application;

namespace WpfLockscreen.Services
{
    public class LocalizationService : ILocalizationService
    {
        private readonly ILogger<LocalizationService> _logger;
        private readonly IAppSettingsService _appSettingsService;
        /// <summary>
        /// Starts as en-US to match the dictionary the constructor merges; SetLanguage builds the
        /// URI of the dictionary to remove from this value.
        /// </summary>
        private string _currentLanguage = "en-US";

        public string CurrentLanguage => _currentLanguage;

        public LocalizationService(ILogger<LocalizationService> logger, IAppSettingsService appSettingsService)
        {
            _logger = logger;
            _appSettingsService = appSettingsService;

            // LOAD DEFAULT ENGLISH RESOURCES IMMEDIATELY (don't wait for SetLanguage call)
            try
            {
                // If this load fails, _currentLanguage still reads en-US, so a later
                // SetLanguage("en-US") finds nothing loaded and adds the dictionary then.
                var defaultResourceUri = new Uri($"pack://application:,,,/Resources/Strings.en-US.xaml", UriKind.Absolute);
                AddResourceDictionary(defaultResourceUri);
                _logger.LogDebug("LocalizationService initialized with default language: {Language}", _currentLanguage);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load default English resources on initialization");
            }
        }

        public void SetLanguage(string languageCode)
        {
            try
            {
                // Normalize language code
                languageCode = languageCode?.Trim() ?? "en-US";

                var supportedLanguages = new[] { "sv-SE", "en-US" };
                if (Array.IndexOf(supportedLanguages, languageCode) == -1)
                {
                    _logger.LogWarning("Unsupported language code: {LanguageCode}, falling back to en-US", languageCode);
                    languageCode = "en-US";
                }

                var requestedResourceUri = new Uri($"pack://application:,,,/Resources/Strings.{languageCode}.xaml", UriKind.Absolute);

                // CHECK IF RESOURCES ARE ALREADY LOADED FOR THIS LANGUAGE
                var isAlreadyLoaded = Application.Current.Resources.MergedDictionaries
                    .Any(d => d.Source == requestedResourceUri);

                // Both conditions are needed: if the constructor's load failed, the code matches
                // but the dictionary is absent, so execution continues and adds it.
                if (_currentLanguage == languageCode && isAlreadyLoaded)
                {
                    _logger.LogDebug("Language already set to {LanguageCode} and resources are loaded", languageCode);
                    return;
                }

                _logger.LogInformation("Changing language from {OldLanguage} to {NewLanguage}", _currentLanguage, languageCode);

                // Remove old resource dictionary ONLY if different
                if (_currentLanguage != languageCode)
                {
                    // Switching from en-US to sv-SE, for example, removes Strings.en-US.xaml here
                    // before Strings.sv-SE.xaml is added.
                    var oldResourceUri = new Uri($"pack://application:,,,/Resources/Strings.{_currentLanguage}.xaml", UriKind.Absolute);
                    RemoveResourceDictionary(oldResourceUri);
                }

                // Load new resource dictionary (only if not already loaded)
                if (!isAlreadyLoaded)
                {
                    // AddResourceDictionary rethrows on failure, so the assignment below is
                    // skipped and _currentLanguage keeps the previous code.
                    AddResourceDictionary(requestedResourceUri);
                }

                _currentLanguage = languageCode;

                _logger.LogInformation("Language changed successfully to {LanguageCode}", languageCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set language to {LanguageCode}", languageCode);
            }
        }

        public string GetString(string key)
        {
            try
            {
                // Contains and the indexer both search the merged dictionaries as well, which is
                // where the language strings live.
                if (Application.Current.Resources.Contains(key))
                {
                    // A null resource value falls back to the key, and the value != key test below
                    // then skips the warning.
                    var value = Application.Current.Resources[key]?.ToString() ?? key;

                    // VALIDATE: Log warning if value contains ? (encoding issue)
                    if (value != key && value.Contains("?"))
                    {
                        _logger.LogWarning("Localization key {Key} contains question marks, possible encoding issue: {Value}", key, value);
                    }

                    return value;
                }

                // Fallback to key if not found
                _logger.LogWarning("Localization key not found: {Key}", key);
                return key;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting localized string for key: {Key}", key);
                return key;
            }
        }

        public string GetTimeFormat()
        {
            try
            {
                var settings = _appSettingsService.CurrentSettings;

                // SWEDISH AND OTHER 24-HOUR LANGUAGES - ALWAYS USE 24-HOUR FORMAT
                if (_currentLanguage.StartsWith("sv", StringComparison.OrdinalIgnoreCase) ||
                    _currentLanguage.StartsWith("nb", StringComparison.OrdinalIgnoreCase) ||
                    _currentLanguage.StartsWith("da", StringComparison.OrdinalIgnoreCase) ||
                    _currentLanguage.StartsWith("fi", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("Time format requested: HH:mm (Language: {Language} - always uses 24-hour format)", _currentLanguage);
                    // Because SetLanguage only accepts sv-SE and en-US, sv-SE is the only code
                    // that reaches this branch; it ignores Use24HourClock.
                    return "HH:mm";
                }

                // For 12-hour format (en-US, etc.), use 12-hour with AM/PM
                var timeFormat = settings.Use24HourClock ? "HH:mm" : "h:mm tt";
                _logger.LogDebug("Time format requested: {Format} (Language: {Language}, Use24HourClock: {Use24Hour})",
                    timeFormat, _currentLanguage, settings.Use24HourClock);

                // For en-US with Use24HourClock false, the result is "h:mm tt", which renders
                // 15:05 as 3:05 PM.
                return timeFormat;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting time format, falling back to 12-hour format");
                // This fallback is returned, for example, when CurrentSettings is null and reading
                // Use24HourClock throws.
                return "h:mm tt";
            }
        }

        private void RemoveResourceDictionary(Uri resourceUri)
        {
            try
            {
                // Dictionaries are matched by Source URI equality, and only the first match is
                // removed.
                var dictionaryToRemove = Application.Current.Resources.MergedDictionaries
                    .FirstOrDefault(d => d.Source == resourceUri);

                if (dictionaryToRemove != null)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(dictionaryToRemove);
                    _logger.LogDebug("Removed resource dictionary: {Uri}", resourceUri);
                }
            }
            catch (Exception ex)
            {
                // The failure is swallowed, so SetLanguage still goes on to add the new
                // dictionary.
                _logger.LogWarning(ex, "Failed to remove resource dictionary: {Uri}", resourceUri);
            }
        }

        private void AddResourceDictionary(Uri resourceUri)
        {
            try
            {
                // Setting Source loads the XAML immediately, so a missing resource file throws
                // here.
                var dictionary = new ResourceDictionary { Source = resourceUri };
                Application.Current.Resources.MergedDictionaries.Add(dictionary);
                _logger.LogDebug("Added resource dictionary: {Uri}", resourceUri);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add resource dictionary: {Uri}", resourceUri);
                // Unlike removal, a failed add is rethrown so that the constructor and SetLanguage
                // can log it and, in SetLanguage, skip updating _currentLanguage.
                throw;
            }
        }
    }
}
