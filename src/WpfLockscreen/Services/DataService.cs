using WpfLockscreen.Models;
using WpfLockscreen.Models.ApiResponses;
using WpfLockscreen.Services.Interfaces;
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WpfLockscreen.Services;

/// <summary>
/// Service for data operations including file I/O and data persistence
/// </summary>
public class DataService : IDataService
{
    private readonly ILogger<DataService> _logger;

    public DataService(ILogger<DataService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Saves the new API simulator response to local storage in the expected format
    /// </summary>
    /// <param name="simulatorsResponse">The new simulator response from API</param>
    /// <param name="filePath">Path to save the simulator data</param>
    public async Task SaveSimulatorsAsync(SimulatorsResponse simulatorsResponse, string filePath)
    {
        try
        {
            await EnsureDirectoryExistsAsync(filePath);

            // Convert new format to legacy format for compatibility
            var legacyFormat = ConvertToLegacyFormat(simulatorsResponse);

            var json = legacyFormat.ToString(Formatting.Indented);
            await File.WriteAllTextAsync(filePath, json);
            _logger.LogInformation("Simulators successfully saved to {FilePath} ({Count} simulators, {Spaces} spaces)",
                filePath, simulatorsResponse.SimulatorCount, simulatorsResponse.TotalSpaces);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving simulators to file: {FilePath}", filePath);
            throw;
        }
    }

    /// <summary>
    /// Converts the new API response format to the legacy format expected by existing code
    /// </summary>
    private JObject ConvertToLegacyFormat(SimulatorsResponse response)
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
    /// Saves bookings to local storage
    /// </summary>
    /// <param name="bookings">The bookings data</param>
    /// <param name="filePath">Path to save the bookings</param>
    /// <param name="authoritative">True when an empty list is known to be real state</param>
    public async Task SaveBookingsAsync(JArray bookings, string filePath, bool authoritative = false)
    {
        // Empty-write safeguard: a blank API response can be a transient
        // network blip rather than real state, so don't wipe cached bookings
        // while the cache still holds active or future entries. If every
        // cached booking has ended or been canceled, the file is cleared.
        // An authoritative save skips this check.
        if (!authoritative && bookings.Count == 0 && File.Exists(filePath))
        {
            try
            {
                var existingJson = await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(existingJson))
                {
                    var existingBookings = BookingJson.ParseArray(existingJson.Trim());
                    var nowUtc = DateTime.UtcNow;
                    if (existingBookings.Any(b =>
                    {
                        var state = (string?)b["state"] ?? string.Empty;
                        if (state.Equals("canceled", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        var endTime = (string?)b["endTime"];
                        if (string.IsNullOrEmpty(endTime))
                        {
                            return false;
                        }

                        return DateTimeOffset.TryParse(endTime, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var parsedEndTime)
                               && parsedEndTime.UtcDateTime > nowUtc;
                    }))
                    {
                        _logger.LogWarning(
                            "Attempted to save 0 bookings but file has {ExistingCount} active/future bookings at {FilePath} - preserving existing data (possible network blip)",
                            existingBookings.Count, filePath);
                        return;
                    }

                    _logger.LogInformation(
                        "Saving 0 bookings - all {ExistingCount} cached bookings have ended or been canceled at {FilePath} - clearing file",
                        existingBookings.Count, filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex,
                    "Could not check existing bookings file for safeguard - proceeding with save");
            }
        }

        const int maxRetries = 3;
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                await EnsureDirectoryExistsAsync(filePath);

                // Convert and normalize booking times to UTC
                var processedBookings = new JArray();
                foreach (var booking in bookings)
                {
                    var (firstName, fullName, email) = BookingJson.ReadPlayer(booking["player"]);

                    // Get space name from spaces array
                    var spaceName = "N/A";
                    if (booking["spaces"] is JArray spacesArray && spacesArray.Any())
                    {
                        spaceName = string.Join(", ", spacesArray.Select(s => (string?)s["name"] ?? "Unknown"));
                    }

                    // Convert startTime and endTime to UTC for consistent comparison
                    var startTimeStr = (string?)booking["startTime"];
                    var endTimeStr = (string?)booking["endTime"];

                    // Keep the original values if parsing fails
                    var parsedStartTime = startTimeStr ?? string.Empty;
                    var parsedEndTime = endTimeStr ?? string.Empty;

                    try
                    {
                        if (!string.IsNullOrEmpty(startTimeStr))
                        {
                            var utcStartTime = BookingJson.ParseApiTimestampToUtc(startTimeStr);
                            parsedStartTime = utcStartTime.ToString("o"); // ISO 8601 format in UTC
                            _logger.LogDebug("DataService converted startTime: '{Original}' -> UTC: {Utc}",
                                startTimeStr, utcStartTime);
                        }

                        if (!string.IsNullOrEmpty(endTimeStr))
                        {
                            var utcEndTime = BookingJson.ParseApiTimestampToUtc(endTimeStr);
                            parsedEndTime = utcEndTime.ToString("o"); // ISO 8601 format in UTC
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to parse booking times for UTC conversion in DataService, using original values");
                    }

                    var processedBooking = new JObject
                    {
                        ["uuid"] = (string?)booking["uuid"],
                        ["state"] = (string?)booking["state"],
                        ["startTime"] = parsedStartTime, // Now in UTC
                        ["endTime"] = parsedEndTime, // Now in UTC
                        ["spaces"] = new JArray(new JObject { ["name"] = spaceName }),
                        ["player"] = BookingJson.WritePlayer(firstName, fullName, email)
                    };

                    processedBookings.Add(processedBooking);
                }

                var json = processedBookings.ToString(Formatting.Indented);
                await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, true);
                await using var writer = new StreamWriter(fileStream);
                await writer.WriteAsync(json);
                await writer.FlushAsync();
                await fileStream.FlushAsync();

                _logger.LogDebug("Bookings successfully saved to {FilePath} with UTC-normalized times on attempt {Attempt}", filePath, attempt);
                break; // Success, exit retry loop
            }
            catch (IOException ex) when (attempt < maxRetries)
            {
                _logger.LogWarning(ex, "File access conflict saving bookings on attempt {Attempt}/{MaxRetries} - retrying in {DelayMs}ms",
                    attempt, maxRetries, 100);
                await Task.Delay(100);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving bookings to file: {FilePath} on attempt {Attempt}", filePath, attempt);
                if (attempt == maxRetries) throw;
            }
        }
    }

    /// <summary>
    /// Checks if a file exists and is accessible
    /// </summary>
    /// <param name="filePath">Path to check</param>
    /// <returns>True if file exists and is accessible</returns>
    public async Task<bool> FileExistsAsync(string filePath)
    {
        return await Task.FromResult(File.Exists(filePath));
    }

    /// <summary>
    /// Ensures the directory for a file path exists
    /// </summary>
    /// <param name="filePath">File path to check</param>
    public async Task EnsureDirectoryExistsAsync(string filePath)
    {
        await Task.Run(() =>
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                _logger.LogInformation("Created directory: {Directory}", directory);
            }
        });
    }
}
