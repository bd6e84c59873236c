/*
 * Drives a thank-you screen that shows a clock, a rotating header text, the simulator name and a
 * logo, and that ends after a configured number of minutes by showing the main window and turning
 * the projector off. The constructor subscribes to settings, booking and SignalR events, starts
 * two dispatcher timers and starts the asynchronous loading of the displayed data without awaiting
 * it. The screen is dismissed early by an unlock command, by a recent or future booking once a
 * 10-second grace period has passed, or by the pause code. Closing only raises
 * WindowCloseRequested, so the view that listens to it does the actual closing. Dispose removes
 * the event subscriptions and stops both timers.
 */
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using WpfLockscreen.Configuration;
using WpfLockscreen.Models;
using WpfLockscreen.Models.Events;
using WpfLockscreen.Services.Interfaces;
using Application = System.Windows.Application;

namespace WpfLockscreen.ViewModels;

public partial class ThanksWindowViewModel : ObservableObject, IDisposable
{
    private readonly IWindowManager _windowManager;
    private readonly IConfigurationService _configurationService;
    private readonly ITimerService _timerService;
    private readonly ILogger<ThanksWindowViewModel> _logger;
    private readonly IProjectorController _projectorController;
    private readonly IAppSettingsService _appSettingsService;
    private readonly IAdvertisementService _advertisementService;
    private readonly IBookingService _bookingService;
    private readonly ISignalRService _signalRService;
    /// <summary>
    /// Holds the pause and settings codes that the two commands compare entered text against.
    /// </summary>
    private readonly SecurityCodes _securityCodes;
    /// <summary>
    /// Fires once after ThanksWindowMinutes and triggers the hand-back to the main window; it is
    /// set to null by Dispose, so later calls through ?. do nothing.
    /// </summary>
    private DispatcherTimer? _autoCloseTimer;
    private DispatcherTimer? _timeUpdateTimer;
    /// <summary>
    /// Minutes before auto-close, kept so settings updates can tell whether the value actually
    /// changed.
    /// </summary>
    private int _showWindowTime;
    private readonly DateTime _windowCreatedAt; // Track when window was created to ignore stale booking changes
    
    // Grace period in seconds - ignore booking changes during this time after window creation
    // This prevents immediate responses to stale SignalR booking state
    private static readonly TimeSpan BookingChangeGracePeriod = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The generated CurrentTime property starts from local time in 24-hour form, and
    /// InitializeAsync replaces it with the display-time-zone value in the configured format.
    /// </summary>
    [ObservableProperty]
    private string currentTime = DateTime.Now.ToString("HH:mm");

    [ObservableProperty]
    private string simulatorName = string.Empty;

    [ObservableProperty]
    private BitmapImage? currentLogo;

    public event EventHandler? WindowCloseRequested;
    public event EventHandler? ShowSettingsRequested;

    [ObservableProperty]
    private string thanksHeaderText = string.Empty;

    private bool _use24HourClock = true; // default
    /// <summary>
    /// Static, so the index is shared by every instance and each new thanks window shows the next
    /// text in the list.
    /// </summary>
    private static int _rotationIndex = 0;

    public ThanksWindowViewModel(
        IWindowManager windowManager,
        IConfigurationService configurationService,
        ITimerService timerService,
        ILogger<ThanksWindowViewModel> logger,
        IProjectorController projectorController,
        IAppSettingsService appSettingsService,
        IAdvertisementService advertisementService,
        IBookingService bookingService,
        ISignalRService signalRService,
        SecurityCodes securityCodes)
    {
        _windowManager = windowManager;
        _configurationService = configurationService;
        _timerService = timerService;
        _logger = logger;
        _projectorController = projectorController;
        // Only these four services are null-checked, because the constructor subscribes to their
        // events immediately.
        _appSettingsService = appSettingsService ?? throw new ArgumentNullException(nameof(appSettingsService));
        _advertisementService = advertisementService ?? throw new ArgumentNullException(nameof(advertisementService));
        _bookingService = bookingService ?? throw new ArgumentNullException(nameof(bookingService));
        _signalRService = signalRService ?? throw new ArgumentNullException(nameof(signalRService));
        _securityCodes = securityCodes;

        _windowCreatedAt = DateTime.UtcNow; // Record creation time for booking change detection

        // Subscribe to settings updates for live reload
        _appSettingsService.SettingsUpdated += OnSettingsUpdated;

        // Subscribe to booking changes - close ThanksWindow when new booking detected
        _bookingService.BookingChanged += OnBookingChanged;

        // Subscribe to SignalR commands - handle unlock commands while ThanksWindow is shown
        _signalRService.OnCommandReceived += OnSignalRCommandReceived;

        // DispatcherTimer ticks on the dispatcher of the thread that creates it, so the
        // constructor is expected to run on the UI thread.
        InitializeTimers();
        // Fire-and-forget: InitializeAsync catches and logs its own exceptions, so none reach the
        // constructor.
        _ = InitializeAsync();

        _logger.LogInformation("ThanksWindow initialized at {CreatedAt:HH:mm:ss} and shown", _windowCreatedAt.ToLocalTime());
    }

