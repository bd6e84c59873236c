namespace WpfLockscreen.Services.Interfaces;

public interface IConfigurationService
{
    /// <summary>Gets the simulator name being served.</summary>
    string SimulatorName {
        get;
    }

    /// <summary>Gets the booking URL used for QR codes and display.</summary>
    string BookingUrl {
        get;
    }

    /// <summary>Gets minutes before a booking starts that the screen unlocks.</summary>
    int UnlockMinutesBeforeBooking {
        get;
    }

    /// <summary>
    /// The time zone used for the clock face and booking times.
    /// </summary>
    System.TimeZoneInfo DisplayTimeZone {
        get;
    }

    /// <summary>
    /// True when the light theme is selected.
    /// </summary>
    bool IsLightTheme {
        get;
    }

    /// <summary>
    /// Updates simulator configuration from usersettings.json.
    /// </summary>
    System.Threading.Tasks.Task UpdateSimulatorConfigAsync();

    /// <summary>
    /// Refreshes server-owned simulator metadata from the API.
    /// </summary>
    System.Threading.Tasks.Task RefreshSimulatorDataFromApiAsync();

    /// <summary>
    /// Gets a value from user-settings configuration, falling back to local
    /// app-settings when the user value is not present.
    /// </summary>
    string GetConfigValue(string key);

    /// <summary>Raised after configuration changes.</summary>
    event System.EventHandler? ConfigurationChanged;
}
