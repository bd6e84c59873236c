/*
 * Drives a countdown window shown near the end of a booking. A caller pushes the remaining time
 * through UpdateTimeRemaining, which sets the text and starts a one-second DispatcherTimer. Each
 * tick subtracts a second and switches from minutes to seconds at sixty seconds; at zero the timer
 * stops and expiry is handed to the window manager. The booking QR code is built once at
 * construction and can be toggled only when no booking follows, warnings from the warning service
 * are marshalled to the UI thread and hidden after their own duration, and closing is signalled
 * through WindowCloseRequested.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.ViewModels
{
    public partial class TimerWindowViewModel : ObservableObject, IDisposable
    {
        private readonly IBookingService _bookingService;
        private readonly IWindowManager _windowManager;
        private readonly IConfigurationService _configurationService;
        private readonly IQRCodeService _qrCodeService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger<TimerWindowViewModel> _logger;
        private readonly IWarningService _warningService;
        private readonly IAppSettingsService _appSettingsService;

        /// <summary>
        /// Created in InitializeTimer but not started there. UpdateTimeRemaining starts it,
        /// CloseTimerWindow stops it, and Dispose sets it to null, after which the null checks skip
        /// starting and stopping it.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Local countdown value, reduced by one second per tick; it is reset only when
        /// UpdateTimeRemaining is called again.
        /// </summary>
        private TimeSpan _timeRemaining;
        /// <summary>
        /// Decides the expiry path: when true, the window just closes with no ThanksWindow, and the
        /// QR code stays disabled.
        /// </summary>
        private bool _hasBookingAfter = false;
        /// <summary>
        /// Set by UpdateTimeRemaining, and used by Timer_Tick only to log the switch to the seconds
        /// format once.
        /// </summary>
        private bool _isInLastMinute = false;

        /// <summary>
        /// The toolkit's source generator turns each annotated field into a public property that
        /// raises change notifications, so code assigns the property (TimerText, not timerText) to
        /// update bindings.
        /// </summary>
        [ObservableProperty]
        private string timerText = string.Empty;

        [ObservableProperty]
        private string messageText = string.Empty;

        [ObservableProperty]
        private bool canShowQRCode = true;

        [ObservableProperty]
        private bool isQRCodeVisible = false;

        [ObservableProperty]
        private BitmapImage? bookingQRCode;

        [ObservableProperty]
        private string buttonText = string.Empty;

        // Warning system properties
        [ObservableProperty]
        private string warningMessage = string.Empty;

        [ObservableProperty]
        private bool hasActiveWarning = false;

        /// <summary>
        /// Copied from each incoming warning's Priority string; "Normal" holds only until the first
        /// warning arrives.
        /// </summary>
        [ObservableProperty]
        private string warningPriority = "Normal";

        public TimerWindowViewModel(
            IBookingService bookingService,
            IWindowManager windowManager,
            IConfigurationService configurationService,
            IQRCodeService qrCodeService,
            ILocalizationService localizationService,
            IWarningService warningService,
            IAppSettingsService appSettingsService,
            ILogger<TimerWindowViewModel> logger)
        {
            _bookingService = bookingService;
            _windowManager = windowManager;
            _configurationService = configurationService;
            _qrCodeService = qrCodeService;
            _localizationService = localizationService;
            _warningService = warningService;
            _appSettingsService = appSettingsService;
            _logger = logger;

            // The timer is created before any UpdateTimeRemaining call can start it. The QR code
            // is generated only here, so a BookingUrl changed later is not reflected.
            InitializeTimer();
            UpdateBookingQRCode();

            // These defaults last until UpdateTimeRemaining replaces the message according to
            // whether a booking follows.
            ButtonText = _localizationService.GetString("ClickToExtend");
            MessageText = _localizationService.GetString("Want to play more?");

            // Subscribe to warning events
            _warningService.WarningTriggered += OnWarningTriggered;

            _logger.LogDebug("TimerWindowViewModel initialized and subscribed to warning events");
        }

        /// <summary>
        /// Can be called repeatedly: each call resets the countdown value and text, but the timer
        /// is started only if it isn't running, so a running countdown simply continues from the
        /// new value. Example: 90 seconds gives Ceiling(1.5) = 2 minutes left, while 45.2 seconds
        /// falls in the last minute and gives 46 seconds left.
        /// </summary>
        public void UpdateTimeRemaining(TimeSpan timeRemaining, bool hasBookingAfter = false)
        {
            _timeRemaining = timeRemaining;
            _hasBookingAfter = hasBookingAfter;
            
            // Check if we're entering the last minute
            _isInLastMinute = timeRemaining.TotalSeconds <= 60;
            
            // Format initial text based on current time
            if (_isInLastMinute)
            {
                int seconds = (int)Math.Ceiling(_timeRemaining.TotalSeconds);
                TimerText = string.Format(_localizationService.GetString("SecondsLeft"), seconds);
            }
            else
            {
                int minutes = (int)Math.Ceiling(_timeRemaining.TotalMinutes);
                TimerText = string.Format(_localizationService.GetString("MinutesLeft"), minutes);
            }

            // With a back-to-back booking no extension is offered: the QR code is hidden, and
            // ToggleQRCode returns early because CanShowQRCode is false.
            if (hasBookingAfter)
            {
                CanShowQRCode = false;
                IsQRCodeVisible = false;
                MessageText = _localizationService.GetString("PleaseFinishUp");
                _logger.LogInformation("Timer window shown - booking ending with another booking immediately after (QR code hidden)");
            }
            else
            {
                CanShowQRCode = true;
                // Always use generic message - no customer names
                MessageText = _localizationService.GetString("BookYourNextSession");
                // An already open QR code keeps its scan prompt on the button; only a collapsed
                // one gets the extend prompt back.
                if (!IsQRCodeVisible)
                {
                    ButtonText = _localizationService.GetString("ClickToExtend");
                }
                _logger.LogInformation("Timer window shown - booking ending with no booking after (QR code available)");
            }

            _logger.LogDebug("Timer updated to show {TimeRemaining} remaining, HasBookingAfter: {HasBookingAfter}", timeRemaining, hasBookingAfter);

            // Start internal countdown timer
            if (_timer != null && !_timer.IsEnabled)
            {
                _timer.Start();
                _logger.LogDebug("Countdown timer started");
            }
        }

        /// <summary>
        /// Generates ToggleQRCodeCommand for binding. The button text always follows the new
        /// visibility.
        /// </summary>
        [RelayCommand]
        private void ToggleQRCode()
        {
            if (!CanShowQRCode)
            {
                _logger.LogDebug("QR code toggle ignored - QR code disabled due to booking after");
                return;
            }

            IsQRCodeVisible = !IsQRCodeVisible;
            
            if (IsQRCodeVisible)
            {
                 ButtonText = _localizationService.GetString("ScanQRCodeToExtend");
            }
            else
            {
                 ButtonText = _localizationService.GetString("ClickToExtend");
            }
                
            _logger.LogDebug("QR code visibility toggled to {IsVisible}", IsQRCodeVisible);
        }

        /// <summary>
        /// Changes state only when the QR code is open, so repeated calls do nothing.
        /// </summary>
        public void CollapseQRCode()
        {
            if (IsQRCodeVisible)
            {
                IsQRCodeVisible = false;
                ButtonText = _localizationService.GetString("ClickToExtend");
                _logger.LogDebug("QR code collapsed");
            }
        }
        
        /// <summary>
        /// Running count of displayed warnings, read and written only inside Dispatcher.Invoke, so
        /// the UI thread serializes every access.
        /// </summary>
        private int _warningsShown;

        /// <summary>
        /// Each warning takes the next sequence number, and its delayed hide runs only if no newer
        /// warning arrived in between. Example: a 10-second warning at 0 s gets number 1 and
        /// another at 5 s gets number 2; at 10 s the first hide sees 1 ≠ 2 and leaves the banner,
        /// which the second hide clears at 15 s.
        /// </summary>
        private void OnWarningTriggered(object? sender, WpfLockscreen.Models.TimeBasedWarning warning)
        {
            // Marshal warning display back to UI thread since this event may fire from background thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Update warning fields and notify the UI
                warningMessage = warning.Message;
                OnPropertyChanged(nameof(WarningMessage));
                
                warningPriority = warning.Priority;
                OnPropertyChanged(nameof(WarningPriority));
                
                hasActiveWarning = true;
                OnPropertyChanged(nameof(HasActiveWarning));
                var shown = ++_warningsShown;
                
                _logger.LogInformation("Displaying time-based warning: {Message} (Priority: {Priority}, Duration: {Duration}s)", 
                    warning.Message, warning.Priority, warning.DisplayDurationSeconds);

                // Auto-hide warning after display duration
                _ = Task.Delay(TimeSpan.FromSeconds(warning.DisplayDurationSeconds)).ContinueWith(_ =>
                {
                    // The Task.Delay continuation runs off the UI thread, so the hide is
                    // dispatched again. Only HasActiveWarning is cleared; WarningMessage and
                    // WarningPriority keep their last values.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // A newer warning keeps its own display time
                        if (shown != _warningsShown) return;
                        hasActiveWarning = false;
                        OnPropertyChanged(nameof(HasActiveWarning));
                        _logger.LogDebug("Time-based warning auto-dismissed after {Duration}s", warning.DisplayDurationSeconds);
                    });
                });
            });
        }

        /// <summary>
        /// A DispatcherTimer ticks on the dispatcher thread that created it, so Timer_Tick can set
        /// bound properties directly.
        /// </summary>
        private void InitializeTimer()
        {
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1) // Update every second
            };
            _timer.Tick += Timer_Tick;
            
            _logger.LogDebug("Internal countdown timer initialized with 1-second interval");
        }

        /// <summary>
        /// Uses a three-step fallback: the configured BookingUrl, or a fixed placeholder URL when
        /// it is empty, and a second fixed URL if generation throws. If that also throws,
        /// BookingQRCode is left null.
        /// </summary>
        private void UpdateBookingQRCode()
        {
            try
            {
                string bookingUrl = _configurationService.BookingUrl;
                if (!string.IsNullOrEmpty(bookingUrl))
                {
                    _logger.LogInformation("Generating QR code for booking URL: {BookingUrl}", bookingUrl);
                    BookingQRCode = _qrCodeService.GenerateQRCode(bookingUrl, 10);
                }
                else
                {
                    _logger.LogWarning("Booking URL is empty - facility/simulator not configured. Generating placeholder QR code.");
                    string placeholderUrl = "https://booking.example/clubs/example-club";
                    BookingQRCode = _qrCodeService.GenerateQRCode(placeholderUrl, 10);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update booking QR code");

                // Create a simple fallback QR code as last resort
                try
                {
                    string fallbackUrl = "https://booking.example"; // Safe default fallback
                    BookingQRCode = _qrCodeService.GenerateQRCode(fallbackUrl, 10);
                }
                catch
                {
                    // If even fallback fails, set to null and let UI handle gracefully
                    BookingQRCode = null;
                }
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler; exceptions from expiry are caught
        /// inside HandleTimerExpiredAsync. Example of the format switch: at 61 seconds the minute
        /// branch shows Ceiling(1.02) = 2 minutes, and the next tick at 60 seconds enters the
        /// seconds branch and shows 60.
        /// </summary>
        private async void Timer_Tick(object? sender, EventArgs e)
        {
            _timeRemaining = _timeRemaining.Subtract(TimeSpan.FromSeconds(1));

            // Stopping before the handoff keeps further ticks from running expiry a second time.
            if (_timeRemaining.TotalSeconds <= 0)
            {
                _timer?.Stop();
                _logger.LogInformation("Timer expired in TimerWindow - countdown reached 0");
                // Handle timer expiration internally - no external dependency needed
                await HandleTimerExpiredAsync();
            }
            else if (_timeRemaining.TotalSeconds <= 60)
            {
                // Entering last minute - switch to seconds countdown
                if (!_isInLastMinute)
                {
                    _isInLastMinute = true;
                    _logger.LogDebug("Entering last minute - switching to seconds countdown");
                }
                
                int seconds = (int)Math.Ceiling(_timeRemaining.TotalSeconds);
                TimerText = string.Format(_localizationService.GetString("SecondsLeft"), seconds);
            }
            else
            {
                // Normal countdown - update every second but only change text when minute changes
                int currentMinute = (int)Math.Ceiling(_timeRemaining.TotalMinutes);
                
                // Only update if the displayed minute has changed to avoid unnecessary UI updates
                int.TryParse(TimerText.Split(' ')[0], out int displayedMinute);
                
                if (displayedMinute != currentMinute)
                {
                    TimerText = string.Format(_localizationService.GetString("MinutesLeft"), currentMinute);
                }
            }
        }

        /// <summary>
        /// The post-booking transition is begun only on the path that leads to a ThanksWindow. With
        /// UnlockAfterBookingMinutes above zero, the window manager schedules ThanksWindow after
        /// that many minutes; zero or less shows it at once. The timer window is closed on every
        /// path, including the error path.
        /// </summary>
        private async Task HandleTimerExpiredAsync()
        {
            try
            {
                if (_hasBookingAfter)
                {
                    _logger.LogInformation("Timer expired but there's a booking immediately after. Closing TimerWindow without showing ThanksWindow.");
                }
                else
                {
                    // Begin transition to hide all other windows and ensure clean state for ThanksWindow
                    _windowManager.BeginPostBookingTransition();

                    int unlockDelayMinutes = _appSettingsService.CurrentSettings.UnlockAfterBookingMinutes;

                    if (unlockDelayMinutes > 0)
                    {
                        _logger.LogInformation("Timer expired. Delaying ThanksWindow by {DelayMinutes} minute(s) (unlockAfterBookingMinutes).", unlockDelayMinutes);
                        _windowManager.ScheduleDelayedThanksWindow(unlockDelayMinutes);
                    }
                    else
                    {
                        _logger.LogInformation("Timer expired, showing ThanksWindow.");
                        _windowManager.ShowThanksWindow();
                    }
                }

                // Always close the timer window - whether destined for ThanksWindow or just closing gracefully
                CloseTimerWindow();
            }
            catch (Exception ex)
            {
                // Reached if anything above threw, possibly after BeginPostBookingTransition had
                // already run. ThanksWindow is tried directly, and if that fails too, the
                // transition is ended so the window manager isn't left mid-transition.
                _logger.LogError(ex, "Error handling timer expiration");

                // Fallback: ensure we can still transition to ThanksWindow
                try
                {
                    _windowManager.ShowThanksWindow();
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogError(fallbackEx, "Failed to show ThanksWindow as fallback. Ending post-booking transition.");
                    // End transition to avoid stuck state if we couldn't show ThanksWindow
                    _windowManager.EndPostBookingTransition();
                }

                CloseTimerWindow();
            }
        }

        /// <summary>
        /// Stops the timer before notifying, so no tick runs after the close request. The actual
        /// closing is left to whoever handles WindowCloseRequested.
        /// </summary>
        private void CloseTimerWindow()
        {
            // Stop the timer immediately to prevent race conditions
            _timer?.Stop();
            
            _logger.LogInformation("Closing timer window - requesting window close");
            
            // Raise event to notify UI controllers
            WindowCloseRequested?.Invoke(this, EventArgs.Empty);
        }

        // Event to request window closure
        public event EventHandler? WindowCloseRequested;

        // Dispose pattern
        public void Dispose()
        {
            // Unhooking Tick and nulling the timer make the later null checks skip it. Removing
            // the warning handler stops the warning service's event from reaching this view model
            // after disposal.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= Timer_Tick;
                _timer = null;
                _logger.LogDebug("TimerWindowViewModel disposed - timer cleaned up");
            }

            // Unsubscribe from warning events
            if (_warningService != null)
            {
                _warningService.WarningTriggered -= OnWarningTriggered;
            }
        }
    }
}