    /// <summary>
    /// Runs on every settings change, including one where the duration is unchanged; in that case
    /// only the clock format is refreshed.
    /// </summary>
    private void OnSettingsUpdated(object? sender, AppSettings settings)
    {
        var newThanksWindowMinutes = settings.ThanksWindowMinutes;
        
        // Update thanks window timer if settings changed
        if (_showWindowTime != newThanksWindowMinutes)
        {
            _logger.LogInformation("Thanks window duration updated: {OldValue} min → {NewValue} min", 
                _showWindowTime, newThanksWindowMinutes);
            
            _showWindowTime = newThanksWindowMinutes;
            
            // Restart auto-close timer with new interval
            if (_autoCloseTimer != null)
            {
                // Stopping and starting restarts the countdown from now rather than keeping
                // elapsed time. For example, if 3 of 5 minutes have passed and the value becomes
                // 10, the window closes 10 minutes after the update.
                _autoCloseTimer.Stop();
                _autoCloseTimer.Interval = TimeSpan.FromMinutes(_showWindowTime);
                _autoCloseTimer.Start();
            }
        }
        
        // Update clock format from settings
        _use24HourClock = settings.Use24HourClock;
    }

    /// <summary>
    /// Commands are matched case-insensitively against four unlock names, and every other command
    /// is ignored here.
    /// </summary>
    private void OnSignalRCommandReceived(string command, object? data)
    {
        try
        {
            // Any unlock command from the webapp should close ThanksWindow when it's displayed
            var shouldClose = command.Equals("UnlockForOneHour", StringComparison.OrdinalIgnoreCase) || 
                             command.Equals("UnlockForMinutes", StringComparison.OrdinalIgnoreCase) || 
                             command.Equals("Unlock", StringComparison.OrdinalIgnoreCase) || 
                             command.Equals("UnlockScreen", StringComparison.OrdinalIgnoreCase);
            
            if (shouldClose)
            {
                _logger.LogInformation("Unlock command '{Command}' received from webapp while ThanksWindow is shown. Closing ThanksWindow.", command);
                
                // Invoke marshals onto the UI thread and blocks the SignalR thread until the timer
                // is stopped and the close is raised. Stopping first keeps the auto-close tick
                // from later showing the main window again.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _autoCloseTimer?.Stop();

                    // Hide MainWindow if it's visible
                    _windowManager.HideMainWindow("OnSignalRCommandReceived");
                    
                    // Close ThanksWindow
                    CloseWindow();
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling SignalR command '{Command}' in ThanksWindow", command);
        }
    }

    /// <summary>
    /// Async void event handler, so the try/catch is the only thing keeping an exception from
    /// escaping to the dispatcher.
    /// </summary>
    private async void OnBookingChanged(object? sender, BookingChangedEventArgs e)
    {
        try
        {
            var timeSinceCreation = DateTime.UtcNow - _windowCreatedAt;
            
            // For example, an event arriving 8 seconds after creation is dropped, while one
            // arriving at 12 seconds is checked against the current booking.
            if (timeSinceCreation < BookingChangeGracePeriod)
            {
                _logger.LogDebug("ThanksWindow ignoring BookingChanged event - still in grace period ({ElapsedSeconds:F1}s < {GracePeriodSeconds}s)",
                    timeSinceCreation.TotalSeconds, BookingChangeGracePeriod.TotalSeconds);
                return;
            }
            
            // Get the latest booking and check it
            var booking = await _bookingService.GetCurrentBookingAsync();

            if (booking != null)
            {
                // Only close thanks window if booking started AFTER ThanksWindow was created
                // This prevents closing immediately if booking data is slightly stale
                var startedAfterWindowCreated = booking.StartTime >= _windowCreatedAt.AddMinutes(-1); // Allow 1 minute buffer
                // StartTime is compared against UTC values. For example, with the window created
                // at 12:00 UTC, a start of 11:59:30 passes the one-minute buffer, while 11:58 is
                // ignored unless it is still in the future.
                var isFutureBooking = booking.StartTime > DateTime.UtcNow;

                if (startedAfterWindowCreated || isFutureBooking)
                {
                    _logger.LogInformation("NEW booking detected while ThanksWindow is shown. Booking: {BookingId} by {FullName}, StartTime: {StartTime}, WindowCreatedAt: {WindowCreatedAt}. Closing ThanksWindow.",
                        booking.Id, booking.FullName, booking.StartTime.ToLocalTime(), _windowCreatedAt.ToLocalTime());

                    // Must run on UI thread since we're closing a window
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _autoCloseTimer?.Stop();
                        
                        // Hide MainWindow via IWindowManager
                        _windowManager.HideMainWindow("OnBookingChanged");
                        
                        // Close ThanksWindow
                        CloseWindow();
                    });
                }
                else
                {
                    _logger.LogDebug("ThanksWindow ignoring booking that started before window creation. Booking: {BookingId}, StartTime: {StartTime}, WindowCreatedAt: {WindowCreatedAt} - likely stale data",
                        booking.Id, booking.StartTime.ToLocalTime(), _windowCreatedAt.ToLocalTime());
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling booking change in ThanksWindow");
        }
    }

    /// <summary>
    /// Reads the duration from the current app settings; a value of zero gives a zero interval.
    /// </summary>
    private void InitializeTimers()
    {
        // AppSettings is the source of truth
        _showWindowTime = _appSettingsService.CurrentSettings.ThanksWindowMinutes;
        _logger.LogDebug("Thanks window will auto-close after {Minutes} minutes", _showWindowTime);

        _autoCloseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(_showWindowTime)
        };
        _autoCloseTimer.Tick += OnAutoCloseTimer_Tick;
        _autoCloseTimer.Start();

        // One-second ticks keep the shown minute at most a second behind the real one.
        _timeUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timeUpdateTimer.Tick += OnTimeUpdateTimer_Tick;
        _timeUpdateTimer.Start();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Initialize clock format from settings
            _use24HourClock = _appSettingsService.CurrentSettings.Use24HourClock;
            var timeFormat = _use24HourClock ? "HH:mm" : "h:mm tt";
            // For example, 15:05 in the display time zone shows as "15:05" in 24-hour mode and as
            // "3:05 PM" otherwise.
            CurrentTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _configurationService.DisplayTimeZone).ToString(timeFormat);
            
