/*
 * Shows on-screen notification windows from two sources and raises a shared WarningTriggered event
 * for each of them. A repeating timer compares the clock with the time-based warnings in the
 * current app settings, filtered by the configured facility and simulator, and fires each trigger
 * time at most once per day inside its one-minute window. Direct messages pushed by the SignalR
 * service are deduplicated by message ID, given a full media URL when they carry media, and shown
 * the same way. Windows are created through the WPF dispatcher, timed checks begin only after
 * Start, and direct messages are handled from construction until Dispose.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.Views;
using WpfLockscreen.ViewModels;

namespace WpfLockscreen.Services
{
    public class WarningService : IWarningService, IDisposable
    {
        private readonly System.Timers.Timer _checkTimer;
        private readonly IAppSettingsService _appSettingsService;
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;
        private readonly ILogger<WarningService> _logger;
        private readonly ISignalRService _signalRService;
        private readonly IApiService _apiService;

        /// <summary>
        /// Keys of the form "&lt;TriggerTime&gt;_&lt;yyyyMMdd&gt;" for warnings already fired;
        /// because a key holds only the trigger time and the date, two warnings with the same
        /// trigger time share a key and only the first one reached in the list is shown that day.
        /// </summary>
        private readonly HashSet<string> _triggeredWarnings;
        private readonly object _directMessageLock = new();
        /// <summary>
        /// Message IDs of direct messages already accepted, guarded by _directMessageLock so that
        /// concurrent deliveries of one ID let only one through; entries are never removed, so an
        /// ID stays ignored for the life of the service.
        /// </summary>
        private readonly HashSet<int> _shownDirectMessageIds = new();
        public event EventHandler<TimeBasedWarning>? WarningTriggered;

        public WarningService(
            IAppSettingsService appSettingsService,
            IServiceProvider serviceProvider,
            IConfiguration configuration,
            ILogger<WarningService> logger,
            ISignalRService signalRService,
            IApiService apiService)
        {
            _appSettingsService = appSettingsService;
            _serviceProvider = serviceProvider;
            _configuration = configuration;
            _logger = logger;
            _signalRService = signalRService;
            _apiService = apiService;
            _triggeredWarnings = new HashSet<string>();

            // A 30-second interval is half the one-minute trigger window checked in
            // CheckForWarnings, so at least one tick lands inside each window while the timer
            // runs.
            _checkTimer = new System.Timers.Timer(30000); // 30 seconds
            _checkTimer.Elapsed += CheckForWarnings;

            // Subscribe to direct messages
            _signalRService.OnDirectMessageReceived += OnDirectMessageReceived;

            _logger.LogInformation("WarningService initialized with hierarchical targeting support and SignalR direct messaging");
        }

        public void Start()
        {
            _checkTimer.Start();

            _logger.LogInformation("WarningService started - monitoring for custom warnings");
        }

        public void Stop()
        {
            _checkTimer.Stop();

            _logger.LogInformation("WarningService stopped");
        }

        /// <summary>
        /// Runs on a thread-pool thread for each timer tick; any exception is logged and swallowed
        /// so later ticks still run.
        /// </summary>
        private void CheckForWarnings(object? sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                TimeSpan currentTime = DateTime.Now.TimeOfDay;
                var settings = _appSettingsService.CurrentSettings;

                _logger.LogDebug("Checking for warnings at {CurrentTime}", DateTime.Now.ToString("HH:mm:ss"));

                // With no warnings configured the method returns early, which also skips the
                // midnight cleanup below.
                if (settings.TimeBasedWarnings == null || !settings.TimeBasedWarnings.Any())
                {
                    _logger.LogDebug("No warnings configured in settings");
                    return;
                }

                _logger.LogDebug("Found {Count} configured warnings to check", settings.TimeBasedWarnings.Count);

                foreach (TimeBasedWarning warning in settings.TimeBasedWarnings)
                {
                    // Warnings not targeted at this machine's FacilityId and SimulatorId
                    // configuration values are skipped before any key is built, so they never
                    // enter _triggeredWarnings.
                    if (!warning.ShouldShowOn(_configuration["FacilityId"], _configuration["SimulatorId"]))
                        continue;

                    TimeSpan triggerTime = warning.GetTriggerTimeSpan();
                    string warningKey = $"{warning.TriggerTime}_{DateTime.Today:yyyyMMdd}";

                    _logger.LogDebug("Checking warning: {TriggerTime} | Current: {CurrentTime} | Already triggered: {Triggered}",
                        warning.TriggerTime, currentTime.ToString("hh\\:mm"), _triggeredWarnings.Contains(warningKey));

                    if (_triggeredWarnings.Contains(warningKey))
                        continue;

                    // The window is the first minute from the trigger time: a trigger of 08:15
                    // matches from 08:15:00 up to but not including 08:16:00. Two ticks can land
                    // in it, and the key added by the first makes the second skip it; a warning
                    // whose window has already passed when a tick runs, such as after a late
                    // start, is not shown that day.
                    if (currentTime >= triggerTime && currentTime < triggerTime.Add(TimeSpan.FromMinutes(1)))
                    {
                        _triggeredWarnings.Add(warningKey);

                        _logger.LogWarning("TRIGGERING WARNING at {TriggerTime}: {Message} (Priority: {Priority}, Action: {Action})",
                                          warning.TriggerTime, warning.Message, warning.Priority, warning.Action ?? "None");

                        // Invoke blocks the timer thread until the window has been shown on the UI
                        // thread; WarningTriggered is then raised back on the timer thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            ShowNotificationWindow(warning);
                        });

                        WarningTriggered?.Invoke(this, warning);
                    }
                }

                // During the first minute after midnight, keys dated any other day are dropped so
                // the set does not keep growing, while today's keys, including one fired at 00:00
                // in this tick, are kept.
                if (currentTime.Hours == 0 && currentTime.Minutes < 1)
                {
                    _triggeredWarnings.RemoveWhere(key => !key.EndsWith($"_{DateTime.Today:yyyyMMdd}"));
                    _logger.LogInformation("Reset triggered warnings for new day");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking for warnings");
            }
        }

        /// <summary>
        /// Failures here are only logged, so the warning still counts as triggered and
        /// WarningTriggered is still raised afterwards.
        /// </summary>
        private void ShowNotificationWindow(TimeBasedWarning warning)
        {
            try
            {
                var viewModel = _serviceProvider.GetRequiredService<NotificationWindowViewModel>();
                var window = new NotificationWindow(viewModel, _serviceProvider.GetRequiredService<ILogger<NotificationWindow>>(), _apiService);

                viewModel.Initialize(warning);
                _logger.LogInformation("ViewModel initialized - Message: '{Message}', Priority: '{Priority}'",
                    viewModel.Message, viewModel.Priority);

                _logger.LogInformation("Window created with ViewModel - showing now");

                window.Show();
                _logger.LogInformation("Notification window displayed for warning: {Message}", warning.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to show notification window");
            }
        }

        /// <summary>
        /// Runs the duplicate check, media URL resolution and window display in that order, then
        /// converts the message to a TimeBasedWarning and raises WarningTriggered on the calling
        /// thread rather than the UI thread.
        /// </summary>
        private void OnDirectMessageReceived(DirectMessage directMessage)
        {
            try
            {
                // Check for duplicates at the service layer
                lock (_directMessageLock)
                {
                    // The ID is marked as seen before the window is shown, so a message whose
                    // window fails to open still counts as delivered and later redeliveries of it
                    // are ignored.
                    if (_shownDirectMessageIds.Contains(directMessage.MessageId))
                    {
                        _logger.LogInformation("Ignoring duplicate direct message delivery - MessageId: {MessageId}",
                            directMessage.MessageId);
                        return;
                    }

                    // Mark as seen
                    _shownDirectMessageIds.Add(directMessage.MessageId);
                }

                _logger.LogInformation("Direct message received - MessageId: {MessageId}, Title: '{Title}', Priority: {Priority}, HasMedia: {HasMedia}",
                    directMessage.MessageId, directMessage.Title, directMessage.Priority, directMessage.HasMedia);

                // Get full media URL
                string? fullMediaUrl = null;
                // Only messages that report media get a URL, built by the message from the API
                // service's base URL; otherwise null reaches the view model.
                if (directMessage.HasMedia)
                {
                    var baseUrl = _apiService.GetBaseUrl();
                    fullMediaUrl = directMessage.GetFullMediaUrl(baseUrl);
                    _logger.LogInformation("Media URL: {MediaUrl}", fullMediaUrl);
                }

                // Show notification window on UI thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Create ViewModel and initialize it directly with DirectMessage
                        var viewModel = _serviceProvider.GetRequiredService<NotificationWindowViewModel>();
                        var window = new NotificationWindow(viewModel, _serviceProvider.GetRequiredService<ILogger<NotificationWindow>>(), _apiService);

                        viewModel.Initialize(directMessage, fullMediaUrl);

                        _logger.LogInformation("Direct message ViewModel initialized");
                        window.Show();
                        _logger.LogInformation("Direct message notification window displayed");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to show direct message notification window");
                    }
                });

                // Also trigger the warning event for any other listeners
                var warning = directMessage.ToTimeBasedWarning();
                WarningTriggered?.Invoke(this, warning);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling direct message");
            }
        }

        /// <summary>
        /// Unsubscribes from the SignalR event first so no further direct messages reach this
        /// instance, then stops and disposes the timer.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribe from SignalR events
            _signalRService.OnDirectMessageReceived -= OnDirectMessageReceived;

            _checkTimer?.Stop();
            _checkTimer?.Dispose();

            _logger.LogInformation("WarningService disposed");
        }
    }
}
