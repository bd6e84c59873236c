/*
 * Decides whether the lockscreen may run by asking a license server about the configured
 * SimulatorId. It keeps a small JSON file recording the last positive answer, so that a start
 * without internet can still proceed while that answer is under 24 hours old. Startup goes through
 * InitializeAsync, which probes connectivity before validating. Later checks come from a one-shot
 * daily timer that re-arms itself for 10:00 local time, and from a network-wait mode that polls
 * every 10 seconds and also reacts to adapter availability changes. Every check goes through
 * PerformLicenseCheckAsync, which keeps a license verdict apart from an unreachable server, and
 * only a definitive invalid deletes the cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Net;
using WpfLockscreen.Configuration;
using WpfLockscreen.Services.Interfaces;
using Timer = System.Timers.Timer;

namespace WpfLockscreen.Services
{
    /// <summary>
    /// Owns three System.Timers timers and a subscription to a static network event, all released
    /// in Dispose. No timer sets a SynchronizingObject, so event handlers here and the events
    /// raised from them run on thread-pool threads, and WPF subscribers must marshal to the UI
    /// thread themselves.
    /// </summary>
    public class LicenseService : ILicenseService, IDisposable
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<LicenseService> _logger;
        private readonly HttpClient _httpClient;
        private readonly string _licenseCacheFilePath;
        /// <summary>
        /// One-shot timer armed for the next 10:00 local time; OnDailyTimerElapsed replaces it
        /// after each check, so at most one is alive.
        /// </summary>
        private Timer _dailyTimer;
        private Timer _retryTimer;
        /// <summary>
        /// Repeating 10-second poll that is alive only while _isWaitingForNetwork is true.
        /// </summary>
        private Timer _networkWaitTimer;
        private bool _disposed;
        /// <summary>
        /// Guard that makes StartWaitingForNetwork a no-op while a wait is already running, and
        /// lets both network handlers ignore ticks after the wait ends.
        /// </summary>
        private bool _isWaitingForNetwork;
        /// <summary>
        /// Set only on the offline-with-cache startup path, and never cleared. When connectivity
        /// returns it makes the service raise InternetRestoredRestartRequired instead of running a
        /// license check.
        /// </summary>
        private bool _startedWithoutInternet; // Track if app started without internet

        private const int RetryIntervalMinutes = 5;
        private const int NetworkCheckIntervalSeconds = 10;
        /// <summary>
        /// The maximum age of a cached positive result before IsLicenseCachedAndValidAsync discards
        /// it, compared against the UTC time at which it was written.
        /// </summary>
        private const int CacheValidityHours = 24; // Cache valid for 24 hours
        private const int DailyCheckHour = 10;     // Check license daily at 10:00

        /// <summary>
        /// Raised with true or false plus an optional reason. An unreachable server does not raise
        /// it, because HandleUnreachableServerAsync returns without invoking it.
        /// </summary>
        public event EventHandler<LicenseValidationEventArgs>? LicenseValidationCompleted;
        public event EventHandler<NetworkWaitEventArgs>? WaitingForNetwork;
        /// <summary>
        /// Raised only when connectivity returns after the service started offline on a cached
        /// license.
        /// </summary>
        public event EventHandler? InternetRestoredRestartRequired;

        public LicenseService(
            IConfiguration configuration,
            ILogger<LicenseService> logger,
            HttpClient httpClient,
            AppPaths appPaths)
        {
            _configuration = configuration;
            _logger = logger;
            _httpClient = httpClient;
            // The cache location comes from AppPaths, so PurgeLegacyCacheFile below can compare it
            // against the old install-directory location.
            _licenseCacheFilePath = appPaths.LicenseCacheFile;

            // Ensure directory exists for cache file
            var cacheDir = Path.GetDirectoryName(_licenseCacheFilePath);
            // GetDirectoryName yields null or empty for a bare file name or a root path, in which
            // case there is nothing to create. CreateDirectory is a no-op when the folder already
            // exists.
            if (!string.IsNullOrEmpty(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }

            PurgeLegacyCacheFile();
            // The static event holds a reference to this instance until Dispose unsubscribes it.
            // Its handler acts only while a network wait is active.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        // Pre-AppPaths builds cached validations in the install directory. Those files sit in a
        // directory the client doesn't own and will be replaced or wiped on update, so discard
        // them once and revalidate against the License Server.
        private void PurgeLegacyCacheFile()
        {
            try
            {
                var legacyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.cache");
                // The case-insensitive equality check keeps the current cache file from being
                // deleted when AppPaths happens to point at the same install-directory file.
                if (!string.Equals(legacyPath, _licenseCacheFilePath, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(legacyPath))
                {
                    File.Delete(legacyPath);
                    _logger.LogInformation("Removed legacy license cache from install directory");
                }
            }
            catch (Exception ex)
            {
                // Failure here is logged at debug level only, so a locked or read-only legacy file
                // never stops construction.
                _logger.LogDebug(ex, "Failed to remove legacy license cache");
            }
        }

        /// <summary>
        /// Returns Valid, WaitingForNetwork or Invalid. Only the online path performs a real server
        /// check; the offline path decides purely from the cache file.
        /// </summary>
        public async Task<LicenseStartupResult> InitializeAsync()
        {
            _logger.LogInformation("Initializing License Service");
            
            // Check internet connectivity first
            var hasInternet = await IsInternetAvailableAsync();
            if (!hasInternet)
            {
                _logger.LogWarning("No internet connectivity detected on startup");
                
                // Check if we have a valid cached license
                var hasCachedLicense = await IsLicenseCachedAndValidAsync();
                // Offline with a cache still under 24 hours old counts as licensed. The event is
                // raised before any timer starts, so the UI can unlock at once.
                if (hasCachedLicense)
                {
                    _logger.LogInformation("Valid cached license found - starting in offline mode, will restart when internet is available");
                    
                    // Set flag to indicate we started without internet
                    _startedWithoutInternet = true;
                    
                    // IMMEDIATELY start the application without waiting for internet
                    LicenseValidationCompleted?.Invoke(this, new LicenseValidationEventArgs(true, null));
                    
                    // Start monitoring for internet connectivity so a restart can be triggered
                    StartWaitingForNetwork(notifyUi: true);
                    
                    // Also start daily license checks
                    await StartDailyLicenseCheckAsync();
                    
                    return LicenseStartupResult.Valid;
                }
                else
                {
                    // No validation event is raised on this path. The caller learns the state from
                    // the return value, and listeners learn it from the WaitingForNetwork event
                    // raised by StartWaitingForNetwork.
                    _logger.LogWarning("No cached license and no internet - waiting for connection");
                    
                    // Start network monitoring (so that internet can start us once it's there)
                    StartWaitingForNetwork();
                    
                    return LicenseStartupResult.WaitingForNetwork;
                }
            }
            
            // Internet is available - perform normal validation
            var outcome = await PerformLicenseCheckAsync();
            if (outcome == LicenseCheckOutcome.Valid)
            {
                await StartDailyLicenseCheckAsync();
            }
            // NetworkUnavailable already entered wait mode inside PerformLicenseCheckAsync.
            // Invalid stays stopped — never retry on a definitive invalid.

            _logger.LogInformation("License Service initialized. Initial validation: {Outcome}", outcome);
            // Example: the server is unreachable but the cache is 3 hours old, so the outcome is
            // Valid, the daily timer is started, and the result is Valid. With no cache the
            // outcome is NetworkUnavailable, which maps to WaitingForNetwork.
            return outcome switch
            {
                LicenseCheckOutcome.Valid => LicenseStartupResult.Valid,
                LicenseCheckOutcome.NetworkUnavailable => LicenseStartupResult.WaitingForNetwork,
                _ => LicenseStartupResult.Invalid
            };
        }

        /// <summary>
        /// Collapses the outcome to a bool, so NetworkUnavailable and Invalid both read as false.
        /// Offline grace on a fresh cache reads as true.
        /// </summary>
        public async Task<bool> CheckLicenseAsync()
        {
            return await PerformLicenseCheckAsync() == LicenseCheckOutcome.Valid;
        }

        // Result of a license check. Network unavailability is reported on its own so callers
        // (startup, daily timer, RETRY) never confuse "offline" with "license invalid": going
        // offline must not kill the recurring check, and a definitive invalid must.
        private enum LicenseCheckOutcome
        {
            Valid,
            Invalid,
            NetworkUnavailable
        }

        /// <summary>
        /// A missing SimulatorId, a false server answer and any unexpected exception yield Invalid
        /// and raise the event with false. Only the first two also delete the cache. Transport
        /// failures are routed to HandleUnreachableServerAsync.
        /// </summary>
        private async Task<LicenseCheckOutcome> PerformLicenseCheckAsync()
        {
            try
            {
                // Get SimulatorId from configuration
                var simulatorId = _configuration["SimulatorId"];
                if (string.IsNullOrWhiteSpace(simulatorId))
                {
                    _logger.LogError("SimulatorId not found in configuration");
                    TryDeleteCache();
                    LicenseValidationCompleted?.Invoke(this, new LicenseValidationEventArgs(false, "SimulatorId not configured"));
                    return LicenseCheckOutcome.Invalid;
                }

                // Validate license using the new SimulatorId endpoint
                bool isValid = await ValidateLicenseBySpaceIdAsync(simulatorId);
                
                if (isValid)
                {
                    // Only a positive answer is written, which renews the 24-hour window from this
                    // moment.
                    await CacheLicenseResultAsync(isValid);
                }
                else
                {
                    // Definitive invalid: purge any cache so we never fall back to a stale "valid".
                    TryDeleteCache();
                }

                LicenseValidationCompleted?.Invoke(this,
                    new LicenseValidationEventArgs(isValid, isValid ? null : "License validation failed"));
                return isValid ? LicenseCheckOutcome.Valid : LicenseCheckOutcome.Invalid;
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "License check failed due to network error");
                return await HandleUnreachableServerAsync();
            }
            catch (TaskCanceledException tcEx) when (tcEx.InnerException is TimeoutException || tcEx.CancellationToken == default)
            {
                _logger.LogError(tcEx, "License check failed due to timeout");
                return await HandleUnreachableServerAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "License check failed");
                LicenseValidationCompleted?.Invoke(this, new LicenseValidationEventArgs(false, ex.Message));
                return LicenseCheckOutcome.Invalid;
            }
        }

        // The license server is not reachable — a network condition, not a license verdict.
        // Never delete the cache here.
        private async Task<LicenseCheckOutcome> HandleUnreachableServerAsync()
        {
            // Reading the cache may also delete it if it is expired, so a stale entry is removed
            // on the way to NetworkUnavailable.
            if (await IsLicenseCachedAndValidAsync())
            {
                _logger.LogWarning(
                    "License server unreachable - continuing on cached validation (offline grace, max {Hours}h)",
                    CacheValidityHours);
                // The wait is started quietly because the app keeps running.
                // _startedWithoutInternet stays false here, so restored connectivity leads to a
                // fresh check rather than a restart.
                StartWaitingForNetwork(notifyUi: false);
                return LicenseCheckOutcome.Valid;
            }

            _logger.LogWarning("License server unreachable and no usable cache - entering wait mode");
            StartWaitingForNetwork(notifyUi: true);
            return LicenseCheckOutcome.NetworkUnavailable;
        }

        /// <summary>
        /// Returns the raw JSON body from the admin keys endpoint, or null when the key is missing
        /// or the request fails in any way, including a non-success status.
        /// </summary>
        public async Task<string> GetLicenseKeysAsync()
        {
            try
            {
                // Build the full URL by combining API_URL with the keys endpoint
                var apiUrl = _configuration["API_URL"]?.TrimEnd('/') ?? "https://api.lockscreen-licensing.example";
                var endpoint = $"{apiUrl}/api/licenses/keys";
                
                // Get the primary admin API key (same pattern as LicenseMonitor)
                var primaryApiKey = _configuration.GetSection("Admin:ApiKeys").Get<string[]>()?.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(primaryApiKey))
                {
                    _logger.LogError("Admin API key not found in configuration");
                    return null;
                }
                
                var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                request.Headers.Add("X-Admin-Key", primaryApiKey); // Add admin authentication header
                
                _logger.LogDebug("Sending license keys request to {Endpoint} with admin authentication", endpoint);
                var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
                var responseBody = await response.Content.ReadAsStringAsync();
                
                _logger.LogDebug("License keys response received, length: {Length}", responseBody.Length);
                _logger.LogInformation("Successfully retrieved license keys from admin API");
                
                // Return the raw JSON response as-is from admin API
                return responseBody;
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "HTTP error during license keys retrieval");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during license keys retrieval");
                return null;
            }
        }

        /// <summary>
        /// Synchronous despite the Task return type. It first disposes any existing daily timer, so
        /// calling it repeatedly never leaves two timers armed.
        /// </summary>
        public Task StartDailyLicenseCheckAsync()
        {
            StopLicenseCheck();

            _dailyTimer = new Timer();
            _dailyTimer.Elapsed += async (sender, e) => await OnDailyTimerElapsed();
            
            // Calculate interval to next check time
            _dailyTimer.Interval = GetIntervalToNextCheck();
            // One-shot: OnDailyTimerElapsed re-arms the timer after each check, recomputing the
            // interval so it does not drift from 10:00.
            _dailyTimer.AutoReset = false;
            _dailyTimer.Start();
            
            // Example: an interval of 1,800,000 ms logs as 30 minutes.
            _logger.LogInformation("Daily license check timer started. Next check in {Minutes} minutes",
                _dailyTimer.Interval / (60 * 1000));
            
            return Task.CompletedTask;
        }

        public void StopLicenseCheck()
        {
            _dailyTimer?.Stop();
            _dailyTimer?.Dispose();
            _dailyTimer = null;
        }

        /// <summary>
        /// Returns true as soon as the license API answers the request with any status. On a
        /// transport error it falls back to a DNS lookup. A timeout of the 5-second probe is a
        /// TaskCanceledException, which skips the fallback and returns false through the outer
        /// catch.
        /// </summary>
        private async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                // Fast local check: is any network adapter available at all?
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    _logger.LogDebug("No network adapters available");
                    return false;
                }

                // Get API URL from configuration
                var apiUrl = _configuration["API_URL"]?.TrimEnd('/') ?? "https://api.lockscreen-licensing.example";
                
                // Real connectivity check: Try to reach the license API with a short timeout
                // This is much more specific than just pinging Google's DNS
                using (var pingCts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (var request = new HttpRequestMessage(HttpMethod.Head, apiUrl))
                {
                    try
                    {
                        var response = await _httpClient.SendAsync(request, pingCts.Token);
                        _logger.LogDebug("Internet connectivity check succeeded with status: {StatusCode}", response.StatusCode);
                        return true; // Any response means we have internet
                    }
                    catch (HttpRequestException)
                    {
                        _logger.LogDebug("API endpoint unreachable, trying fallback connectivity check");
                        // Try fallback connectivity check to a well-known endpoint
                        return await TryFallbackConnectivityCheckAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Internet connectivity check failed");
                return false;
            }
        }

        private async Task<bool> TryFallbackConnectivityCheckAsync()
        {
            try
            {
                // Fallback to a reliable host using DNS resolution
                var hostEntry = await Dns.GetHostEntryAsync("dns.google");
                // Resolving the public host name proves that DNS works. Any exception, including
                // failed resolution, counts as offline.
                return hostEntry.AddressList.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Idempotent while a wait is active. A second call returns early even if it asks for a UI
        /// notification the first call skipped.
        /// </summary>
        private void StartWaitingForNetwork(bool notifyUi = true)
        {
            if (_isWaitingForNetwork) return;

            _isWaitingForNetwork = true;

            // Notify UI that we're waiting for network (skipped when the client continues
            // on a cached license after the server became unreachable)
            if (notifyUi)
            {
                WaitingForNetwork?.Invoke(this, new NetworkWaitEventArgs(true, "Waiting for internet connection..."));
            }

            // Start periodic network checks
            StopNetworkWaitTimer();
            // Repeats every 10,000 ms until StopNetworkWaitTimer disposes it.
            _networkWaitTimer = new Timer(TimeSpan.FromSeconds(NetworkCheckIntervalSeconds).TotalMilliseconds);
            _networkWaitTimer.Elapsed += OnNetworkWaitTimerElapsed;
            _networkWaitTimer.AutoReset = true;
            _networkWaitTimer.Start();

            _logger.LogInformation("Started waiting for network connectivity. Checking every {Seconds} seconds", NetworkCheckIntervalSeconds);
        }

        /// <summary>
        /// Always raises WaitingForNetwork with false, even when the wait was started with notifyUi
        /// false.
        /// </summary>
        private void StopWaitingForNetwork()
        {
            _isWaitingForNetwork = false;
            StopNetworkWaitTimer();
            
            // Notify UI that we're no longer waiting
            WaitingForNetwork?.Invoke(this, new NetworkWaitEventArgs(false, null));
        }

        private void StopNetworkWaitTimer()
        {
            _networkWaitTimer?.Stop();
            _networkWaitTimer?.Dispose();
            _networkWaitTimer = null;
        }

        /// <summary>
        /// An async void handler on a repeating timer. The flag and _disposed checks make ticks
        /// that arrive after the wait has ended, or after disposal, do nothing.
        /// </summary>
        private async void OnNetworkWaitTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            if (!_isWaitingForNetwork || _disposed) return;
            
            if (await IsInternetAvailableAsync())
            {
                _logger.LogInformation("Internet connectivity restored");
                // The wait is ended before the restart event or the check runs. A check that finds
                // the server unreachable again can then start a new wait.
                StopWaitingForNetwork();
                
                // If we started without internet but had valid cache, trigger restart
                if (_startedWithoutInternet)
                {
                    _logger.LogInformation("🔄 Internet restored after offline start - triggering application restart");
                    InternetRestoredRestartRequired?.Invoke(this, EventArgs.Empty);
                    return;
                }
                
                // If no cache and started with no internet, do normal online validation
                await PerformLicenseCheckAsync();
            }
            else
            {
                _logger.LogDebug("Still waiting for internet connectivity...");
            }
        }

        /// <summary>
        /// The adapter event only triggers an earlier connectivity probe. The logic is the same as
        /// on a timer tick, so whichever path confirms internet first ends the wait, and the other
        /// then sees the cleared flag.
        /// </summary>
        private async void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable && _isWaitingForNetwork)
            {
                _logger.LogInformation("Network adapter became available - checking internet connectivity");
                
                // Double-check that we actually have internet access (adapter up != internet)
                if (await IsInternetAvailableAsync())
                {
                    _logger.LogInformation("Internet connectivity confirmed");
                    StopWaitingForNetwork();
                    
                    // If we started without internet but had valid cache, trigger restart
                    if (_startedWithoutInternet)
                    {
                        _logger.LogInformation("🔄 Internet restored after offline start - triggering application restart");
                        InternetRestoredRestartRequired?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    
                    // If no cache and started with no internet, do normal online validation
                    await PerformLicenseCheckAsync();
                }
            }
        }

        /// <summary>
        /// Example: an entry written 23 hours ago returns true. One written 25 hours ago is logged,
        /// deleted and returns false. An unreadable or malformed file returns false without being
        /// deleted.
        /// </summary>
        private async Task<bool> IsLicenseCachedAndValidAsync()
        {
            try
            {
                if (!File.Exists(_licenseCacheFilePath))
                {
                    return false;
                }

                var cacheJson = await File.ReadAllTextAsync(_licenseCacheFilePath);
                var cacheEntry = JsonConvert.DeserializeObject<LicenseCacheEntry>(cacheJson);

                if (cacheEntry == null || !cacheEntry.IsValid)
                {
                    return false;
                }

                var age = DateTime.UtcNow - cacheEntry.CachedAt;
                if (age < TimeSpan.FromHours(CacheValidityHours))
                {
                    return true;
                }

                _logger.LogInformation("Cached license expired (age {Hours}h)", age.TotalHours);
                TryDeleteCache();
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read license cache");
                return false;
            }
        }

        /// <summary>
        /// Posts {"SimulatorId": id} and reads the "valid" field. A null body or a missing field
        /// gives false. Exceptions are logged and rethrown so PerformLicenseCheckAsync can classify
        /// them.
        /// </summary>
        private async Task<bool> ValidateLicenseBySpaceIdAsync(string simulatorId)
        {
            try
            {
                // Build the full URL by combining API_URL with the licenses endpoint
                var apiUrl = _configuration["API_URL"]?.TrimEnd('/') ?? "https://api.lockscreen-licensing.example";
                var endpoint = $"{apiUrl}/api/licenses/check";

                var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                var payload = JsonConvert.SerializeObject(new { SimulatorId = simulatorId });
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

                _logger.LogDebug("Sending license validation request to {Endpoint} for SimulatorId {SimulatorId}", endpoint, simulatorId);
                var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
                var responseBody = await response.Content.ReadAsStringAsync();
                _logger.LogDebug("License validation response received: {Body}", responseBody);

                var apiResponse = JsonConvert.DeserializeObject<LicenseResponse>(responseBody);
                var isValid = apiResponse?.IsValid == true;
                _logger.LogInformation("License validation result: {IsValid}", isValid);
                return isValid;
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "HTTP error during license validation");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during license validation");
                throw;
            }
        }

        /// <summary>
        /// Shape of the cache file: a flag plus the UTC time of the check that produced it.
        /// </summary>
        private class LicenseCacheEntry
        {
            [JsonProperty("isValid")]
            public bool IsValid { get; set; }

            [JsonProperty("cachedAt")]
            public DateTime CachedAt { get; set; }
        }

        /// <summary>
        /// Overwrites the whole file. A failed write is logged and swallowed, leaving any previous
        /// file in place.
        /// </summary>
        private async Task CacheLicenseResultAsync(bool isValid)
        {
            try
            {
                var cacheEntry = new LicenseCacheEntry
                {
                    IsValid = isValid,
                    CachedAt = DateTime.UtcNow
                };

                var cacheJson = JsonConvert.SerializeObject(cacheEntry);
                await File.WriteAllTextAsync(_licenseCacheFilePath, cacheJson);
                
                _logger.LogDebug("License result cached: {IsValid} at {Time}", isValid, cacheEntry.CachedAt);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to cache license result");
            }
        }

        /// <summary>
        /// Missing files and delete failures are both tolerated, so callers can invoke this on any
        /// path.
        /// </summary>
        private void TryDeleteCache()
        {
            try
            {
                if (File.Exists(_licenseCacheFilePath))
                {
                    File.Delete(_licenseCacheFilePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to delete license cache file");
            }
        }

        /// <summary>
        /// Uses local time. Example: at 09:30 the result is 30 minutes; at 10:00 exactly or at
        /// 15:00 the target moves to tomorrow's 10:00, giving 24 hours and 19 hours.
        /// </summary>
        private double GetIntervalToNextCheck()
        {
            var now = DateTime.Now;
            var nextCheck = DateTime.Today.AddHours(DailyCheckHour);
            
            if (nextCheck <= now)
            {
                nextCheck = nextCheck.AddDays(1);
            }
            
            return (nextCheck - now).TotalMilliseconds;
        }

        /// <summary>
        /// Any previous retry timer is stopped before the disposal check, so even a call after
        /// Dispose leaves no retry timer behind.
        /// </summary>
        private void ScheduleRetry()
        {
            StopRetryTimer();

            if (_disposed)
            {
                return;
            }

            _retryTimer = new Timer();
            _retryTimer.Elapsed += async (sender, e) => await OnRetryTimerElapsed();
            // 5 minutes, that is 300,000 ms, as a single shot.
            _retryTimer.Interval = TimeSpan.FromMinutes(RetryIntervalMinutes).TotalMilliseconds;
            _retryTimer.AutoReset = false;
            _retryTimer.Start();
            
            _logger.LogInformation("License check retry scheduled. Will retry in {Minutes} minutes", RetryIntervalMinutes);
        }

        private void StopRetryTimer()
        {
            _retryTimer?.Stop();
            _retryTimer?.Dispose();
            _retryTimer = null;
        }

        /// <summary>
        /// The timer is cleared before the check, so a check that schedules another retry is not
        /// undone by this cleanup.
        /// </summary>
        private async Task OnRetryTimerElapsed()
        {
            _logger.LogInformation("Retry timer elapsed. Attempting license check again.");
            StopRetryTimer();
            await PerformLicenseCheckAsync();
        }

        /// <summary>
        /// The next day is scheduled whatever the outcome of this check, unless the service has
        /// been disposed.
        /// </summary>
        private async Task OnDailyTimerElapsed()
        {
            await PerformLicenseCheckAsync();

            // Reschedule for next day if not disposed
            if (!_disposed)
            {
                await StartDailyLicenseCheckAsync();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unsubscribing from the static NetworkChange event is what lets the instance be
        /// collected. _disposed is set last, and timer handlers check it, so a tick already running
        /// sees it on its next test. The injected HttpClient is not disposed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                // Unsubscribe from network events
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                
                StopLicenseCheck();
                StopRetryTimer();
                StopNetworkWaitTimer();
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Maps the server's "valid" JSON field, which is the only field read from the check response.
    /// </summary>
    public class LicenseResponse
    {
        [JsonProperty("valid")]
        public bool IsValid { get; set; }
    }
}
