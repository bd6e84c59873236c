/*
 * Loads app settings by trying an API fetch first, then a JSON cache file on disk, then built-in
 * defaults. An API result becomes the current settings, is written to the cache for later offline
 * starts, and sets the unlock-before-booking minutes on Booking; the cache and default paths set
 * those minutes too. A one-slot semaphore serialises loads and refreshes so they never interleave
 * over the shared settings and source flag. SettingsUpdated is raised only after the semaphore is
 * released: a load always publishes, while a refresh publishes only when new API settings were
 * applied.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services
{
    /// <summary>
    /// Service for managing application settings loaded from the API.
    /// Provides caching and fallback to default values.
    /// </summary>
    public class AppSettingsService : IAppSettingsService
    {
        private readonly IApiService _apiService;
        private readonly IConfiguration _configuration;
        private readonly ILogger<AppSettingsService> _logger;
        private readonly string _cacheFilePath;
        /// <summary>
        /// One slot: at most one load or refresh runs at a time, including across their awaits.
        /// </summary>
        private readonly SemaphoreSlim _loadLock = new(1, 1);
        /// <summary>
        /// Starts as the built-in defaults, so CurrentSettings is never null before the first load.
        /// </summary>
        private AppSettings _currentSettings;
        /// <summary>
        /// True only after an API result was applied; cache or default fallbacks set it back to
        /// false, and a failed refresh leaves it unchanged.
        /// </summary>
        private bool _isLoadedFromApi;

        public AppSettings CurrentSettings => _currentSettings;
        public bool IsLoadedFromApi => _isLoadedFromApi;

        public event EventHandler<AppSettings> SettingsUpdated;

        public AppSettingsService(
            IApiService apiService,
            IConfiguration configuration,
            ILogger<AppSettingsService> logger)
            : this(
                apiService,
                configuration,
                logger,
                cacheFilePath: DefaultCacheFilePath())
        {
        }

        /// <summary>
        /// Accepts any cache path; the public constructor passes the default location, which also
        /// creates its directory.
        /// </summary>
        internal AppSettingsService(
            IApiService apiService,
            IConfiguration configuration,
            ILogger<AppSettingsService> logger,
            string cacheFilePath)
        {
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _cacheFilePath = cacheFilePath ?? throw new ArgumentNullException(nameof(cacheFilePath));

            // Initialize with hardcoded defaults
            _currentSettings = AppSettings.CreateDefault();

            _logger.LogDebug("AppSettingsService initialized. Cache path: {CachePath}", _cacheFilePath);
        }

        /// <summary>
        /// Default cache location: %LOCALAPPDATA%\Brinero\appsettings.cache.json.
        /// The directory is created here if it does not exist yet.
        /// </summary>
        private static string DefaultCacheFilePath()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var cacheDirectory = Path.Combine(localAppData, "Brinero");
            // Creating the directory here lets later cache writes target the file without checking
            // the folder first; CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(cacheDirectory);
            return Path.Combine(cacheDirectory, "appsettings.cache.json");
        }

        /// <summary>
        /// Returns true only when the API supplied the settings. Example: API unreachable but a
        /// cache file exists gives false, cached settings, IsLoadedFromApi false, and the event is
        /// still raised.
        /// </summary>
        public async Task<bool> LoadSettingsAsync(string simulatorId = null, CancellationToken cancellationToken = default)
        {
            // Cancellation while waiting throws before the try block, so the semaphore is released
            // only when it was actually taken.
            await _loadLock.WaitAsync(cancellationToken);
            AppSettings published;
            bool success;
            try
            {
                _logger.LogInformation("Loading app settings{SimulatorInfo}...",
                    string.IsNullOrWhiteSpace(simulatorId) ? "" : $" for simulator: {simulatorId}");

                AppSettings apiSettings = null;

                // Try to fetch from API first
                try
                {
                    // A thrown error and a null result are treated the same: both fall through to
                    // the cache.
                    apiSettings = await _apiService.FetchAppSettingsAsync(simulatorId, cancellationToken);

                    if (apiSettings == null)
                    {
                        _logger.LogWarning("API returned null settings, falling back to cache");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load settings from API, falling back to cache");
                }

                // If API call succeeded, use API settings
                if (apiSettings != null)
                {
                    // The cache write inside catches its own errors, so a failing disk does not
                    // turn an API success into a fallback.
                    await ApplyFromApiAsync(apiSettings);
                    _logger.LogInformation("App settings loaded from API successfully");
                    success = true;
                }
                else
                {
                    // API failed - try loading from cache
                    var cachedSettings = await LoadFromCacheAsync();

                    // The cache loader returns null for a missing, blank, unparsable or unreadable
                    // file, so any of those ends on the defaults branch.
                    if (cachedSettings != null)
                    {
                        _currentSettings = cachedSettings;
                        _isLoadedFromApi = false;
                        // Apply cached unlock window so the UI still unlocks N minutes before offline bookings
                        Booking.SetUnlockMinutesBeforeBooking(cachedSettings.UnlockBeforeBookingMinutes);
                        _logger.LogInformation("App settings loaded from cache (API unavailable)");
                        success = false;
                    }
                    else
                    {
                        // A fresh default instance replaces whatever was current, so earlier
                        // settings do not survive a load in which both the API and the cache fail.
                        _currentSettings = AppSettings.CreateDefault();
                        _isLoadedFromApi = false;
                        // Apply default unlock window for offline operation
                        Booking.SetUnlockMinutesBeforeBooking(_currentSettings.UnlockBeforeBookingMinutes);
                        _logger.LogWarning("Using hardcoded default settings (API and cache unavailable)");
                        success = false;
                    }
                }

                // Captured under the lock so the event carries the settings this call chose, even
                // if another load replaces them after release.
                published = _currentSettings;
            }
            finally
            {
                _loadLock.Release();
            }

            // Raise the event outside the semaphore so subscribers can call back into
            // AppSettingsService (which takes its own lock) without deadlocking the host.
            RaiseSettingsUpdated(published);
            // Handler errors are caught in RaiseSettingsUpdated, so a failing subscriber cannot
            // change this result.
            return success;
        }

        /// <summary>
        /// Unlike LoadSettingsAsync there is no cache or default fallback: on failure the current
        /// settings stay as they were and false is returned.
        /// </summary>
        public async Task<bool> RefreshSettingsAsync(string simulatorId = null, CancellationToken cancellationToken = default)
        {
            AppSettings published = null;

            await _loadLock.WaitAsync(cancellationToken);
            try
            {
                _logger.LogInformation("Refreshing app settings from API{SimulatorInfo}...",
                    string.IsNullOrWhiteSpace(simulatorId) ? "" : $" for simulator: {simulatorId}");

                // Any exception here, including cancellation during the fetch, is caught below and
                // reported as false.
                var apiSettings = await _apiService.FetchAppSettingsAsync(simulatorId, cancellationToken);

                if (apiSettings != null)
                {
                    await ApplyFromApiAsync(apiSettings);
                    _logger.LogInformation("App settings refreshed from API successfully");
                    // Set before returning so the finally block knows to publish; it stays null on
                    // every failing path.
                    published = _currentSettings;
                    return true;
                }

                _logger.LogWarning("API refresh returned null settings");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to refresh settings from API");
                return false;
            }
            finally
            {
                _loadLock.Release();

                // Broadcast only when new settings were applied, after the lock is released.
                if (published != null)
                {
                    RaiseSettingsUpdated(published);
                }
            }
        }

        /// <summary>
        /// Shared by load and refresh, and only called while the semaphore is held.
        /// </summary>
        private async Task ApplyFromApiAsync(AppSettings apiSettings)
        {
            _currentSettings = apiSettings;
            _isLoadedFromApi = true;

            // Saved before the unlock minutes are applied; a failed write is only logged.
            await SaveToCacheAsync(apiSettings);

            // Apply unlock-before-booking so UI unlocks N minutes before booking
            Booking.SetUnlockMinutesBeforeBooking(apiSettings.UnlockBeforeBookingMinutes);

            _logger.LogInformation(
                "Loaded settings details - Ads Enabled: {AdsEnabled}, Interval: {IntervalSeconds}s",
                apiSettings.EnableAdvertisements,
                apiSettings.AdRotationIntervalSeconds);
        }

        /// <summary>
        /// Handlers run on the thread that calls this, after the semaphore is released.
        /// </summary>
        private void RaiseSettingsUpdated(AppSettings settings)
        {
            // Copied to a local so an unsubscribe between the null check and the invocation cannot
            // cause a null dereference.
            var handlers = SettingsUpdated;
            if (handlers == null)
            {
                return;
            }

            var invocationList = handlers.GetInvocationList();

            _logger.LogInformation(
                "Raising SettingsUpdated event - Subscribers: {Count}",
                invocationList.Length);

            // Handlers are called one by one so an exception from one is logged and the remaining
            // subscribers still receive the settings.
            foreach (EventHandler<AppSettings> handler in invocationList)
            {
                try
                {
                    handler(this, settings);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "SettingsUpdated handler {Handler} threw", handler.Method.Name);
                }
            }
        }

        private async Task SaveToCacheAsync(AppSettings settings)
        {
            try
            {
                // Written as indented JSON; LoadFromCacheAsync reads the same format back with the
                // same serializer.
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                await File.WriteAllTextAsync(_cacheFilePath, json);
                _logger.LogDebug("App settings cached to: {CachePath}", _cacheFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to cache app settings - offline functionality may be limited");
            }
        }

        /// <summary>
        /// Never throws: every failure is logged and turned into null, which the caller reads as
        /// "no cache".
        /// </summary>
        private async Task<AppSettings?> LoadFromCacheAsync()
        {
            try
            {
                if (!File.Exists(_cacheFilePath))
                {
                    _logger.LogDebug("No cached app settings found at: {CachePath}", _cacheFilePath);
                    return null;
                }

                var json = await File.ReadAllTextAsync(_cacheFilePath);

                // A blank file is treated as no cache rather than being passed to the parser.
                if (string.IsNullOrWhiteSpace(json))
                {
                    _logger.LogWarning("Cached app settings file is empty");
                    return null;
                }

                // The JSON literal null deserialises to null, which the caller also treats as no
                // cache.
                var settings = JsonConvert.DeserializeObject<AppSettings>(json);

                if (settings != null)
                {
                    _logger.LogDebug("Successfully loaded cached app settings from: {CachePath}", _cacheFilePath);
                }

                return settings;
            }
            catch (JsonException jsonEx)
            {
                // A corrupt file is only logged and left in place; the next successful API load
                // overwrites it.
                _logger.LogError(jsonEx, "Failed to parse cached app settings - cache is corrupted");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load cached app settings from: {CachePath}", _cacheFilePath);
                return null;
            }
        }
    }
}
