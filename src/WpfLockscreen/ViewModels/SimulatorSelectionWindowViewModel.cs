/*
 * Loads venue and bay data for the setup window and saves the operator's choice. InitializeAsync
 * asks the API service for venues, turns the answer into a JSON object keyed by venue name, and
 * writes it to the simulators cache file before filling Facilities; if anything fails, it reads
 * that cache file instead. Choosing a venue re-reads the same file to fill Simulators, so the file
 * is the state shared between loading and selection. The view must call OnFacilitySelectionChanged
 * and OnSimulatorSelectionChanged itself, because nothing in this class calls them when the
 * selected properties change. SaveAsync writes the two ids into the user config file and then
 * raises ConfigurationSaved; Skip raises ConfigurationSkipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WpfLockscreen.Configuration;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.Models.ApiResponses;

namespace WpfLockscreen.ViewModels;

public partial class SimulatorSelectionWindowViewModel : ObservableObject
{
    private readonly IApiService _apiService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SimulatorSelectionWindowViewModel> _logger;
    /// <summary>
    /// Supplies both the simulators cache path and the user config path used below.
    /// </summary>
    private readonly AppPaths _appPaths;

    /// <summary>
    /// Each entry pairs a venue name (Key) with its uuid (Value).
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<KeyValuePair<string, string>> facilities = new();

    /// <summary>
    /// This is the reverse of Facilities: Key is the space uuid and Value is the bay name shown to
    /// the operator.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<KeyValuePair<string, string>> simulators = new();

    /// <summary>
    /// Nullable, so having no venue selected is a separate state from any real pair.
    /// </summary>
    [ObservableProperty]
    private KeyValuePair<string, string>? selectedFacility;

    [ObservableProperty]
    private KeyValuePair<string, string>? selectedSimulator;

    /// <summary>
    /// Starts true so the loading state shows before InitializeAsync has run.
    /// </summary>
    [ObservableProperty]
    private bool isLoading = true;

    [ObservableProperty]
    private bool isContentVisible = false;

    [ObservableProperty]
    private bool isSimulatorSelectionEnabled = false;

    [ObservableProperty]
    private bool isSaveEnabled = false;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>
    /// Holds a hex colour string that only ShowStatus changes.
    /// </summary>
    [ObservableProperty]
    private string statusColor = "#666666";

    [ObservableProperty]
    private bool isStatusVisible = false;

    /// <summary>
    /// Mirrors Facilities as name to uuid, and is used here for counts and log output.
    /// </summary>
    private Dictionary<string, string> _facilitiesDict = new();
    /// <summary>
    /// Because this dictionary is keyed by space uuid, a repeated uuid overwrites its entry here,
    /// while Simulators still gets both rows.
    /// </summary>
    private Dictionary<string, string> _simulatorsDict = new();

    public event EventHandler? ConfigurationSaved;
    public event EventHandler? ConfigurationSkipped;

    public SimulatorSelectionWindowViewModel(IApiService apiService, IConfiguration configuration, ILogger<SimulatorSelectionWindowViewModel> logger, AppPaths appPaths)
    {
        _apiService = apiService;
        _configuration = configuration;
        _logger = logger;
        _appPaths = appPaths;
    }

    /// <summary>
    /// LoadSimulatorsFromApiAsync already falls back to the cache, so this catch runs only when
    /// both the API and the file have failed.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initializing simulator selection window");
        
        try
        {
            // Both flags are reset first so that a repeated call shows the loading state again.
            IsLoading = true;
            IsContentVisible = false;

            await LoadSimulatorsFromApiAsync();
            
            IsLoading = false;
            IsContentVisible = true;
            
            _logger.LogInformation("Simulator selection window initialized successfully");
        }
        catch (Exception ex)
        {
            // Content is still made visible, with empty lists, so the operator can read the error
            // and use Skip.
            _logger.LogError(ex, "Failed to initialize simulator selection window");
            ShowStatus("Failed to load simulators from server. Please try again.", "#DC2626");
            IsLoading = false;
            IsContentVisible = true;
        }
    }

    /// <summary>
    /// Ends in one of three ways: Facilities filled from the API, Facilities filled from the cache
    /// file, or an InvalidOperationException thrown by the fallback.
    /// </summary>
    private async Task LoadSimulatorsFromApiAsync()
    {
        try
        {
            _logger.LogInformation("Fetching simulators from API");
            var response = await _apiService.FetchSimulatorsAsync();
            
            // A null response is turned into an exception so that the catch below takes the cache
            // fallback.
            if (response == null)
            {
                _logger.LogWarning("FetchSimulatorsAsync returned null - API may have failed");
                throw new InvalidOperationException("Failed to fetch simulators from API");
            }

            _logger.LogInformation("Received {SimulatorCount} simulators with {TotalSpaces} total spaces for client {ClientId}", 
                response.SimulatorCount, response.TotalSpaces, response.ClientId);

            // An empty answer throws before the save step, so an existing cache file is not
            // overwritten with an empty object.
            if (response.Simulators == null || response.Simulators.Count == 0)
            {
                _logger.LogWarning("API response contains no simulators");
                throw new InvalidOperationException("No simulators found in API response");
            }

            // Convert the API response to the legacy format for storage and processing
            var simulatorsData = ConvertToLegacyFormat(response);
            
            _logger.LogDebug("Converted simulators data: {Data}", simulatorsData.ToString(Formatting.None));
            
            // Save the simulators data to local file
            await SaveSimulatorsToFileAsync(simulatorsData);
            
            // Load facilities from the data
            LoadFacilitiesFromData(simulatorsData);
            
            _logger.LogInformation("Loaded {Count} facilities from API", _facilitiesDict.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load simulators from API");
            
            // Try to load from local file as fallback
            await TryLoadFromLocalFileAsync();
        }
    }

    /// <summary>
    /// Keys the result by the response dictionary key, not by FacilityName. For example, a venue
    /// "North" with uuid u1 and space "Bay 1" with uuid s1 becomes {"North": {"uuid": "u1",
    /// "facilityName": ..., "displayId": ..., "spaces": {"Bay 1": "s1"}}}.
    /// </summary>
    private JObject ConvertToLegacyFormat(SimulatorsResponse response)
    {
        var legacyFormat = new JObject();
        
        _logger.LogDebug("Converting {Count} simulators to legacy format", response.Simulators.Count);
        
        foreach (var (simulatorName, simulatorInfo) in response.Simulators)
        {
            _logger.LogDebug("Processing facility: {FacilityName}, UUID: {Uuid}, Spaces: {SpaceCount}", 
                simulatorName, simulatorInfo.Uuid, simulatorInfo.Spaces?.Count ?? 0);
            
            // Convert spaces from API format to legacy format
            var spaces = new JObject();
            // When Spaces is null the venue is still written, with an empty spaces object, so it
            // appears in the list but has no bays to offer.
            if (simulatorInfo.Spaces != null)
            {
                foreach (var (spaceName, spaceInfo) in simulatorInfo.Spaces)
                {
                    // Only the space uuid is kept; LoadSimulatorsForFacility reads it back as the
                    // bay id.
                    spaces[spaceName] = new JValue(spaceInfo.Uuid);
                    _logger.LogDebug("  - Space: {SpaceName} -> {SpaceId}", spaceName, spaceInfo.Uuid);
                }
            }
            
            // Create the legacy simulator entry with 'uuid' instead of 'facilityId'
            legacyFormat[simulatorName] = new JObject
            {
                ["uuid"] = simulatorInfo.Uuid,
                ["facilityName"] = simulatorInfo.FacilityName,
                ["displayId"] = simulatorInfo.DisplayId,
                ["spaces"] = spaces
            };
        }
        
        _logger.LogDebug("Conversion complete. Result has {Count} facilities", legacyFormat.Count);
        return legacyFormat;
    }

    /// <summary>
    /// A failed write is only logged, so facilities still load from memory. Later venue selection,
    /// however, reads whatever the file holds, which may be an older copy or nothing at all.
    /// </summary>
    private async Task SaveSimulatorsToFileAsync(JObject simulatorsData)
    {
        try
        {
            var simulatorsFilePath = _appPaths.SimulatorsFile;
            var directory = Path.GetDirectoryName(simulatorsFilePath);
            
            // An empty directory name means the path is a bare file name, so nothing is created.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            
            var jsonContent = simulatorsData.ToString(Formatting.Indented);
            // Replaces the entire file, so venues missing from the latest answer disappear from
            // the cache.
            await File.WriteAllTextAsync(simulatorsFilePath, jsonContent);
            
            _logger.LogInformation("Simulators data saved to local file: {Path}", simulatorsFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save simulators data to local file");
        }
    }

    /// <summary>
    /// A missing file, an unreadable file or invalid JSON all end as the same
    /// InvalidOperationException; the original exception is only logged.
    /// </summary>
    private async Task TryLoadFromLocalFileAsync()
    {
        try
        {
            var simulatorsFilePath = _appPaths.SimulatorsFile;
            
            if (!File.Exists(simulatorsFilePath))
            {
                throw new FileNotFoundException($"Local simulators file not found at {simulatorsFilePath}");
            }
            
            var jsonContent = await File.ReadAllTextAsync(simulatorsFilePath);
            var simulatorsData = JObject.Parse(jsonContent);
            
            LoadFacilitiesFromData(simulatorsData);
            
            _logger.LogInformation("Loaded {Count} facilities from local file", _facilitiesDict.Count);
            // An amber status tells the operator that the lists come from the cache, not from the
            // live service.
            ShowStatus("Using cached simulator data", "#F59E0B");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load simulators from local file");
            throw new InvalidOperationException("Unable to load simulators from API or local file");
        }
    }

    /// <summary>
    /// Clears and rebuilds both the dictionary and the bound collection. An entry is kept only when
    /// its value is an object with a non-empty uuid, so {"A": {"uuid": "u1"}, "B": "x", "C": {}}
    /// yields only A.
    /// </summary>
    private void LoadFacilitiesFromData(JObject simulatorsData)
    {
        _facilitiesDict.Clear();
        Facilities.Clear();
        
        _logger.LogDebug("Loading facilities from data with {Count} top-level entries", simulatorsData.Count);
        
        foreach (var facilityProperty in simulatorsData)
        {
            var facilityName = facilityProperty.Key;
            _logger.LogDebug("Processing facility entry: {FacilityName}, Value type: {ValueType}", 
                facilityName, facilityProperty.Value?.Type.ToString() ?? "null");
            
            if (facilityProperty.Value == null)
            {
                _logger.LogWarning("Facility {FacilityName} has null value - skipping", facilityName);
                continue;
            }
                
            if (facilityProperty.Value.Type != JTokenType.Object)
            {
                _logger.LogWarning("Facility {FacilityName} value is not a JObject (Type: {Type}), Value: {Value} - skipping", 
                    facilityName, facilityProperty.Value.Type, facilityProperty.Value.ToString());
                continue;
            }
            
            var facilityObj = facilityProperty.Value as JObject;
            // The as-cast cannot yield null here because the type check above has already passed.
            var facilityId = facilityObj?["uuid"]?.ToString();
            
            if (!string.IsNullOrEmpty(facilityId))
            {
                _facilitiesDict[facilityName] = facilityId;
                Facilities.Add(new KeyValuePair<string, string>(facilityName, facilityId));
                
                _logger.LogDebug("Added facility: {FacilityName} -> {Uuid}", facilityName, facilityId);
            }
            else
            {
                _logger.LogWarning("Facility {FacilityName} has no uuid property", facilityName);
            }
        }
        
        var facilityNames = string.Join(", ", _facilitiesDict.Keys);
        _logger.LogInformation("Facilities loaded: {Count} total. Names: {Facilities}", _facilitiesDict.Count, facilityNames);
    }

    /// <summary>
    /// If loading fails, the previous venue's bays and selection are cleared and Save is disabled,
    /// so no bay of another venue can be saved.
    /// </summary>
    public void OnFacilitySelectionChanged()
    {
        if (SelectedFacility == null)
        {
            // Clearing the venue also disables Save, so no stale bay can be saved without a venue.
            IsSimulatorSelectionEnabled = false;
            IsSaveEnabled = false;
            Simulators.Clear();
            return;
        }

        try
        {
            // Key is the venue name, which is the top-level property name in the cache file.
            var facilityData = SelectedFacility.Value;
            LoadSimulatorsForFacility(facilityData.Key);
            IsSimulatorSelectionEnabled = true;
            _logger.LogInformation("Selected facility: {FacilityName}", facilityData.Key);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load simulators for facility: {FacilityName}", 
                SelectedFacility?.Key);
            IsSimulatorSelectionEnabled = false;
            IsSaveEnabled = false;
            Simulators.Clear();
            SelectedSimulator = null;
            ShowStatus("Failed to load simulators for selected facility", "#DC2626");
        }
    }

    /// <summary>
    /// Reads the cache file synchronously on each call. A venue name that is missing from the file,
    /// or has no spaces object, gives an empty list instead of an error.
    /// </summary>
    private void LoadSimulatorsForFacility(string facilityName)
    {
        var simulatorsFilePath = _appPaths.SimulatorsFile;
        if (!File.Exists(simulatorsFilePath))
        {
            // Thrown before the lists are cleared; the caller clears them.
            throw new FileNotFoundException("Simulators file not found");
        }

        var jsonContent = File.ReadAllText(simulatorsFilePath);
        var simulatorsData = JObject.Parse(jsonContent);

        _simulatorsDict.Clear();
        Simulators.Clear();

        var spaces = simulatorsData[facilityName]?["spaces"] as JObject;
        
        if (spaces != null)
        {
            foreach (var spaceProperty in spaces)
            {
                var simulatorName = spaceProperty.Key;
                // A space whose value is empty or null is skipped and cannot be selected.
                var spaceId = spaceProperty.Value?.ToString();
                
                if (!string.IsNullOrEmpty(spaceId))
                {
                    _simulatorsDict[spaceId] = simulatorName;  // Store SpaceID as key, SimulatorName as value
                    Simulators.Add(new KeyValuePair<string, string>(spaceId, simulatorName));  // Display SimulatorName, store SpaceID
                }
            }
        }

        _logger.LogDebug("Loaded {Count} simulators for facility {FacilityName}", 
            _simulatorsDict.Count, facilityName);
    }

    /// <summary>
    /// Save stays enabled only while both a venue and a bay are selected.
    /// </summary>
    public void OnSimulatorSelectionChanged()
    {
        IsSaveEnabled = SelectedSimulator.HasValue && SelectedFacility.HasValue;
        
        if (SelectedSimulator.HasValue)
        {
            _logger.LogInformation("Selected simulator: {SimulatorName} ({SimulatorId})", 
                SelectedSimulator.Value.Value, SelectedSimulator.Value.Key);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Guards against the command running with an incomplete selection even though the button
        // may already be disabled.
        if (!SelectedFacility.HasValue || !SelectedSimulator.HasValue)
        {
            ShowStatus("Please select both facility and simulator", "#DC2626");
            return;
        }

        try
        {
            // Passes the venue's Value (its uuid) and the bay's Key (its space uuid), because the
            // two collections store ids on opposite sides of the pair.
            ShowStatus("Saving configuration...", "#2563EB");
            
            // Save configuration (FacilityID = facility UUID, SimulatorID = space UUID)
            await SaveConfigurationAsync(SelectedFacility.Value.Value, SelectedSimulator.Value.Key);
            
            // The 1.5 second delay keeps this message on screen before subscribers of
            // ConfigurationSaved act.
            ShowStatus("Configuration saved! Restarting application...", "#059669");
            _logger.LogInformation("Simulator configuration saved successfully - preparing to restart application");
            
            // Short delay to show success message, then restart
            await Task.Delay(1500);
            
            // Notify that configuration was saved to trigger restart
            ConfigurationSaved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // This catches failures while reading, parsing or writing the user config file,
            // including invalid existing JSON.
            _logger.LogError(ex, "Failed to save simulator configuration");
            ShowStatus("Failed to save configuration. Please try again.", "#DC2626");
        }
    }

    /// <summary>
    /// No configuration is written; subscribers decide what happens next.
    /// </summary>
    [RelayCommand]
    private void Skip()
    {
        _logger.LogInformation("User skipped simulator selection - launching main application");
        ConfigurationSkipped?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Works as read, modify, write, so keys other than FacilityId and SimulatorId in the user
    /// config file survive. A blank file is treated as an empty object.
    /// </summary>
    private async Task SaveConfigurationAsync(string facilityId, string simulatorId)
    {
        var configFilePath = _appPaths.UserConfigFile;
        var directory = Path.GetDirectoryName(configFilePath);

        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        JObject configData;
        if (File.Exists(configFilePath))
        {
            var existingContent = await File.ReadAllTextAsync(configFilePath);
            configData = string.IsNullOrWhiteSpace(existingContent)
                ? new JObject()
                : JObject.Parse(existingContent);
        }
        else
        {
            configData = new JObject();
        }

        // Read before the overwrite so that the change check below can compare against it. A
        // missing key gives null, so the first save always clears the bookings.
        var previousSimulatorId = (string?)configData["SimulatorId"];

        configData["FacilityId"] = facilityId;
        configData["SimulatorId"] = simulatorId;

        var updatedContent = configData.ToString(Formatting.Indented);
        await File.WriteAllTextAsync(configFilePath, updatedContent);

        _logger.LogInformation("Configuration saved to user settings - Facility: {FacilityId}, Simulator: {SimulatorId}",
            facilityId, simulatorId);

        // The comparison ignores case, so "AB12" and "ab12" count as the same bay and leave the
        // bookings in place.
        if (!string.Equals(previousSimulatorId, simulatorId, StringComparison.OrdinalIgnoreCase))
        {
            ClearCachedBookings();
        }
    }

    /// <summary>
    /// Clears cached booking files so the new simulator's bookings can be fetched fresh.
    /// </summary>
    private void ClearCachedBookings()
    {
        try
        {
            // The application base directory, where AppPaths also points the booking files.
            var bookingsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bookings");

            foreach (var fileName in new[] { "bookings.json", "bookings2.json" })
            {
                var filePath = Path.Combine(bookingsFolder, fileName);
                if (File.Exists(filePath))
                {
                    // Existing files are overwritten with an empty JSON array rather than deleted,
                    // so readers still find valid JSON. Missing files are left alone.
                    File.WriteAllText(filePath, "[]");
                    _logger.LogInformation("Cleared cached bookings file on client switch: {Path}", filePath);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure here is only logged; the config file has already been written, so the save
            // still reports success.
            _logger.LogWarning(ex, "Failed to clear cached bookings on client switch");
        }
    }

    /// <summary>
    /// Nothing in this class sets IsStatusVisible back to false, so each call simply replaces the
    /// previous message.
    /// </summary>
    private void ShowStatus(string message, string color)
    {
        StatusMessage = message;
        StatusColor = color;
        IsStatusVisible = true;
    }
}
