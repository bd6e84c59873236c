using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WpfLockscreen.Configuration;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services;

/// <summary>
/// Service for managing application configuration including simulator data synchronization
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<ConfigurationService> _logger;
    private readonly IApiService _apiService;
    private readonly IAppSettingsService _appSettingsService;
    private readonly AppPaths _appPaths;

    private string _simulatorName = string.Empty;
    private string _bookingUrl = string.Empty;
    private int _unlockMinutesBeforeBooking = 5; // Default to 5 minutes
    private readonly string _appSettingsPath;
    private readonly string _simulatorsPath;

    public string SimulatorName => _simulatorName;
    public string BookingUrl => _bookingUrl;
    public int UnlockMinutesBeforeBooking => _unlockMinutesBeforeBooking;
    public event EventHandler? ConfigurationChanged;
    public TimeZoneInfo DisplayTimeZone
    {
        get
        {
            var id = _configuration["Timezone"];
            if (string.IsNullOrWhiteSpace(id)) return TimeZoneInfo.Local;
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                _logger.LogWarning(ex,
                    "Configured UI timezone '{TimezoneId}' could not be resolved; falling back to system default",
                    id);
                return TimeZoneInfo.Local;
            }
        }
    }

    public bool IsLightTheme =>
        string.Equals(_configuration["ThemeMode"], "Light", StringComparison.OrdinalIgnoreCase);

    public ConfigurationService(
        IConfiguration configuration,
        ILogger<ConfigurationService> logger,
        IApiService apiService,
        IAppSettingsService appSettingsService,
        AppPaths appPaths)
    {
        _configuration = configuration;
        _logger = logger;
        _apiService = apiService;
        _appSettingsService = appSettingsService;
        _appPaths = appPaths;
        _appSettingsPath = appPaths.ConfigFile;
        _simulatorsPath = appPaths.SimulatorsFile;
    }

    /// <summary>
    /// Ensures simulator data is synchronized on application startup
    /// </summary>
    public async Task RefreshSimulatorDataFromApiAsync()
    {
        try
        {
            _logger.LogInformation("Refreshing simulator data from API on application start");

            var simulatorsResponse = await _apiService.FetchSimulatorsAsync();
            if (simulatorsResponse != null)
            {
                // Ensure directory exists
                var dir = Path.GetDirectoryName(_simulatorsPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Convert to legacy format for compatibility
                var legacyFormat = ConvertToLegacyFormat(simulatorsResponse);
                var json = legacyFormat.ToString(Formatting.Indented);

                await File.WriteAllTextAsync(_simulatorsPath, json);
                _logger.LogInformation(
                    "Simulator data refreshed and saved successfully ({Count} simulators, {Spaces} spaces)",
                    simulatorsResponse.SimulatorCount, simulatorsResponse.TotalSpaces);

                // Re-read settings and simulator configuration so UI and logic use the new data
                await UpdateSimulatorConfigAsync();
            }
            else
            {
                _logger.LogWarning("Failed to fetch simulator data from API, using cached data");
                // Try to refresh settings from already existing configuration (settings may have been edited manually)
                await UpdateSimulatorConfigAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing simulator data from API");
            // Continue with startup using cached data; still refresh settings to reflect any manual edits
            await UpdateSimulatorConfigAsync();
        }
    }

    /// <summary>
    /// Converts the new API response format to the legacy format expected by existing code
    /// </summary>
    private JObject ConvertToLegacyFormat(WpfLockscreen.Models.ApiResponses.SimulatorsResponse response)
    {
        var legacyFormat = new JObject();

        foreach (var facility in response.Simulators)
        {
            var facilityName = facility.Key;
            var facilityData = facility.Value;

            // Create space mapping for this facility
            var spaces = new JObject();
            foreach (var space in facilityData.Spaces)
            {
                spaces[space.Key] = new JValue(space.Value.Uuid);
            }

            // Create facility entry in legacy format
            legacyFormat[facilityName] = new JObject
            {
                ["uuid"] = facilityData.Uuid,
                ["facilityName"] = facilityData.FacilityName,
                ["displayId"] = facilityData.DisplayId,
                ["spaces"] = spaces
            };
        }

        return legacyFormat;
    }

    /// <summary>
    /// Updates internal simulator configuration from the simulator data and app settings
    /// </summary>
    public async Task UpdateSimulatorConfigAsync()
    {
        try
        {
            _logger.LogInformation("Updating simulator configuration");

            // Read simulator name from configuration (try to find from stored simulator data)
            var simulatorName = await GetSimulatorNameFromConfigAsync();
            if (!string.IsNullOrEmpty(simulatorName))
            {
                _simulatorName = simulatorName;
                _logger.LogInformation("Simulator name updated to: {SimulatorName}", _simulatorName);
            }

            // Read booking URL from AppSettings using AppSettingsService
            var bookingUrl = _appSettingsService.CurrentSettings.BookingUrl;
            if (!string.IsNullOrEmpty(bookingUrl))
            {
                _bookingUrl = bookingUrl;
                _logger.LogInformation("Booking URL updated from AppSettings to: {BookingUrl}", _bookingUrl);
            }
            else
            {
                _logger.LogWarning("Booking URL is empty in AppSettings, using default");
                _bookingUrl = "sweetspot.io";
            }

            // Read unlock minutes setting
            var unlockMinutes = await GetUnlockMinutesFromConfigAsync();
            _unlockMinutesBeforeBooking = unlockMinutes;
            _logger.LogInformation("Unlock minutes before booking set to: {UnlockMinutes}", _unlockMinutesBeforeBooking);

            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update simulator configuration");
        }
    }

    /// <summary>
    /// Gets a configuration value by key
    /// </summary>
    public string GetConfigValue(string key)
    {
        try
        {
            return _configuration[key] ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get configuration value for key: {Key}", key);
            return string.Empty;
        }
    }

    /// <summary>
    /// Determines the simulator name based on simulator ID from configuration and Simulators.json
    /// </summary>
    private async Task<string> GetSimulatorNameFromConfigAsync()
    {
        try
        {
            var simulatorId = _configuration["SimulatorId"];
            if (string.IsNullOrEmpty(simulatorId))
            {
                _logger.LogWarning("SimulatorId not found in configuration");
                return "Simulator";
            }

            if (!File.Exists(_simulatorsPath))
            {
                _logger.LogWarning("Simulators configuration file not found: {SimulatorsPath}", _simulatorsPath);
                return "Simulator";
            }

            var jsonContent = await File.ReadAllTextAsync(_simulatorsPath);
            var simulatorsData = JObject.Parse(jsonContent);

            // Search for the simulator ID in all simulators and spaces
            foreach (var simulator in simulatorsData)
            {
                if (simulator.Value?["spaces"] is JObject spacesObj)
                {
                    foreach (var space in spacesObj)
                    {
                        if (space.Value?.ToString() == simulatorId)
                        {
                            // Found the matching space, return its name (key)
                            return space.Key;
                        }
                    }
                }
            }

            _logger.LogWarning("SimulatorId '{SimulatorId}' not found in Simulators.json", simulatorId);
            return "Simulator";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading simulator configuration");
            return "Simulator";
        }
    }

    /// <summary>
    /// Gets the unlock minutes setting from configuration or facility settings
    /// </summary>
    private async Task<int> GetUnlockMinutesFromConfigAsync()
    {
        try
        {
            // First try to read from Simulators.json for facility-specific settings
            var simulatorId = _configuration["SimulatorId"];
            if (!string.IsNullOrEmpty(simulatorId) && File.Exists(_simulatorsPath))
            {
                var jsonContent = await File.ReadAllTextAsync(_simulatorsPath);
                var simulatorsData = JObject.Parse(jsonContent);

                // Find the facility that contains this simulator
                foreach (var facility in simulatorsData)
                {
                    if (facility.Value?["spaces"] is JObject spacesObj)
                    {
                        // Check if this facility contains our simulator
                        foreach (var space in spacesObj)
                        {
                            if (space.Value?.ToString() == simulatorId)
                            {
                                // Found the facility, check for unlockMinutesBeforeBooking
                                var facilityData = facility.Value;
                                if (facilityData?["unlockMinutesBeforeBooking"] is JToken unlockToken &&
                                    unlockToken.Type == JTokenType.Integer)
                                {
                                    var facilityUnlockMinutes = unlockToken.Value<int>();
                                    _logger.LogInformation("Found unlock minutes from Simulators.json for facility '{FacilityName}': {UnlockMinutes}",
                                        facility.Key, facilityUnlockMinutes);
                                    return facilityUnlockMinutes;
                                }
                            }
                        }
                    }
                }
            }

            // Fall back to app configuration if facility-specific setting not found
            var unlockMinutesFromConfig = GetConfigValue("UnlockMinutesBeforeBooking");
            if (!string.IsNullOrEmpty(unlockMinutesFromConfig) && int.TryParse(unlockMinutesFromConfig, out var configMinutes))
            {
                _logger.LogInformation("Found unlock minutes from configuration: {UnlockMinutes}", configMinutes);
                return configMinutes;
            }

            // Default to 5 minutes if not found
            _logger.LogInformation("Using default unlock minutes before booking: 5");
            return 5;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading unlock minutes from configuration, using default value of 5");
            return 5;
        }
    }
}