            // Get next thank you text from settings
            var thanksTexts = _appSettingsService.CurrentSettings.ThanksWindowText;
            if (thanksTexts != null && thanksTexts.Count > 0)
            {
                // For example, with three texts and an index of 4, the modulo selects the second
                // text and the index becomes 5.
                ThanksHeaderText = thanksTexts[_rotationIndex % thanksTexts.Count];
                _rotationIndex++;
            }
            else
            {
                // Fallback
                ThanksHeaderText = Application.Current.Resources["ThankYouForPlaying"] as string
                    ?? "Thanks for playing with us!";
            }

            // Hide main window if it's showing
            _windowManager.HideMainWindow("InitializeAsync");

            // Update simulator config when thank you window shows
            await _configurationService.UpdateSimulatorConfigAsync();

            // Get updated simulator name
            SimulatorName = _configurationService.SimulatorName;

            // Any exception in the steps above skips the remaining ones, so an early failure
            // leaves the name and logo at their defaults.
            CurrentLogo = await _advertisementService.GetCurrentLogoAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize ThanksWindow");
        }
    }


    private void OnTimeUpdateTimer_Tick(object? sender, EventArgs e)
    {
        var timeFormat = _use24HourClock ? "HH:mm" : "h:mm tt";
        CurrentTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _configurationService.DisplayTimeZone).ToString(timeFormat);
    }

    private async void OnAutoCloseTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped first so that a DispatcherTimer does not tick again while the async work below
        // is still running.
        _autoCloseTimer?.Stop();
        _logger.LogInformation("ThanksWindow timer expired. Showing MainWindow and turning off projector");

        try
        {
            // Close ThanksWindow and show MainWindow
            CloseWindow();
            _windowManager.ShowMainWindow("OnAutoCloseTimer_Tick");

            // The projector is turned off only after the window switch; if closing or showing
            // throws, this step is skipped.
            await _projectorController.TurnOffAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during ThanksWindow auto-close transition");
            // Recovery attempt
            try
            {
                // Runs after any failure in the sequence, so ShowMainWindow can be called a second
                // time when it succeeded before the projector call failed.
                _windowManager.ShowMainWindow("OnAutoCloseTimer_Tick");
            }
            catch (Exception recoveryEx)
            {
                _logger.LogError(recoveryEx, "Failed to show MainWindow during error recovery");
            }
        }
    }

    [RelayCommand]
    public async Task HandlePauseApplicationAsync(string code)
    {
        // A wrong code does nothing and logs nothing.
        if (code == _securityCodes.PauseCode)
        {
            _logger.LogInformation("Correct code entered. Pausing application");
            CloseWindow();
            // The window closes first, then this awaits the whole 30-minute pause, so the
            // command's task stays running for that long.
            await PauseApplicationAsync();
        }
    }

    [RelayCommand]
    public async Task HandleShowSettingsAsync(string code)
    {
        if (code == _securityCodes.SettingsCode)
        {
            _logger.LogInformation("Settings code entered. Will show settings");

            var settingsUpdater = new SetingsUpdater();
            // Modal dialog that returns true only when the settings were saved; false or null
            // counts as cancelled.
            var result = settingsUpdater.ShowDialog();

            if (result == true)
            {
                _logger.LogInformation("Settings were saved, refreshing configuration");
                await _configurationService.UpdateSimulatorConfigAsync();
                SimulatorName = _configurationService.SimulatorName;
            }
            else
            {
                _logger.LogInformation("Settings dialog was cancelled or closed without saving");
            }
        }
    }

    private async Task PauseApplicationAsync()
    {
        try
        {
            // All timers stop and all windows close before the wait, and the clock, booking-update
            // and booking-check timers are restarted afterwards in that order before the main
            // window returns.
            _timerService.StopAllTimers();
            _windowManager.CloseAllWindows();

            _logger.LogInformation("Application paused for 30 minutes");
            await Task.Delay(TimeSpan.FromMinutes(30));
            
            // Start all timers after 30 minutes pause
            _timerService.StartClockTimer();
            _timerService.StartBookingUpdateTimer();
            _timerService.StartBookingCheckTimer();

            _windowManager.ShowMainWindow("PauseApplicationAsync");
            _logger.LogInformation("Pause period completed. Application resumed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during application pause");
        }
    }

    private void CloseWindow()
    {
        // Raises the event only and stops no timer, so callers that must prevent a later
        // auto-close stop _autoCloseTimer themselves.
        WindowCloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public void RequestClose()
    {
        // Stops the countdown so a window closed from outside cannot later trigger the main-window
        // and projector transition.
        _autoCloseTimer?.Stop();
        CloseWindow();
    }

    public void Dispose()
    {
        // Unsubscribe from events
        if (_appSettingsService != null)
        {
            _appSettingsService.SettingsUpdated -= OnSettingsUpdated;
        }

        if (_bookingService != null)
        {
            _bookingService.BookingChanged -= OnBookingChanged;
        }

        if (_signalRService != null)
        {
            _signalRService.OnCommandReceived -= OnSignalRCommandReceived;
        }

        if (_autoCloseTimer != null)
        {
            _autoCloseTimer.Stop();
            // Detaching the tick handlers and nulling the fields also makes later ?. calls on the
            // timers no-ops.
            _autoCloseTimer.Tick -= OnAutoCloseTimer_Tick;
            _autoCloseTimer = null;
        }

        if (_timeUpdateTimer != null)
        {
            _timeUpdateTimer.Stop();
            _timeUpdateTimer.Tick -= OnTimeUpdateTimer_Tick;
            _timeUpdateTimer = null;
        }
    }
}
