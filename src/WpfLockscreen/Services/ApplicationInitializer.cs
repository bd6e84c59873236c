using System.IO;
using Microsoft.Extensions.Logging;
using WpfLockscreen.Configuration;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services
{
    /// <summary>
    /// Orchestrates application initialization including data loading and timer startup.
    /// </summary>
    public class ApplicationInitializer : IApplicationInitializer, IDisposable
    {
        private readonly IApiService _apiService;
        private readonly IDataService _dataService;
        private readonly IScheduledTaskService _scheduledTaskService;
        private readonly IConfigurationService _configService;
        private readonly IBookingService _bookingService;
        private readonly ITimerService _timerService;
        private readonly ILogger<ApplicationInitializer> _logger;
        private readonly AppPaths _appPaths;

        /// <summary>
        /// True when the initial API data load completed fully.
        /// When false, the monitor below will keep trying to reload data as
        /// soon as internet is restored, so the application does not stay in
        /// a half-initialized state just because startup happened
        /// without network connectivity.
        /// </summary>
        private bool _initialDataLoadSucceeded;

        /// <summary>Cancellation source for the background connectivity monitor.</summary>
        private CancellationTokenSource? _connectivityCts;

        /// <summary>Task running the background connectivity monitor, or null when not started.</summary>
        private Task? _connectivityMonitorTask;

        /// <summary>Interval at which the connectivity monitor checks for internet restoration.</summary>
        private static readonly TimeSpan s_connectivityCheckInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Raised when the connectivity monitor successfully reloads data after
        /// internet connectivity is restored.
        /// Subscribers should re-apply settings and media
        /// so the UI reflects the data fetched after connectivity was restored.
        /// </summary>
        public event EventHandler? ConnectivityRestored;

        public ApplicationInitializer(
            IApiService apiService,
            IDataService dataService,
            IScheduledTaskService scheduledTaskService,
            IConfigurationService configService,
            IBookingService bookingService,
            ITimerService timerService,
            ILogger<ApplicationInitializer> logger,
            AppPaths appPaths)
        {
            _apiService = apiService;
            _dataService = dataService;
            _scheduledTaskService = scheduledTaskService;
            _configService = configService;
            _bookingService = bookingService;
            _timerService = timerService;
            _logger = logger;
            _appPaths = appPaths;
        }

        public async Task InitializeAsync()
        {
            try
            {
                _logger.LogInformation("Starting application initialization");

                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                var bookingsFilePath = Path.Combine(baseDirectory, "bookings", "bookings.json");
                var simulatorsFilePath = Path.Combine(baseDirectory, "bookings", "Simulators.json");

                // Ensure directories exist before file operations
                await _dataService.EnsureDirectoryExistsAsync(bookingsFilePath);
                await _dataService.EnsureDirectoryExistsAsync(simulatorsFilePath);

                // Data-load strategy with offline fallback:
                //  1. Try to load all core data from the API right away.
                //  2. If that fails (no internet / API error), existing local
                //     files are left untouched and the timers start anyway, so
                //     the app keeps working from local booking data.
                //  3. A background connectivity monitor then retries a full
                //     data reload once internet is back and raises
                //     ConnectivityRestored so the UI layer can refresh.
                _initialDataLoadSucceeded = await TryLoadAllDataFromApiAsync(bookingsFilePath, simulatorsFilePath);

                // Always start the application timers, regardless of API connection status.
                // This ensures the application continues working based on local booking data.
                _timerService.StartClockTimer();
                _timerService.StartBookingUpdateTimer();
                _timerService.StartBookingCheckTimer();

                if (_initialDataLoadSucceeded)
                {
                    _logger.LogInformation("✅ Application initialization completed successfully");
                }
                else
                {
                    _logger.LogWarning(
                        "⚠️ Application initialization completed with missing data (no internet). " +
                        "Starting connectivity monitor to retry when internet is available.");

                    // Start the background monitor so the app completes its data
                    // load the moment internet is restored.
                    StartConnectivityMonitor();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Critical failure during application initialization");

                // Defensive: make sure timers start even if the load sequence threw.
                try
                {
                    _timerService.StartClockTimer();
                    _timerService.StartBookingUpdateTimer();
                    _timerService.StartBookingCheckTimer();
                }
                catch (Exception timerEx)
                {
                    _logger.LogError(timerEx, "Failed to start timers after initialization failure");
                }

                // Still start the connectivity monitor so the app can self-heal
                // if internet becomes available.
                StartConnectivityMonitor();
            }
        }

        /// <summary>
        /// Tries to load the core data (simulator configuration, bookings,
        /// simulator registrations) from the API. Returns true if all steps
        /// succeeded and the API is authenticated, false otherwise (e.g. no internet).
        ///
        /// This method never deletes or modifies any existing local file on
        /// failure - it only writes on successful API fetches.
        /// </summary>
        private async Task<bool> TryLoadAllDataFromApiAsync(string bookingsFilePath, string simulatorsFilePath)
        {
            bool allSucceeded = true;

            // Ensure simulators file exists (fetch it from the API if missing).
            try
            {
                await EnsureSimulatorsFileExistsAsync(simulatorsFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to ensure simulators file exists");
                allSucceeded = false;
            }

            // Update simulator configuration (device registration) from API.
            try
            {
                await _configService.UpdateSimulatorConfigAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to update simulator configuration");
                allSucceeded = false;
            }

            // Fetch and save bookings from API.
            try
            {
                await FetchAndSaveBookingsAsync(bookingsFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch and save initial bookings (will retry when internet is available)");
                allSucceeded = false;
            }

            if (!_apiService.IsAuthenticated)
            {
                _logger.LogWarning("API authentication was not successful - data may be from cache");
                allSucceeded = false;
            }

            return allSucceeded;
        }

        /// <summary>
        /// Starts the background connectivity monitor unless it is already running.
        /// </summary>
        private void StartConnectivityMonitor()
        {
            // If a monitor is already running, do not start another one.
            if (_connectivityMonitorTask != null)
            {
                _logger.LogDebug("Connectivity monitor already running");
                return;
            }

            _connectivityCts = new CancellationTokenSource();
            var token = _connectivityCts.Token;

            _connectivityMonitorTask = Task.Run(() => ConnectivityMonitorLoopAsync(token), token);

            _logger.LogInformation(
                "🔄 Connectivity monitor started - checking every {Interval}s",
                s_connectivityCheckInterval.TotalSeconds);
        }

        /// <summary>
        /// Background loop that polls internet connectivity and, when connection
        /// is restored (and we haven't successfully loaded all core data yet),
        /// performs a full data reload and raises <see cref="ConnectivityRestored"/>.
        ///
        /// The loop exits once the data load has succeeded or when the
        /// cancellation token is triggered.
        /// </summary>
        private async Task ConnectivityMonitorLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && !_initialDataLoadSucceeded)
            {
                try
                {
                    await Task.Delay(s_connectivityCheckInterval, cancellationToken).ConfigureAwait(false);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    if (!_apiService.IsInternetAvailable())
                    {
                        _logger.LogDebug("Connectivity monitor: Internet still unavailable");
                        continue;
                    }

                    _logger.LogInformation(
                        "🌐 Connectivity monitor: Internet is now available! Attempting full data reload...");

                    // Ensure authentication before retrying data load.
                    if (!await _apiService.LoginAsync().ConfigureAwait(false))
                    {
                        _logger.LogWarning(
                            "Connectivity monitor: Authentication failed, will retry next cycle");
                        continue;
                    }

                    var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    var bookingsFilePath = Path.Combine(baseDirectory, "bookings", "bookings.json");
                    var simulatorsFilePath = Path.Combine(baseDirectory, "bookings", "Simulators.json");

                    var reloadSucceeded = await TryLoadAllDataFromApiAsync(
                        bookingsFilePath,
                        simulatorsFilePath).ConfigureAwait(false);

                    _initialDataLoadSucceeded = reloadSucceeded;

                    if (reloadSucceeded)
                    {
                        _logger.LogInformation(
                            "✅ Connectivity restored! Full data reload completed successfully. " +
                            "Notifying subscribers to refresh media and settings.");

                        // Refresh simulator configuration now that we have fresh data
                        try
                        {
                            await _configService.RefreshSimulatorDataFromApiAsync().ConfigureAwait(false);
                        }
                        catch (Exception refreshEx)
                        {
                            _logger.LogWarning(
                                refreshEx,
                                "Failed to refresh simulator data during connectivity recovery");
                        }

                        // Raise event so the UI layer can re-apply
                        // settings, media and UI state with the freshly fetched data.
                        ConnectivityRestored?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Connectivity monitor: Data reload partially failed, will retry next cycle");
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogDebug("Connectivity monitor cancelled");
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Connectivity monitor encountered an error, will retry next cycle");
                }
            }

            _logger.LogInformation("🔄 Connectivity monitor stopped");
        }

        private async Task EnsureSimulatorsFileExistsAsync(string simulatorsFilePath)
        {
            if (!await _dataService.FileExistsAsync(simulatorsFilePath))
            {
                _logger.LogInformation("Simulators file not found, fetching from API...");
                await RefreshSimulatorsAsync(simulatorsFilePath);
            }
            else
            {
                _logger.LogInformation("Simulators file exists");
            }
        }

        private async Task RefreshSimulatorsAsync(string simulatorsFilePath)
        {
            try
            {
                _logger.LogInformation("Refreshing simulators from API...");

                var simulatorsResponse = await _apiService.FetchSimulatorsAsync();
                if (simulatorsResponse != null)
                {
                    await _dataService.SaveSimulatorsAsync(simulatorsResponse, simulatorsFilePath);
                    await _configService.UpdateSimulatorConfigAsync();
                    _logger.LogInformation("Simulators refreshed successfully");
                }
                else
                {
                    throw new InvalidOperationException("No simulators received from the API");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to refresh simulators");
                throw;
            }
        }

        private async Task FetchAndSaveBookingsAsync(string bookingsFilePath)
        {
            _logger.LogInformation("Fetching initial bookings from API (initialization)");

            // isInitializationFetch: true - ignores local bookings.json when determining date range.
            var bookings = await _apiService.FetchBookingsAsync(isInitializationFetch: true);
            await _dataService.SaveBookingsAsync(bookings, bookingsFilePath);

            _logger.LogInformation("Initial bookings fetched and saved successfully");
        }

        public void Dispose()
        {
            try
            {
                _connectivityCts?.Cancel();
                _connectivityCts?.Dispose();
                _connectivityCts = null;
                _connectivityMonitorTask = null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error during ApplicationInitializer disposal");
            }
        }
    }
}
