namespace WpfLockscreen.Services.Interfaces;

public interface ILocalizationService
{
    /// <summary>Gets the current language code: "en" or "fr".</summary>
    string CurrentLanguage {
        get;
    }

    /// <summary>
    /// Sets the application language. Must be called on the UI thread.
    /// Updates the WPF resource dictionary and fires LanguageChanged.
    /// </summary>
    /// <param name="languageCode">"en" or "fr".</param>
    void SetLanguage(string languageCode);

    /// <summary>
    /// Returns the localized string for the given key.
    /// Returns the key itself if the translation is missing.
    /// </summary>
    string GetString(string key);

    /// <summary>
    /// Returns the time format (12h or 24h) appropriate for the current language.
    /// </summary>
    string GetTimeFormat();
}
