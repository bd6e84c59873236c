/*
 * View model behind the lock screen. From booking state, pause state and entered codes it decides
 * which window the bay shows, and it keeps the clock, next-booking tile, hourly schedule strip,
 * branding, QR code and outage banner current. Timer ticks, booking-service and SignalR events,
 * settings changes and connectivity events feed into UpdateDisplayAsync, UpdateBookingsAsync and
 * CheckBookingStatusAsync. These read a booking snapshot and drive the window manager and
 * projector automation. Pause mode, the idle flag, the session tracker and the manual-unlock timer
 * are shared across those paths, so three semaphores stop overlapping runs. Dispose removes every
 * subscription the constructor makes.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using WpfLockscreen.Configuration;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.Services;
using Timer = System.Threading.Timer;
using System.Windows;
using System.Windows.Media.Animation;
using Velopack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using QRCoder;

namespace WpfLockscreen.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Every injected service is assigned once in the constructor and never replaced. Among
        /// them, Dispose disposes only ScreenStatusService.
        /// </summary>
        private readonly IBookingService _bookingService;
        private readonly IWindowManager _windowManager;
        private readonly ISignalRService _signalRService;
        private readonly ITimerService _timerService;
        private readonly IConfigurationService _configService;
        private readonly IApplicationInitializer _applicationInitializer;
        private readonly IDialogService _dialogService;
        private readonly ILogger<MainWindowViewModel> _logger;
        private readonly SecurityCodes _securityCodes;
        private readonly IProjectorController _projectorController;
        private readonly ScreenStatusService _screenStatusService;
        private readonly IQRCodeService _qrCodeService; // For QR code generation
        private readonly IBookingOrchestrationService _bookingOrchestration; // Centralizes BookingService calls
        private readonly IProjectorAutomationService _projectorAutomation; // Centralizes projector automation logic
        private readonly ILicenseService _licenseService; // License validation service
        private readonly IAdvertisementService _advertisementService; // Advertisement service
        private readonly IAppSettingsService _appSettingsService; // Configurable app settings service
        private readonly ILocalizationService _localizationService; // Localization service for multi-language support
        private readonly IScreenPauseService _screenPauseService; // Screen pause/resume service
        private readonly IApiService _apiService; // API service for internet availability check
        private readonly IPauseCodeValidationService _pauseCodeValidationService; // API pause code validation service
        private readonly IApplicationLifecycleService _applicationLifecycle; // Graceful shutdown/restart (testable)

        // Track idle state so unchanged idle checks can be skipped
        private bool _lastKnownIdleState = false;
        /// <summary>
        /// Tracks booking continuity and the schedule-change decision in one place.
        /// </summary>
        private readonly ActiveSessionTracker _sessionTracker = new();
        // Track when the internet last went away; drives the optional outage warning banner
        private DateTime? _internetOutageStartUtc;
        /// <summary>
        /// Outages shorter than this never raise the banner. UpdateInternetOutageWarning records
        /// the first failing tick and shows the warning only once ten seconds have passed since
        /// then.
        /// </summary>
        private static readonly TimeSpan InternetOutageGracePeriod = TimeSpan.FromSeconds(10);

        // Semaphores to prevent concurrent operations
        private readonly SemaphoreSlim _updateBookingsLock = new(1, 1);
        /// <summary>
        /// Each of the three semaphores admits one caller. The booking-update lock and this
        /// status-check lock are tried with a zero timeout, so a poll or check that arrives while
        /// one is running is dropped, not queued. The unlock lock is waited on for up to 100 ms by
        /// the local code unlock and by CancelManualUnlockAsync.
        /// </summary>
        private readonly SemaphoreSlim _checkStatusLock = new(1, 1);
        private readonly SemaphoreSlim _unlockLock = new(1, 1);

        /// <summary>
        /// Culture used for every clock, date and booking-time string. It starts as en-US and is
        /// replaced only by UpdateCultureFromSettings, which also falls back to en-US when a
        /// culture code is rejected.
        /// </summary>
        private System.Globalization.CultureInfo _currentCulture = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Cancels the pending local manual-unlock timer. A new source is created for each local
        /// code unlock. CancelManualUnlockTimerAsync cancels, disposes and clears it, and
        /// StartManualUnlockTimerAsync reads its token once, when the delay begins.
        /// </summary>
        private CancellationTokenSource? _manualUnlockCancellationTokenSource;

        /// <summary>
        /// Built lazily by GetSignalRHandlers on the first remote command, then reused for the life
        /// of the view model.
        /// </summary>
        private Dictionary<string, Func<object, Task>>? _signalRHandlers;

        /// <summary>
        /// Max/min side ratio up to which a logo counts as square.
        /// </summary>
        private const double SquareLogoToleranceRatio = 1.2;

        /// <summary>
        /// The toolkit generator turns each [ObservableProperty] field into a public property that
        /// raises change notifications. These initial values are placeholders until
        /// InitializeAsync, a settings update or the first clock tick rewrites them using the
        /// display time zone and configured culture.
        /// </summary>
        [ObservableProperty]
        private string currentTime = DateTime.Now.ToString("h:mm tt");
        
        /// <summary>
        /// The initial date uses a fixed en-US culture. The configured culture applies from the
        /// first settings update or clock tick.
        /// </summary>
        [ObservableProperty]
        private string currentDate = DateTime.Now.ToString("dddd d MMMM", new System.Globalization.CultureInfo("en-US"));

        [ObservableProperty]
        private string? nextBookingTime = "No booking";

        [ObservableProperty]
        private string? nextBookingCustomer = "-";

        /// <summary>
        /// Font size for the next-booking time. Smaller when there is no booking so the
        /// text does not clip at the tile's width.
        /// </summary>
        [ObservableProperty]
        private int nextBookingFontSize = 44;

        /// <summary>
        /// Set together with NextBookingTime, NextBookingCustomer and NextBookingFontSize in
        /// UpdateDisplayAsync. It is true only while a booking starting within the hour is shown on
        /// the tile.
        /// </summary>
        [ObservableProperty]
        private bool hasNextBooking;

        /// <summary>
        /// Filled at initialization, on each AdvertisementChanged event and during connectivity
        /// recovery. Each time, a fresh blurred copy is fetched right after it from the same
        /// service.
        /// </summary>
        [ObservableProperty]
        private BitmapImage? currentAdvertisement;

        // Blurred background (from current ad or fallback)
        [ObservableProperty]
        private BitmapImage? currentAdvertisementBlurred;

        // Logo display properties
        [ObservableProperty]
        private BitmapImage? currentLogo;

        /// <summary>
        /// True when the current logo is (close to) square (see <see cref="OnCurrentLogoChanged"/>).
        /// </summary>
        [ObservableProperty]
        private bool isLogoSquare;
 
        /// <summary>
        /// Raw configured name. Every change runs OnSimulatorNameChanged, which splits it into
        /// DisplaySimulatorName and PoweredByText, so those two are derived values overwritten on
        /// each change.
        /// </summary>
        [ObservableProperty]
        private string? simulatorName = string.Empty;
 
        /// <summary>
        /// Name as displayed: configured branding without its "powered by" suffix.
        /// </summary>
        public string DisplaySimulatorName
        {
            // SetProperty raises PropertyChanged only when the value actually differs, so
            // re-running the branding with the same name causes no rebinding.
            get => _displaySimulatorName;
            set => SetProperty(ref _displaySimulatorName, value);
        }
 
        private string _displaySimulatorName = string.Empty;

        /// <summary>
        /// The "powered by" suffix of the configured branding - empty when the name carries none.
        /// </summary>
        public string PoweredByText
        {
            get => _poweredByText;
            set => SetProperty(ref _poweredByText, value);
        }

        private string _poweredByText = string.Empty;

        /// <summary>
        /// Set by the scheduled-pause and API-pause paths. While true, CheckBookingStatusAsync
        /// returns early, the initial booking decision is skipped, the projector-off handler never
        /// shows the lock screen, and connectivity recovery skips its booking check.
        /// </summary>
        [ObservableProperty]
        private bool isInPauseMode;
 
        [ObservableProperty]
        private string? messageText = string.Empty;
 
        // License status properties
        [ObservableProperty]
        private string? licenseStatus = string.Empty;
 
        /// <summary>
        /// License fields start as valid and green, so the screen shows no error until
        /// OnLicenseValidationCompleted delivers the first result.
        /// </summary>
        [ObservableProperty]
        private bool isLicenseValid = true;

        [ObservableProperty]
        private string? licenseStatusColor = "#10B981"; // Green by default

        // Booking QR Code properties
        [ObservableProperty]
        private BitmapImage? bookingQRCode;
 
        /// <summary>
        /// Default English text. UpdateUnlockInfoText replaces it from settings at start-up, on
        /// settings updates, on configuration changes and on connectivity recovery.
        /// </summary>
        [ObservableProperty]
        private string unlockInfoText = "The simulator unlocks 5 min before start time";

        // Configurable contact information properties
        [ObservableProperty]
        private string phoneNumber = "123-12 34 56";

        [ObservableProperty]
        private string helpPromptText = "Need help?";

        // Internet outage warning properties
        [ObservableProperty]
        private bool isInternetUnavailable;
 
        /// <summary>
        /// Built from the localized InternetOutageWarning template with the outage start inserted
        /// in display time. It is rewritten on every clock tick while the outage lasts.
        /// </summary>
        [ObservableProperty]
        private string internetWarningText = string.Empty;

        /// <summary>
        /// PauseCommand passes every entered code to HandleCodeInputAsync. ShowSettingsCommand
        /// opens settings only for the settings code and ignores anything else.
        /// </summary>
        public ICommand PauseCommand { get; }

        public ICommand ShowSettingsCommand { get; }
        
        /// <summary>
        /// Rows of the schedule strip. Within this class only UpdateScheduleAsync writes it, on the
        /// UI thread, and it leaves the collection untouched when the new rows match the old.
        /// </summary>
        public ObservableCollection<ScheduleSlot> Schedule { get; } = new ObservableCollection<ScheduleSlot>();

        /// <summary>
        /// Length of the schedule-change warning from settings (default 60 seconds, never negative).
        /// </summary>
        private TimeSpan ScheduleChangeWarningPeriod =>
            TimeSpan.FromSeconds(Math.Max(0, _appSettingsService.CurrentSettings?.ScheduleChangeWarningSeconds ?? 60));

        // Booking-schedule presentation -------------------------------------

        private const int ScheduleRowsToShow = 7;

        /// <summary>
        /// Business opening/closing hours from settings (e.g. "07:00"); only the hour
        /// is used for the schedule strip. Falls back to the defaults when unset or
        /// unparseable.
        /// </summary>
        private const int DefaultOpeningHour = 7;
        /// <summary>
        /// The closing hour bounds the strip: a row is produced only while its start lies before
        /// this hour today, so after closing the strip is empty.
        /// </summary>
        private const int DefaultClosingHour = 23;

        /// <summary>
        /// Rebuilds <see cref="Schedule"/>: up to seven one-hour rows from the next whole
        /// hour (not before opening) until closing. A booking takes one row and the
        /// following rows start after the hours it covers.
        /// </summary>
        private async Task UpdateScheduleAsync()
        {
            // Any failure, from fetching bookings to changing the collection, is logged as a
            // warning and leaves the previous rows on screen.
            try
            {
                // Bookings are first combined by BookingSessions.Merge against the current UTC
                // time. Every later comparison converts booking times from UTC into the configured
                // display time zone.
                var allBookings = BookingSessions.Merge(await _bookingService.GetBookingsAsync(), DateTime.UtcNow);
                // The window is driven by wall-clock time in the display zone, so rows follow the
                // bay's configured clock rather than the machine's local zone.
                var displayNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _configService.DisplayTimeZone);
                var settings = _appSettingsService.CurrentSettings;
                var openingHour = ParseHour(settings?.OpeningTime, DefaultOpeningHour);
                var closingHour = ParseHour(settings?.ClosingTime, DefaultClosingHour);
                var showNames = settings?.ShowBookingNames ?? true; // when off, names are replaced by a generic "booked" label

                // Opening and closing become whole hours on today's date in display time. Minutes
                // in the settings value are dropped by ParseHour.
                var dayStart = displayNow.Date.AddHours(openingHour);
                var closeTime = displayNow.Date.AddHours(closingHour);

                // Start at the next whole hour, but not before opening
                var windowStart = displayNow.Date.AddHours(displayNow.Hour);
                // Rounds up to the next whole hour. Example: 14:20 becomes 15:00, and 14:00:00
                // stays 14:00. 05:10 becomes 06:00 and is then raised to a 07:00 opening. 23:30
                // rounds to midnight, which is past today's 23:00 close, so no rows are produced.
                if (displayNow.Minute > 0 || displayNow.Second > 0)
                    windowStart = windowStart.AddHours(1);

                if (windowStart < dayStart)
                    windowStart = dayStart;

                var slots = new List<ScheduleSlot>();
                var cursor = windowStart;

                // Stops at seven rows or at closing time, whichever comes first. A booked row can
                // move the cursor forward several hours in one step.
                while (cursor < closeTime && slots.Count < ScheduleRowsToShow)
                {
                    var slotEnd = cursor.AddHours(1);
                    // The first non-cancelled booking overlapping this hour
                    var booking = allBookings.FirstOrDefault(b =>
                        !b.IsCanceled &&
                        TimeZoneInfo.ConvertTimeFromUtc(b.StartTime, _configService.DisplayTimeZone) < slotEnd &&
                        TimeZoneInfo.ConvertTimeFromUtc(b.EndTime, _configService.DisplayTimeZone) > cursor);

                    if (booking != null)
                    {
                        var bookingStart = TimeZoneInfo.ConvertTimeFromUtc(booking.StartTime, _configService.DisplayTimeZone);
                        var bookingEnd = TimeZoneInfo.ConvertTimeFromUtc(booking.EndTime, _configService.DisplayTimeZone);
                        // Display the full booking time range only when the booking
                        // actually runs longer than the 1-hour row
                        var timeLabel = (bookingEnd - bookingStart).TotalMinutes > 60
                            ? $"{bookingStart:HH:mm} – {bookingEnd:HH:mm}"
                            : $"{bookingStart:HH:mm}";
                        // With names turned off, every booked row shows the same localized
                        // BookedSlot text. Otherwise BuildPrivacyName shortens the name.
                        var customerName = showNames ? BuildPrivacyName(booking) : _localizationService.GetString("BookedSlot");
                        slots.Add(new ScheduleSlot(timeLabel, customerName, IsBooked: true));

                        // Skips every hour the booking still covers. Example: cursor 15:00 and a
                        // booking from 15:30 to 17:30. The row reads "15:30 – 17:30", and next
                        // steps 16:00, 17:00, 18:00. The next row therefore starts at 18:00, and
                        // the partly free 17:00 hour gets no row of its own.
                        var next = cursor.AddHours(1);
                        while (next < bookingEnd) next = next.AddHours(1);
                        cursor = next;
                    }
                    else
                    {
                        // A free hour is labelled with its start time and an empty name, and the
                        // cursor advances exactly one hour.
                        slots.Add(new ScheduleSlot(cursor.ToString("HH:mm"), string.Empty, IsBooked: false));
                        cursor = slotEnd;
                    }
                }

                // Update the collection only when it changed, so WPF does not re-evaluate the templates
                void UpdateCollectionInPlace()
                {
                    // Check if collection is identical before updating
                    if (Schedule.Count == slots.Count)
                    {
                        bool isIdentical = true;
                        for (int i = 0; i < slots.Count; i++)
                        {
                            // Rows are compared with ScheduleSlot's != operator. One differing
                            // row, or a different count, triggers the full clear-and-refill below
                            // instead of a per-row patch.
                            if (slots[i] != Schedule[i])
                            {
                                isIdentical = false;
                                break;
                            }
                        }
                        if (isIdentical)
                        {
                            _logger.LogTrace("Schedule collection unchanged - skipping update to prevent WPF re-evaluation");
                            return;
                        }
                    }

                    // Clear and re-add all items
                    Schedule.Clear();
                    foreach (var slot in slots)
                    {
                        Schedule.Add(slot);
                    }
                }

                // Update on UI thread
                if (System.Windows.Application.Current?.Dispatcher.CheckAccess() ?? false)
                {
                    UpdateCollectionInPlace();
                }
                else
                {
                    // Invoke blocks until the UI thread has applied the rows. When there is no
                    // current Application, the test above is false and this call does nothing, so
                    // the collection stays as it was.
                    System.Windows.Application.Current?.Dispatcher.Invoke(UpdateCollectionInPlace);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to rebuild booking schedule");
            }
        }

        /// <summary>
        /// Parses the hour of an "HH:mm" business-hours value, or returns the fallback.
        /// </summary>
        private static int ParseHour(string? value, int fallback)
        {
            // Examples: " 7:30" is trimmed and split to "7", giving 7. "9" gives 9. "24:00" is
            // outside 0–23 and "abc" does not parse, so both return the fallback, as do null and
            // blank values.
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            var hourPart = value.Trim().Split(':')[0];
            if (int.TryParse(hourPart, out var hour) && hour >= 0 && hour <= 23)
                return hour;
            return fallback;
        }

        /// <summary>
        /// Formats a booking name for the schedule: first name plus last-name initial
        /// ("Jane Doe" -> "Jane D.", "Jane" -> "Jane"). Falls back to first name only.
        /// </summary>
        private static string BuildPrivacyName(Booking booking)
        {
            // Prefer FullName field
            var full = booking.FullName?.Trim() ?? string.Empty;
            // Splitting on spaces with empty entries removed tolerates repeated spaces. Example:
            // "jane  van doe" gives three parts and returns "jane D.": the first part as written,
            // plus the upper-cased first letter of the last part.
            if (full.Length > 0)
            {
                var parts = full.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                    return $"{parts[0]} {char.ToUpper(parts[^1][0])}.";
                return parts[0];
            }
            // Fallback to first name only
            if (string.IsNullOrWhiteSpace(booking.FirstName))
                return "Booking";
            // Reached only when FullName is blank and FirstName has text. A blank FirstName has
            // already returned the generic "Booking" label, the same text UpdateDisplayAsync uses
            // for a nameless booking.
            return booking.FirstName;
        }

        /// <summary>
        /// Called once from SetupEventHandlers. Dispose removes these same four handlers, so an
        /// event added here needs a matching removal there.
        /// </summary>
        private void SubscribeToSignalRBookingEvents()
        {
            _signalRService.OnNewBookingReceived += OnNewBookingReceivedFromSignalR;
            _signalRService.OnBookingUpdated += OnBookingUpdatedFromSignalR;
            _signalRService.OnBookingDeleted += OnBookingDeletedFromSignalR;
            _signalRService.OnConnectionStatusChanged += OnSignalRConnectionStatusChanged;
            _logger.LogInformation("ViewModel subscribed to SignalR real-time booking events (add, update, delete)");
        }

        /// <summary>
        /// The handler queues its work on the dispatcher without waiting for it. The queued work
        /// first refreshes the tile and schedule, then re-evaluates the windows, then reports
        /// status. Failures are only logged.
        /// </summary>
        private void OnNewBookingReceivedFromSignalR(Booking newBooking)
        {
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    _logger.LogInformation("[SIGNALR] New booking notification received in ViewModel: {BookingId} | {StartTime} - {EndTime} | Player: {PlayerName}", 
                        newBooking.Id, newBooking.StartTime, newBooking.EndTime, newBooking.FullName);
                    
                    await UpdateDisplayAsync();
                    await CheckBookingStatusAsync();
                    await SendStatusUpdateAsync("New booking received via SignalR");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling new booking from SignalR in ViewModel");
                }
            });
        }

        /// <summary>
        /// The withdrawal is recorded synchronously, before the dispatcher work is queued, so the
        /// tracker already knows about it when the queued CheckBookingStatusAsync evaluates the
        /// missing booking. Only an update for the tracked booking that is inactive or cancelled
        /// counts as a withdrawal. Any other update just triggers the refresh.
        /// </summary>
        private void OnBookingUpdatedFromSignalR(Booking updatedBooking)
        {
            // An update flagging the tracked booking as withdrawn is recorded as an
            // explicit withdrawal before re-evaluating.
            if (updatedBooking.Id == _sessionTracker.TrackedBookingId && (!updatedBooking.IsActive || updatedBooking.IsCanceled))
            {
                _sessionTracker.MarkExplicitWithdrawal(updatedBooking.Id);
            }

            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    _logger.LogInformation("[SIGNALR] Booking update notification received in ViewModel: {BookingId} | {StartTime} - {EndTime}", 
                        updatedBooking.Id, updatedBooking.StartTime, updatedBooking.EndTime);
                    
                    await UpdateDisplayAsync();
                    await CheckBookingStatusAsync();
                    await SendStatusUpdateAsync("Booking updated via SignalR");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling booking update from SignalR in ViewModel");
                }
            });
        }

        /// <summary>
        /// The Guid is compared with the tracked id in its string form. Only a deletion of the
        /// tracked booking is marked, before the same refresh sequence that updates use.
        /// </summary>
        private void OnBookingDeletedFromSignalR(Guid bookingId)
        {
            // A deletion of the tracked booking is an explicit withdrawal
            if (_sessionTracker.TrackedBookingId == bookingId.ToString())
            {
                _sessionTracker.MarkExplicitWithdrawal(bookingId.ToString());
            }

            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    _logger.LogInformation("[SIGNALR] Booking deletion notification received in ViewModel: {BookingId}", bookingId);
                    
                    await UpdateDisplayAsync();
                    await CheckBookingStatusAsync();
                    await SendStatusUpdateAsync("Booking deleted via SignalR");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling booking deletion from SignalR in ViewModel");
                }
            });
        }

        /// <summary>
        /// Only the exact strings "Connected", "Reconnecting" and "Disconnected" change anything;
        /// any other status is just logged. Passing true selects the slower fallback polling
        /// cadence and false the faster one, as logged in InitializeSignalRAsync.
        /// </summary>
        private void OnSignalRConnectionStatusChanged(string status)
        {
            _logger.LogInformation("SignalR connection status changed: {Status}", status);

            if (status == "Connected")
            {
                _logger.LogInformation("SignalR connected - triggering immediate booking fetch to recover any missed events");

                // Events may have been missed while disconnected. After polling is relaxed,
                // bookings are therefore re-fetched and the window state re-checked on the UI
                // thread.
                _timerService.SetBookingUpdatePollingMode(true);

                _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await UpdateBookingsAsync();
                        await CheckBookingStatusAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error fetching bookings after SignalR connection established");
                    }
                });
            }
            else if (status == "Reconnecting")
            {
                _logger.LogWarning("SignalR reconnecting - temporary fallback to polling if needed");

                _timerService.SetBookingUpdatePollingMode(false);
            }
            else if (status == "Disconnected")
            {
                _logger.LogWarning("SignalR disconnected - relying on polling for booking updates");

                _timerService.SetBookingUpdatePollingMode(false);
            }
        }

        /// <summary>
        /// Fills the next-booking tile from the service's next booking. A booking more than an hour
        /// away, or none at all, shows the bay as available with the smaller font. The method
        /// always ends by rebuilding the schedule strip, so every caller refreshes both.
        /// </summary>
        private async Task UpdateDisplayAsync()
        {
            // Show the next booking on the tile when it starts within the hour
            var nextBooking = await _bookingService.GetNextBookingAsync();
            
            // Example: next booking at 18:00 and now 17:15 gives 45 minutes, which is within one
            // hour, so the tile shows it. At 16:55, 65 minutes remain and the tile shows the bay
            // as available.
            bool shouldShowBooking = nextBooking != null && nextBooking.TimeUntilStart <= TimeSpan.FromHours(1);

            if (nextBooking != null && shouldShowBooking)
            {
                var timeFormat = _localizationService.GetTimeFormat();
                var bookingStartDisplay = TimeZoneInfo.ConvertTimeFromUtc(nextBooking.StartTime, _configService.DisplayTimeZone);
                var bookingEndDisplay = TimeZoneInfo.ConvertTimeFromUtc(nextBooking.EndTime, _configService.DisplayTimeZone);
                var startTimeStr = bookingStartDisplay.ToString(timeFormat, _currentCulture);
                var endTimeStr = bookingEndDisplay.ToString(timeFormat, _currentCulture);
                NextBookingTime = $"{startTimeStr} - {endTimeStr}";
                var showNames = _appSettingsService.CurrentSettings?.ShowBookingNames ?? true;
                // The tile shows only the first name, unlike the schedule's first name plus
                // initial. A blank first name shows "Booking", and names turned off show the
                // localized BookedSlot text.
                NextBookingCustomer = showNames
                    ? (!string.IsNullOrWhiteSpace(nextBooking.FirstName) ? nextBooking.FirstName : "Booking")
                    : _localizationService.GetString("BookedSlot");
                NextBookingFontSize = 74;
                HasNextBooking = true;
            }
            else
            {
                NextBookingTime = "-";
                NextBookingCustomer = _localizationService.GetString("BayAvailable");
                NextBookingFontSize = 44; // smaller so it doesn't clip at narrow tile width
                HasNextBooking = false;
            }
            
            // Update the schedule strip to reflect this refresh
            await UpdateScheduleAsync();
        }
        
        /// <summary>
        /// Window decision made once at start-up. Precedence is ending soon, then upcoming, then
        /// current, then none, and only the last shows the lock screen. Each branch sends a status
        /// update. Afterwards the projector is reconciled with the resulting lock state, unless the
        /// pause check returned early.
        /// </summary>
        private async Task CheckInitialBookingStateAsync()
        {
            // If the app was started while in pause mode, skip booking-based showing of the
            // lock screen - the pause check (CheckInitialPauseStatusAsync) already handled
            // the correct window state.
            if (IsInPauseMode)
            {
                _logger.LogInformation("CheckInitialBookingStateAsync skipped - app is in scheduled pause mode");
                return;
            }

            var state = await GetBookingStateAsync();
            _logger.LogDebug("CheckInitialBookingStateAsync - Current: {Current}, Ending soon: {EndingSoon}, Upcoming: {Upcoming}",
                state.Current?.Id ?? "None", state.EndingSoon?.Id ?? "None", state.Upcoming?.Id ?? "None");

            // Check for booking that's ending soon first
            if (state.EndingSoon != null)
            {
                // Whether another booking starts within two minutes of this one's end is passed to
                // the timer window.
                var hasBookingAfter = await HasBookingImmediatelyAfterAsync(state.EndingSoon);
                _logger.LogInformation("Booking ending soon found during initialization: {BookingId} | Time remaining: {TimeRemaining} | HasBookingAfter: {HasBookingAfter}", 
                    state.EndingSoon.Id, state.EndingSoon.TimeUntilEnd, hasBookingAfter);
 
                _windowManager.HideMainWindow("CheckInitialBookingStateAsync");
                _windowManager.ShowTimerWindow(state.EndingSoon.TimeUntilEnd, hasBookingAfter);
                
                var status = hasBookingAfter 
                    ? "Timer window shown - booking ending soon with booking after"
                    : "Timer window shown - booking ending soon without booking after";
                await SendStatusUpdateAsync(status);
            }
            else if (state.Upcoming != null)
            {
                _logger.LogInformation("Upcoming booking found during initialization: {BookingId} | Time until start: {TimeUntilStart}", 
                    state.Upcoming.Id, state.Upcoming.TimeUntilStart);
                _windowManager.HideMainWindow("CheckInitialBookingStateAsync");
                await SendStatusUpdateAsync("Main window hidden - upcoming booking");
            }
            else if (state.Current != null)
            {
                _logger.LogInformation("Active booking found (not ending soon): {BookingId} | Time remaining: {TimeRemaining}",
                    state.Current.Id, state.Current.TimeUntilEnd);
                _windowManager.HideMainWindow("CheckInitialBookingStateAsync");
                await SendStatusUpdateAsync("Main window hidden - active booking");
            }
            else
            {
                _logger.LogDebug("No active or upcoming booking found, showing main window");
                _windowManager.ShowMainWindow("CheckInitialBookingStateAsync");
                await SendStatusUpdateAsync("Main window shown - no active booking");
            }

            // Sync the projector with what the screens show
            await _projectorAutomation.ReconcileAsync(_windowManager.IsLocked);
        }

        /// <summary>
        /// Polling path. It refreshes the booking service's data, redraws the tile and schedule,
        /// reconciles the projector and reports status. The semaphore is tried with zero wait, so
        /// an overlapping tick returns at once. The early return sits before the try, so Release in
        /// finally runs only when the lock was acquired.
        /// </summary>
        private async Task UpdateBookingsAsync()
        {
            // Concurrency protection
            if (!await _updateBookingsLock.WaitAsync(0))
            {
                _logger.LogWarning("UpdateBookingsAsync skipped - previous update still in progress. This may indicate slow API response times.");
                return;
            }

            // Local wall-clock start, used only to measure duration for the completion or failure
            // log.
            var startTime = DateTime.Now;
            try
            {
                _logger.LogDebug("=== UpdateBookingsAsync START at {StartTime} (Polling Fallback) ===", startTime);

                await _bookingService.UpdateBookingsAsync();
                await UpdateDisplayAsync();
 
                // Check projector state after booking update
                await CheckProjectorStateAfterBookingUpdateAsync();
                await SendStatusUpdateAsync("Bookings updated via polling");
                
                var duration = DateTime.Now - startTime;
                _logger.LogInformation("=== UpdateBookingsAsync COMPLETED in {Duration}ms ===", duration.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                var duration = DateTime.Now - startTime;
                _logger.LogError(ex, "Failed to update bookings after {Duration}ms", duration.TotalMilliseconds);
            }
            finally
            {
                _updateBookingsLock.Release();
            }
        }

        /// <summary>
        /// While manual control is active the projector is left alone, so a routine poll does not
        /// undo a manual unlock.
        /// </summary>
        private async Task CheckProjectorStateAfterBookingUpdateAsync()
        {
            try
            {
                if (_projectorAutomation.IsManualControlActive)
                {
                    _logger.LogDebug("Manual unlock active - skip projector auto state adjustments");
                    return;
                }

                // Ensure projector state is set correctly
                await _projectorAutomation.ReconcileAsync(_windowManager.IsLocked);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking projector state after booking update");
            }
        }

        /// <summary>
        /// Central lock and unlock decision. It is called by the booking-check timer, booking and
        /// SignalR events, pause ends, manual-unlock expiry and remote commands. It takes one
        /// snapshot, lets the session tracker judge a missing booking, and then follows exactly one
        /// branch: ending soon, upcoming, active, or none (split by whether the lock screen is
        /// visible). Overlapping calls are dropped by a zero-wait semaphore, so a caller cannot
        /// assume its call ran.
        /// </summary>
        private async Task CheckBookingStatusAsync()
        {
            // Concurrency protection
            if (!await _checkStatusLock.WaitAsync(0))
            {
                _logger.LogTrace("CheckBookingStatusAsync skipped due to ongoing check");
                return;
            }

            try
            {
                // Skip all booking-based lock/unlock logic while the scheduled pause is active.
                if (IsInPauseMode)
                {
                    _logger.LogDebug("CheckBookingStatusAsync skipped - app is in scheduled pause mode");
                    return;
                }

                // The bookings, manual-control flag and window visibilities are read once here, so
                // every decision below works from one consistent view even if they change during
                // the awaits.
                var state = await GetBookingStateAsync();
                var current = state.Current;
                var upcoming = state.Upcoming;
                var endingSoon = state.EndingSoon;
                var isManualControlActive = _projectorAutomation.IsManualControlActive;
                var isMainWindowVisible = _windowManager.IsMainWindowVisible;
                var isTimerWindowVisible = _windowManager.IsTimerWindowVisible;
                var isThanksWindowVisible = _windowManager.IsThanksWindowVisible;

                // A booking that is ending soon still counts as the session on screen. sessionGap
                // stays None unless the tracker is consulted below.
                var displayedBooking = current ?? endingSoon;
                var sessionGap = new SessionGap(SessionGapKind.None, null, null, null, null, TimeSpan.Zero);

                if (displayedBooking != null)
                {
                    if (_sessionTracker.IsWarningActive)
                    {
                        // Booking is active again: the schedule-change warning is withdrawn
                        _logger.LogInformation("Booking {BookingId} is active - schedule-change warning withdrawn",
                            displayedBooking.Id);
                    }

                    // Active and no longer ending soon (e.g. extended): the countdown closes
                    if (isTimerWindowVisible && endingSoon == null)
                    {
                        // The local flag is also cleared, so the state log below reports the timer
                        // window as closed.
                        _windowManager.CloseTimerWindow();
                        isTimerWindowVisible = false;
                    }

                    // Feeds the tracker the booking on screen on every pass while a session is
                    // running.
                    _sessionTracker.Observe(displayedBooking);
                }
                else if (upcoming == null)
                {
                    // No active booking: let the tracker decide whether the tracked session ended
                    var observedBookings = await _bookingService.GetBookingsAsync();
                    // The tracker classifies the gap only when there is no active and no upcoming
                    // booking. It receives the full booking list, whether the booking service
                    // trusts its data, the current UTC time and the warning length. It returns a
                    // kind such as Ended, DataUnavailable or one of the warning stages.
                    sessionGap = _sessionTracker.EvaluateNoActiveBooking(
                        observedBookings,
                        _bookingService.BookingDataIsTrusted,
                        DateTime.UtcNow,
                        ScheduleChangeWarningPeriod);
                }

                var signalRConnected = _signalRService.IsConnected;
                var internetAvailable = _apiService.IsInternetAvailable();
                // An end is acted on only while SignalR is connected and the internet is
                // reachable. Otherwise the missing booking may be stale data, so the warning below
                // is logged and ThanksWindow is not shown.
                var bookingJustEnded = sessionGap.Kind == SessionGapKind.Ended && signalRConnected && internetAvailable;

                if (sessionGap.Kind == SessionGapKind.DataUnavailable)
                {
                    _logger.LogWarning(
                        "⚠️ Booking {BookingId} is no longer active, but the booking list is not confirmed and end time {EndTime} has not passed (Now: {Now}). This is likely a network issue - keeping the bay as it is.",
                        sessionGap.BookingId, sessionGap.LastKnownEndUtc?.ToLocalTime(), DateTime.Now);
                }
                else if (sessionGap.Kind == SessionGapKind.Ended && !bookingJustEnded)
                {
                    _logger.LogWarning(
                        "⚠️ Booking {BookingId} end time has passed, but SignalR connected={SignalR}, internet={Internet}. Waiting for stable connection before triggering ThanksWindow.",
                        sessionGap.BookingId, signalRConnected, internetAvailable);
                }

                // Early-skip: idle with the lock screen visible and nothing changed since last time
                if ((current == null && upcoming == null && endingSoon == null)
                    && isMainWindowVisible && !isManualControlActive
                    && _lastKnownIdleState)
                {
                    // The pass is idle, the lock screen is up, there is no manual control, and the
                    // previous pass was idle too, so nothing can change and the verbose logging
                    // and branching are skipped. The tracker was still consulted above. Paths that
                    // need a full pass, such as a pause ending or manual-unlock expiry, clear
                    // _lastKnownIdleState first.
                    return;
                }

                _logger.LogInformation("=== CheckBookingStatusAsync START ===");
                
                if (current != null)
                {
                    _logger.LogInformation("CURRENT BOOKING DETAILS: {DiagnosticInfo}", current.GetDiagnosticInfo());
                }
                if (endingSoon != null)
                {
                    _logger.LogInformation("ENDING SOON BOOKING DETAILS: {DiagnosticInfo}", endingSoon.GetDiagnosticInfo());
                }
                if (upcoming != null)
                {
                    _logger.LogInformation("UPCOMING BOOKING DETAILS: {DiagnosticInfo}", upcoming.GetDiagnosticInfo());
                }
                
                _logger.LogInformation("Booking State Check - Current: {Current}, EndingSoon: {EndingSoon}, Upcoming: {Upcoming}", 
                    current?.Id ?? "None", endingSoon?.Id ?? "None", upcoming?.Id ?? "None");
                _logger.LogInformation("System State - ManualControl: {ManualControl}, MainWindow Visible: {MainVisible}, TimerWindow Visible: {TimerVisible}, ThanksWindow Visible: {ThanksVisible}, BookingJustEnded: {BookingJustEnded}", 
                    isManualControlActive, isMainWindowVisible, isTimerWindowVisible, isThanksWindowVisible, bookingJustEnded);

                // Manual control overrides booking evaluation
                if (isManualControlActive)
                {
                    // Manual control (pause code or remote unlock) overrides every booking rule.
                    // Clearing the idle flag makes the first pass after it ends run in full.
                    _logger.LogInformation("REASON: Manual unlock active - keeping current state (no changes to window visibility)");
                    _lastKnownIdleState = false;
                    return;
                }

                var stateChanged = false;
                string statusMessage = "";

                if (endingSoon != null)
                {
                    _lastKnownIdleState = false;
  
                    // Check for immediate follow-up once and store it to avoid multiple checks
                    var hasBookingAfter = await HasBookingImmediatelyAfterAsync(endingSoon);
  
                    // Always cancel any pending Thanks window if we detect an ending soon booking
                    _windowManager.CancelDelayedThanksWindow();
  
                    // If timer window is NOT visible, show it with actual remaining time;
                    // if it IS visible, just update it
                    if (!isTimerWindowVisible)
                    {
                        _logger.LogInformation("ACTION: Booking ending soon detected - showing timer window (HasBookingAfter: {HasBookingAfter}) and turning on projector", hasBookingAfter);
                        // Manual control is handed back to automation before the countdown window
                        // replaces the lock screen for the final minutes.
                        _projectorAutomation.ResetManualControl();
                        _windowManager.HideMainWindow("CheckBookingStatusAsync");
                        _windowManager.ShowTimerWindow(endingSoon.TimeUntilEnd, hasBookingAfter);
                        stateChanged = true;
                        statusMessage = hasBookingAfter
                            ? "Timer window shown - booking ending soon with booking after"
                            : "Timer window shown - booking ending soon without booking after";
                    }
                    else
                    {
                        _logger.LogDebug("Timer window already visible - updating state (HasBookingAfter: {HasBookingAfter})", hasBookingAfter);
                        // Showing the already open timer window again passes the latest remaining
                        // time and follow-up flag, so an extension or a newly adjacent booking is
                        // reflected.
                        _windowManager.ShowTimerWindow(endingSoon.TimeUntilEnd, hasBookingAfter);
                    }
                }
                else if (upcoming != null)
                {
                    _lastKnownIdleState = false;
  
                    // Cancel any pending ThanksWindow when an upcoming booking exists
                    _windowManager.CancelDelayedThanksWindow();
  
                    // An upcoming booking unlocks the bay before it starts. Nothing is done when
                    // the lock screen is already hidden.
                    if (isMainWindowVisible)
                    {
                        LogUnlockDiagnostics("Upcoming", upcoming);
                        _logger.LogInformation("ACTION: Upcoming booking detected with lock screen visible - hiding lock screen and turning on projector");
                        _projectorAutomation.ResetManualControl();
                        _windowManager.HideMainWindow("CheckBookingStatusAsync");
                        stateChanged = true;
                        statusMessage = "Main window hidden - upcoming booking detected";
                    }
                    else
                    {
                        _logger.LogDebug("Upcoming booking detected - MainWindow already hidden, projector follows the lock screen");
                    }
                }
                else if (current != null)
                {
                    _lastKnownIdleState = false;
  
                    _windowManager.CancelDelayedThanksWindow();
  
                    if (isMainWindowVisible)
                    {
                        LogUnlockDiagnostics("Active", current);
                        _logger.LogInformation("ACTION: Active booking detected with lock screen visible - hiding lock screen and turning on projector");
                        _projectorAutomation.ResetManualControl();
                        _windowManager.HideMainWindow("CheckBookingStatusAsync");
                        stateChanged = true;
                        statusMessage = "Main window hidden - active booking detected";
                    }
                    else
                    {
                        _logger.LogDebug("Active booking detected - MainWindow already hidden, projector follows the lock screen");
                    }
                }
                else if (current == null && upcoming == null && !isMainWindowVisible)
                {
                    // Don't show MainWindow during normal booking flow transitions
                    if (_windowManager.IsInPostBookingTransition)
                    {
                        // This branch and those after it are tested in order, and the order
                        // matters. An ongoing post-booking transition or a visible ThanksWindow
                        // beats everything. The schedule-change warning stages come before the
                        // visible-timer check, so a warning is shown even over an open countdown.
                        // An ordinary end is handled only after that, and the lock screen is shown
                        // only when nothing else applies.
                        _logger.LogDebug("In post-booking transition - skipping MainWindow show (ThanksWindow will handle transition, delayed pending: {DelayedPending})", 
                            _windowManager.IsDelayedThanksWindowPending);
                        // Clear state so the original end isn't re-detected after this transition
                        _sessionTracker.Reset();
                    }
                    else if (isThanksWindowVisible)
                    {
                        _logger.LogDebug("ThanksWindow is visible - skipping MainWindow show (ThanksWindow will handle transition)");
                        // Clear state so the original end isn't re-detected after ThanksWindow closes
                        _sessionTracker.Reset();
                    }
                    else if (sessionGap.Kind == SessionGapKind.WarningStarted)
                    {
                        // Schedule-change warning: show the countdown before locking
                        _logger.LogWarning(
                            "ACTION: SCHEDULE CHANGE - booking {BookingId} was {Reason} while the bay is in use (now: {NewStart} - {NewEnd}). Showing a {Seconds}s warning before locking.",
                            sessionGap.BookingId, sessionGap.Reason,
                            sessionGap.Replacement?.StartTime.ToLocalTime().ToString("HH:mm") ?? "-",
                            sessionGap.Replacement?.EndTime.ToLocalTime().ToString("HH:mm") ?? "-",
                            sessionGap.WarningRemaining.TotalSeconds);
                        // Shows the countdown for the warning time the tracker reported, with the
                        // follow-up flag set to true.
                        _windowManager.ShowTimerWindow(sessionGap.WarningRemaining, true);
                        stateChanged = true;
                        statusMessage = $"Schedule-change warning shown - booking {sessionGap.Reason}";
                    }
                    else if (sessionGap.Kind == SessionGapKind.WarningRunning)
                    {
                        // Running out the warning window - nothing else to do this tick
                        _logger.LogDebug("Schedule-change warning for booking {BookingId} running - {Remaining:F0}s left",
                            sessionGap.BookingId, sessionGap.WarningRemaining.TotalSeconds);
                    }
                    else if (sessionGap.Kind == SessionGapKind.WarningElapsed)
                    {
                        // Re-check the schedule before showing ThanksWindow
                        if (await RecheckScheduleBeforeLockAsync())
                        {
                            // The re-check confirmed the change. The tracker is cleared first so
                            // the ended session is not detected again, then the countdown is
                            // closed, and the post-booking transition begins before ThanksWindow
                            // opens so the lock-screen and projector-off paths stand back. When
                            // the re-check fails, nothing happens this pass and a later pass
                            // evaluates again.
                            _logger.LogInformation("ACTION: Schedule-change warning elapsed and re-check confirmed - showing ThanksWindow");
                            _sessionTracker.Reset();
                            _windowManager.CloseTimerWindow();
                            _windowManager.BeginPostBookingTransition();
                            _windowManager.ShowThanksWindow();
                            stateChanged = true;
                            statusMessage = $"ThanksWindow shown - booking {sessionGap.Reason} (schedule change)";
                        }
                    }
                    else if (isTimerWindowVisible)
                    {
                        _logger.LogDebug("TimerWindow is visible - skipping MainWindow show (TimerWindow will handle transition to ThanksWindow)");
                    }
                    else if (bookingJustEnded)
                    {
                        // Booking just ended: go directly to ThanksWindow instead of showing MainWindow
                        _logger.LogInformation("ACTION: Booking just ended (detected via state tracking) - showing ThanksWindow instead of MainWindow");
                        // Same sequence as the warning path, without closing a timer: reset the
                        // tracker, mark the transition, then show ThanksWindow.
                        _sessionTracker.Reset();
                        _windowManager.BeginPostBookingTransition(); // Prevent race condition
                        _windowManager.ShowThanksWindow();
                        stateChanged = true;
                        statusMessage = "ThanksWindow shown - booking ended (detected via state tracking)";
                    }
                    else if (sessionGap.Kind == SessionGapKind.DataUnavailable)
                    {
                        // Network issue: the end is not confirmed - keep the bay exactly as it is
                        _logger.LogWarning(
                            "NETWORK ISSUE DETECTED: Booking {BookingId} data is unconfirmed and end time {EndTime} has not passed yet (Now: {Now}). Keeping screen unlocked - NOT showing lock screen.",
                            sessionGap.BookingId, sessionGap.LastKnownEndUtc?.ToLocalTime(), DateTime.Now);
                    }
                    else
                    {
                        // No bookings and lock screen not visible - show lock screen
                        _logger.LogInformation("ACTION: No bookings and lock screen not visible - showing lock screen and turning off projector");
                        // Clean idle: the tracker is cleared, the lock screen shown and the idle
                        // flag set, so following identical passes take the early skip.
                        _sessionTracker.Reset();
                        _windowManager.ShowMainWindow("CheckBookingStatusAsync");
                        _lastKnownIdleState = true;
                        stateChanged = true;
                        statusMessage = "Main window shown - no active or upcoming booking";
                    }
                }
                else if (current == null && upcoming == null)
                {
                    if (sessionGap.Kind == SessionGapKind.DataUnavailable)
                    {
                        _logger.LogWarning(
                            "NETWORK ISSUE DETECTED: Booking {BookingId} data is unconfirmed and end time {EndTime} has not passed yet (Now: {Now}). NOT transitioning to idle state - keeping projector on.",
                            sessionGap.BookingId, sessionGap.LastKnownEndUtc?.ToLocalTime(), DateTime.Now);
                    }
                    else
                    {
                        // No bookings - reconcile the projector with the visible lock screen
                        _logger.LogInformation("ACTION: No bookings - reconciling projector with the visible lock screen");
                        // With the lock screen already up, only the projector is brought in line.
                        // The idle flag and tracker reset match the branch above.
                        await _projectorAutomation.ReconcileAsync(_windowManager.IsLocked);
                        _lastKnownIdleState = true;
                        _sessionTracker.Reset();
                    }
                }
                else
                {
                    _lastKnownIdleState = false;
                    _logger.LogInformation("NO ACTION: Current state is appropriate for booking situation");
                }

                // Send status update on state changes
                if (stateChanged)
                {
                    // Status goes out only when a window actually changed. Showing an open timer
                    // window again, or a pass that changes nothing, reports nothing.
                    await SendStatusUpdateAsync(statusMessage);
                }

                _logger.LogInformation("=== CheckBookingStatusAsync END ===");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in CheckBookingStatusAsync");
            }
            finally
            {
                // Reached only after the lock was acquired, because the early return comes before
                // the try.
                _checkStatusLock.Release();
            }
        }
        
        /// <summary>
        /// Re-reads the schedule right before locking at the end of a schedule-change
        /// warning. Returns false when the re-check found the session again -
        /// the caller then keeps waiting instead of locking.
        /// </summary>
        private async Task<bool> RecheckScheduleBeforeLockAsync()
        {
            // Order: refresh from the service, then any active or ending-soon booking cancels the
            // lock and is observed again, then an upcoming booking also cancels it, and only then
            // does the tracker decide. Only Ended or WarningElapsed return true. DataUnavailable
            // or any other kind keeps the bay unlocked.
            _logger.LogInformation("Schedule-change warning elapsed - re-checking the schedule before locking");

            await _bookingService.UpdateBookingsAsync();

            var state = await GetBookingStateAsync();
            var registeredBooking = state.Current ?? state.EndingSoon;
            if (registeredBooking != null)
            {
                _logger.LogInformation("Re-check: booking {BookingId} is active - not locking", registeredBooking.Id);
                _sessionTracker.Observe(registeredBooking);
                return false;
            }

            if (state.Upcoming != null)
            {
                _logger.LogInformation("Re-check: booking {BookingId} starts shortly - not locking", state.Upcoming.Id);
                return false;
            }

            var observedBookings = await _bookingService.GetBookingsAsync();
            var sessionGap = _sessionTracker.EvaluateNoActiveBooking(
                observedBookings,
                _bookingService.BookingDataIsTrusted,
                DateTime.UtcNow,
                ScheduleChangeWarningPeriod);

            if (sessionGap.Kind == SessionGapKind.Ended || sessionGap.Kind == SessionGapKind.WarningElapsed)
                return true;

            _logger.LogWarning(
                "Re-check could not confirm the schedule change ({Kind}) - keeping the bay unlocked for now",
                sessionGap.Kind);
            return false;
        }
 
        /// <summary>
        /// Diagnostic: records whether SignalR was connected and the internet available
        /// when an unlock happens. Observation only, never changes behaviour.
        /// </summary>
        private void LogUnlockDiagnostics(string trigger, Booking booking)
        {
            // The delta is measured from booking start in UTC. Unlocking at 17:55 for an 18:00
            // start logs -5.00, and an unlock after the start logs a positive value. The clock
            // offset and sync state come from AppClock.
            var utcNow = DateTime.UtcNow;
            var deltaMinutes = (utcNow - booking.StartTime).TotalMinutes;

            _logger.LogInformation(
                "⏱️ UNLOCK DIAGNOSTICS | Trigger={Trigger} | Booking={BookingId} | StartUtc={StartUtc:O} | NowUtc={NowUtc:O} | DeltaFromStartMin={Delta:F2} | ExpectedUnlockBeforeMin={UnlockBefore} | SignalRConnected={SignalR} | InternetAvailable={Internet} | ClockSkewSec={SkewSec:F1} (synced={Synced})",
                trigger,
                booking.Id,
                booking.StartTime,
                utcNow,
                deltaMinutes,
                Booking.GetUnlockMinutesBeforeBooking(),
                _signalRService.IsConnected,
                _apiService.IsInternetAvailable(),
                AppClock.Offset.TotalSeconds,
                AppClock.HasSynced);
        }

        /// <summary>
        /// The window is two minutes either side of the current end, so a booking that starts
        /// slightly before the end also counts. Example: end 19:00. A booking at 19:01 or at 18:59
        /// gives true, and one at 19:05 gives false. The current booking and cancelled ones are
        /// excluded. Any failure returns false, so callers treat the session as having no
        /// follow-up.
        /// </summary>
        private async Task<bool> HasBookingImmediatelyAfterAsync(Booking currentBooking)
        {
            try
            {
                var bookings = await _bookingService.GetBookingsAsync();

                // A booking starting within two minutes of the current booking's end
                var windowStart = currentBooking.EndTime.AddMinutes(-2);
                var windowEnd = currentBooking.EndTime.AddMinutes(2);

                var adjacentBooking = bookings.FirstOrDefault(b =>
                    b.Id != currentBooking.Id && !b.IsCanceled &&
                    b.StartTime >= windowStart && b.StartTime <= windowEnd);

                var hasBookingAfter = adjacentBooking != null;
                
                if (hasBookingAfter)
                {
                    // A positive difference means the next booking starts after this one ends, a
                    // negative one that it starts before. Only the absolute value is logged, with
                    // the matching word.
                    var timeDiff = (adjacentBooking!.StartTime - currentBooking.EndTime).TotalMinutes;
                    _logger.LogInformation("Detected booking immediately after current: {NextBookingId} starts at {NextStartTime} ({TimeDiff:F2} minutes {Direction} current booking end time)",
                        adjacentBooking.Id, adjacentBooking.StartTime, Math.Abs(timeDiff), timeDiff >= 0 ? "after" : "before");
                }
                else
                {
                    _logger.LogDebug("No booking immediately after current booking (checked ±2 minute window around {EndTime})", currentBooking.EndTime);
                }
                
                return hasBookingAfter;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking for booking after");
                return false;
            }
        }

        /// <summary>
        /// The booking service's own change event runs the same refresh, check and status sequence
        /// as the SignalR handlers, on the UI thread.
        /// </summary>
        private void OnBookingChanged(object sender, Models.Events.BookingChangedEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    await UpdateDisplayAsync();
                    await CheckBookingStatusAsync();
                    await SendStatusUpdateAsync("Booking state changed");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating display after booking change");
                }
            });
        }

        /// <summary>
        /// async void fits the timer event's signature. The awaited method logs its own failures.
        /// </summary>
        private async void OnBookingUpdateTick(object? sender, EventArgs e)
        {
            await UpdateBookingsAsync();
        }

        private async void OnBookingCheckTick(object? sender, EventArgs e)
        {
            await CheckBookingStatusAsync();
        }

        /// <summary>
        /// Stores the services, builds both commands and subscribes to advertisement, settings,
        /// pause, connectivity, projector, license, timer, booking, configuration and SignalR
        /// events before starting InitializeAsync, so events raised during start-up already reach
        /// their handlers. InitializeAsync is not awaited, so the constructor returns while
        /// start-up continues.
        /// </summary>
        public MainWindowViewModel(
            IBookingService bookingService,
            IWindowManager windowManager,
            ITimerService timerService,
            IConfigurationService configService,
            IApplicationInitializer applicationInitializer,
            IDialogService dialogService,
            ILogger<MainWindowViewModel> logger,
            SecurityCodes securityCodes,
            ISignalRService signalRService,
            IProjectorController projectorController,
            ScreenStatusService screenStatusService,
            IBookingOrchestrationService bookingOrchestration,
            IProjectorAutomationService projectorAutomation,
            ILicenseService licenseService,
            IQRCodeService qrCodeService,
            IAdvertisementService advertisementService,
            IAppSettingsService appSettingsService,
            ILocalizationService localizationService,
            IScreenPauseService screenPauseService,
            IApiService apiService,
            IPauseCodeValidationService pauseCodeValidationService,
            IApplicationLifecycleService applicationLifecycle)
        {
            _bookingService = bookingService;
            _windowManager = windowManager;
            _timerService = timerService;
            _configService = configService;
            _applicationInitializer = applicationInitializer;
            _dialogService = dialogService;
            _signalRService = signalRService;
            _logger = logger;
            _securityCodes = securityCodes;
            _projectorController = projectorController;
            _screenStatusService = screenStatusService;
            _bookingOrchestration = bookingOrchestration;
            _projectorAutomation = projectorAutomation;
            _licenseService = licenseService;
            _qrCodeService = qrCodeService;
            _advertisementService = advertisementService;
            _appSettingsService = appSettingsService;
            _localizationService = localizationService;
            _screenPauseService = screenPauseService;
            _apiService = apiService;
            _pauseCodeValidationService = pauseCodeValidationService;
            _applicationLifecycle = applicationLifecycle;

            // Both commands are async relay commands that receive the entered text as a string
            // parameter.
            PauseCommand = new AsyncRelayCommand<string>(HandleCodeInputAsync);
            ShowSettingsCommand = new AsyncRelayCommand<string>(HandleSettingsCodeAsync);
            
            // Subscribe to events BEFORE initialization
            _advertisementService.AdvertisementChanged += OnAdvertisementChanged;
            _advertisementService.LogoChanged += OnLogoChanged; // Subscribe to logo changes

            // Subscribe to app settings updates for real-time UI refresh
            _appSettingsService.SettingsUpdated += OnAppSettingsUpdated;

            // Subscribe to screen pause/resume events
            _screenPauseService.PauseStateChanged += OnScheduledPauseStateChanged;
            _screenPauseService.ApiPauseStateChanged += OnApiPauseStateChanged;

            // Subscribe to connectivity restoration to re-fetch all API-dependent data
            _applicationInitializer.ConnectivityRestored += OnConnectivityRestored;
            
            // Projector and license subscriptions live in small helpers. SetupEventHandlers adds
            // the timer, booking, configuration and SignalR ones.
            SubscribeToProjectorEvents();
            SubscribeToLicenseEvents(); // Subscribe to license validation events
            SetupEventHandlers();
            InitializeAsync();
        }
        
        /// <summary>
        /// Both images are fetched in work queued on the UI thread. A failure in either is logged
        /// and keeps whatever was already assigned, so the blurred copy can lag one advertisement
        /// behind when only its fetch fails.
        /// </summary>
        private void OnAdvertisementChanged(object? sender, EventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    CurrentAdvertisement = await _advertisementService.GetCurrentAdvertisementAsync();
                    
                    // Update blurred background too - fetch from API endpoint
                    CurrentAdvertisementBlurred = await _advertisementService.GetCurrentAdvertisementBlurredAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating advertisement");
                }
            });
        }

        private void OnLogoChanged(object? sender, EventArgs e)
        {
            // The logo is fetched on the UI thread. Assigning CurrentLogo re-runs the squareness
            // check in OnCurrentLogoChanged.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    CurrentLogo = await _advertisementService.GetCurrentLogoAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating logo");
                }
            });
        }

        /// <summary>
        /// Generated hook that runs on every CurrentLogo change. Example: 400×360 gives 400/360 ≈
        /// 1.11, which is within 1.2, so square. 600×400 gives 1.5, so not square. A null image or
        /// a zero dimension counts as not square, which also keeps the division below from dividing
        /// by zero.
        /// </summary>
        partial void OnCurrentLogoChanged(BitmapImage? value)
        {
            if (value == null || value.PixelWidth <= 0 || value.PixelHeight <= 0)
            {
                IsLogoSquare = false;
                return;
            }

            var longSide = Math.Max(value.PixelWidth, value.PixelHeight);
            var shortSide = Math.Min(value.PixelWidth, value.PixelHeight);
            IsLogoSquare = (double)longSide / shortSide <= SquareLogoToleranceRatio;
        }

        partial void OnSimulatorNameChanged(string? value)
        {
            // Runs only when the generated setter sees a different name. A change to the settings
            // override instead reaches the branding through the direct call in
            // OnAppSettingsUpdated.
            UpdateSimulatorBranding(value);
        }

        /// <summary>
        /// Handle app settings updates from API - refreshes UI properties in real-time
        /// </summary>
        private void OnAppSettingsUpdated(object? sender, AppSettings settings)
        {
            // Invoke blocks the raising thread until the UI is updated. Culture is applied first
            // so the unlock text and the clock strings that follow use the new language and time
            // format.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _logger.LogInformation("App settings updated event received - updating UI properties");

                UpdateCultureFromSettings(settings.Language);

                // A missing phone number falls back to the built-in default shown at start-up.
                PhoneNumber = settings.PhoneNumber ?? "123-12 34 56";

                if (!string.IsNullOrWhiteSpace(settings.HelpPromptText))
                {
                    HelpPromptText = settings.HelpPromptText;
                    if (HelpPromptText.Contains("?") && !settings.HelpPromptText.Contains("?"))
                    {
                        _logger.LogWarning("HelpPromptText contains question marks, possible UTF-8 encoding issue. Original: {Original}, Decoded: {Decoded}",
                            settings.HelpPromptText, HelpPromptText);
                    }
                }
                else
                {
                    HelpPromptText = _localizationService.GetString("NeedHelp");
                }

                // Branding is re-resolved with the current raw name because the settings may carry
                // a name override.
                UpdateUnlockInfoText();
                UpdateSimulatorBranding(SimulatorName);

                // Clock and date are redrawn immediately instead of on the next tick, so a
                // language change shows at once.
                var timeFormat = _localizationService.GetTimeFormat();
                var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _configService.DisplayTimeZone);
                CurrentTime = now.ToString(timeFormat, _currentCulture);
                CurrentDate = now.ToString("dddd d MMMM", _currentCulture);

                _logger.LogInformation("Updated PhoneNumber: '{PhoneNumber}', HelpPromptText: '{HelpPromptText}', UnlockInfoText: '{UnlockInfoText}', Culture: '{Culture}', TimeFormat: '{TimeFormat}'",
                    PhoneNumber, HelpPromptText, UnlockInfoText, _currentCulture.Name, timeFormat);
            });
        }

        /// <summary>
        /// Updates the current culture and the UI strings based on the language code from API
        /// </summary>
        /// <param name="languageCode">Language code from API (e.g., "sv", "en", "no", "da", "fi")</param>
        private void UpdateCultureFromSettings(string languageCode)
        {
            // Five short codes map to full cultures. Anything else passes through unchanged, so
            // "de" or "en-GB" reach CultureInfo as given, and null becomes en-US. The localization
            // service receives the code before the culture is built, so it switches even when
            // CultureInfo then rejects the code. Only CultureNotFoundException is caught, and it
            // resets the culture to en-US.
            try
            {
                // The API returns short language codes, C# needs full culture codes
                languageCode = languageCode?.Trim() ?? "en-US";
         
                // Map short codes to full culture codes
                string cultureCode = languageCode.ToLowerInvariant() switch
                {
                    "sv" => "sv-SE",  // Swedish (Sweden)
                    "en" => "en-US",  // English (United States)
                    "no" => "nb-NO",  // Norwegian Bokmål (Norway)
                    "da" => "da-DK",  // Danish (Denmark)
                    "fi" => "fi-FI",  // Finnish (Finland)
                    // For any other code, use as-is if it's already a full culture code
                    _ => languageCode
                };
                _localizationService.SetLanguage(cultureCode);

                var newCulture = new System.Globalization.CultureInfo(cultureCode);
                // The field is replaced only when the culture name differs, which keeps the log
                // quiet when identical settings arrive repeatedly.
                if (_currentCulture.Name != newCulture.Name)
                {
                    _currentCulture = newCulture;
                    _logger.LogInformation("Updated culture to: {Culture}", _currentCulture.Name);
                }
            }
            catch (System.Globalization.CultureNotFoundException ex)
            {
                _logger.LogWarning(ex, "Invalid culture code: {LanguageCode}, falling back to en-US", languageCode);
                _currentCulture = new System.Globalization.CultureInfo("en-US");
            }
        }

        /// <summary>
        /// Splits configured branding into the name itself and its "powered by" suffix.
        /// Called on every <see cref="SimulatorName"/> change.
        /// </summary>
        private void UpdateSimulatorBranding(string? rawName)
        {
            // The resolver receives the raw configured name and the optional override from
            // settings, and returns the display name and suffix. Both bound properties are then
            // set through SetProperty.
            _logger.LogInformation("UpdateSimulatorBranding called with: '{RawName}'", rawName);
    
            // Check if custom name override is set in settings
            var customName = _appSettingsService?.CurrentSettings?.SimulatorName;
    
            // Use centralized resolver
            var result = SimulatorBrandingResolver.Resolve(rawName, customName);
    
            DisplaySimulatorName = result.DisplayName;
            PoweredByText = result.PoweredByText;
    
            _logger.LogInformation("Final branding - DisplayName: '{DisplayName}', PoweredBy: '{PoweredBy}' (override: '{Override}')",
                DisplaySimulatorName, PoweredByText, customName ?? "(none)");
        }

        // Initialize all services and data
        private async Task InitializeAsync()
        {
            // Start-up order: application services, then simulator data from the API, then name,
            // language, contact text, unlock text and QR code from settings. Next come the tile
            // and schedule, SignalR, the pause check, and only then the booking-based window
            // decision, so a start in pause mode never shows the lock screen. Images load last.
            // Any exception stops the sequence at that step and shows a failure message in
            // MessageText.
            try
            {
                await _applicationInitializer.InitializeAsync();
                
                // Also refresh simulator data from API to ensure we have the correct name and facility branding
                await _configService.RefreshSimulatorDataFromApiAsync();
                
                // Get initial values
                SimulatorName = _configService.SimulatorName;
                
                // Get configurable app settings (already loaded during app startup)
                var settings = _appSettingsService.CurrentSettings;
                
                // Apply the language from settings
                UpdateCultureFromSettings(settings.Language);

                // Set contact information from settings
                PhoneNumber = settings.PhoneNumber ?? "123-12 34 56";
                
                // Set help prompt text from settings
                HelpPromptText = !string.IsNullOrWhiteSpace(settings.HelpPromptText) 
                    ? settings.HelpPromptText 
                    : _localizationService.GetString("NeedHelp");

                // Update unlock info text from settings
                UpdateUnlockInfoText();

                // Generate QR code for booking URL
                UpdateBookingQRCode();

                // Initialize sales/contact screen
                await UpdateDisplayAsync();

                // Initialize SignalR connection only if available
                await InitializeSignalRAsync();

                // Check pause status BEFORE showing lock screen so the lock screen can be
                // suppressed if the app was started while in pause mode.
                await CheckInitialPauseStatusAsync();

                // Check initial booking state (skips showing the lock screen if paused)
                if (!IsInPauseMode)
                {
                    await CheckInitialBookingStateAsync();
                }

                // Load the initial advertisement
                CurrentAdvertisement = await _advertisementService.GetCurrentAdvertisementAsync();
                
                // Load blurred background from API endpoint
                CurrentAdvertisementBlurred = await _advertisementService.GetCurrentAdvertisementBlurredAsync();
                
                // Load the initial logo
                CurrentLogo = await _advertisementService.GetCurrentLogoAsync();

                await SendStatusUpdateAsync("Application initialized");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize MainWindowViewModel");
                MessageText = "Initialization failed. Please check logs.";
            }
        }

        /// <summary>
        /// Each reload step has its own try, so a failing step is logged and the rest still run:
        /// simulator data, settings, advertisements, logo, bookings, SignalR, then a window check
        /// unless paused. The final status is sent even when some steps failed.
        /// </summary>
        private void OnConnectivityRestored(object? sender, EventArgs e)
        {
            _logger.LogInformation("🌐 Connectivity restored event received - re-fetching all API-dependent data");

            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    try
                    {
                        await _configService.RefreshSimulatorDataFromApiAsync();
                        SimulatorName = _configService.SimulatorName;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to refresh simulator data during connectivity recovery");
                    }

                    try
                    {
                        var simulatorId = _configService.GetConfigValue("SimulatorId");
                        // Settings are fetched again by simulator id rather than reused, then
                        // applied in the same order as at start-up: culture first, then texts and
                        // QR code.
                        await _appSettingsService.LoadSettingsAsync(simulatorId);
                        var settings = _appSettingsService.CurrentSettings;
                        UpdateCultureFromSettings(settings.Language);
                        PhoneNumber = settings.PhoneNumber ?? "123-12 34 56";
                        HelpPromptText = !string.IsNullOrWhiteSpace(settings.HelpPromptText)
                            ? settings.HelpPromptText
                            : _localizationService.GetString("NeedHelp");
                        UpdateUnlockInfoText();
                        UpdateBookingQRCode();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to reload app settings during connectivity recovery");
                    }

                    try
                    {
                        await _advertisementService.RefreshAdvertisementAsync();
                        CurrentAdvertisement = await _advertisementService.GetCurrentAdvertisementAsync();
                        CurrentAdvertisementBlurred = await _advertisementService.GetCurrentAdvertisementBlurredAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to refresh advertisements during connectivity recovery");
                    }

                    try
                    {
                        await _advertisementService.RefreshLogoAsync();
                        CurrentLogo = await _advertisementService.GetCurrentLogoAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to refresh logo during connectivity recovery");
                    }

                    try
                    {
                        await _bookingService.UpdateBookingsAsync();
                        await UpdateDisplayAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to refresh bookings during connectivity recovery");
                    }

                    try
                    {
                        await InitializeSignalRAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to initialize SignalR during connectivity recovery");
                    }

                    if (!IsInPauseMode)
                    {
                        await CheckBookingStatusAsync();
                    }

                    await SendStatusUpdateAsync("Connectivity restored - full data reload completed");
                    _logger.LogInformation("✅ Connectivity recovery: All API-dependent data re-fetched successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error during connectivity restoration data reload");
                }
            });
        }

        /// <summary>
        /// Polling cadence follows the connection result straight after initialization: connected
        /// selects the slow fallback and not connected the fast one. On failure the exception is
        /// logged, the cadence is left as it was, and the app carries on using polling alone.
        /// </summary>
        private async Task InitializeSignalRAsync()
        {
            try
            {
                await _signalRService.InitializeAsync();
                
                // Switch the poll fallback to relaxed cadence once connected
                _timerService.SetBookingUpdatePollingMode(_signalRService.IsConnected);
                _logger.LogInformation(
                    "Booking poll fallback set to {Mode} cadence (SignalR connected: {Connected})",
                    _signalRService.IsConnected ? "slow" : "fast",
                    _signalRService.IsConnected);
                
                _logger.LogInformation("SignalR service initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize SignalR service - continuing without SignalR");
            }
        }

        private void SubscribeToProjectorEvents()
        {
            _projectorAutomation.TurnedOff += OnProjectorTurnedOff;
        }
        
        private void SubscribeToLicenseEvents()
        {
            _licenseService.LicenseValidationCompleted += OnLicenseValidationCompleted;
        }
        
        /// <summary>
        /// License results update three bound properties together on the UI thread: the text, the
        /// validity flag and the colour (green #10B981 when valid, red #DC2626 otherwise). A
        /// missing error message reads "Unknown error".
        /// </summary>
        private void OnLicenseValidationCompleted(object? sender, LicenseValidationEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (e.IsValid)
                {
                    LicenseStatus = "License Valid";
                    IsLicenseValid = true;
                    LicenseStatusColor = "#10B981"; // Green
                    _logger.LogInformation("License validation successful in MainWindow");
                }
                else
                {
                    LicenseStatus = "License Invalid: " + (e.ErrorMessage ?? "Unknown error");
                    IsLicenseValid = false;
                    LicenseStatusColor = "#DC2626"; // Red
                    _logger.LogError("License validation failed in MainWindow: {Error}", e.ErrorMessage);
                }
            });
        }

        /// <summary>
        /// Event handler for projector turned off - used to show main window when projector is turned off
        /// </summary>
        private void OnProjectorTurnedOff(object? sender, EventArgs e)
        {
            // Projector automation raises this after turning the projector off. The lock screen is
            // shown only if every guard passes, in this order: a tracked booking whose end has not
            // passed while no booking is active or upcoming (treated as a network gap), a
            // post-booking transition or pending ThanksWindow, pause mode, and finally any active
            // or upcoming booking or manual control.
            _logger.LogInformation("Projector turned off event received - checking if main window should be shown");

            System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    // Get current booking state
                    var state = await GetBookingStateAsync();
                    var isManualControlActive = _projectorAutomation.IsManualControlActive;
                    var isMainWindowVisible = _windowManager.IsMainWindowVisible;
                    
                    _logger.LogInformation("Projector turned off - BookingState: Current={Current}, Upcoming={Upcoming}, ManualControl={ManualControl}, MainWindowVisible={MainWindowVisible}",
                        state.Current?.Id ?? "None", state.Upcoming?.Id ?? "None", isManualControlActive, isMainWindowVisible);

                    // The tracked end is compared with UTC now. With no tracked end, the end
                    // counts as not passed.
                    var hasTrackedBooking = _sessionTracker.TrackedBookingId != null;
                    var trackedEndPassed = _sessionTracker.TrackedEndUtc.HasValue && DateTime.UtcNow >= _sessionTracker.TrackedEndUtc.Value;

                    if (hasTrackedBooking && !trackedEndPassed && !state.HasActiveOrUpcoming)
                    {
                        _logger.LogWarning("NETWORK ISSUE DETECTED in OnProjectorTurnedOff: Booking {BookingId} data is missing but end time {EndTime} has not passed yet. NOT showing lock screen.",
                            _sessionTracker.TrackedBookingId,
                            _sessionTracker.TrackedEndUtc?.ToLocalTime());
                        return;
                    }

                    // Don't show main window if in post-booking transition or delayed ThanksWindow or Pause Mode
                    if (_windowManager.IsInPostBookingTransition || _windowManager.IsDelayedThanksWindowPending)
                    {
                        _logger.LogDebug("Projector turned off during post-booking transition (delayed ThanksWindow pending: {DelayedPending}) - NOT showing lock screen", _windowManager.IsDelayedThanksWindowPending);
                        return;
                    }

                    if (IsInPauseMode)
                    {
                        _logger.LogDebug("Projector turned off during scheduled/API pause - NOT showing lock screen");
                        return;
                    }

                    // Only show main window if there are no bookings and manual control is inactive
                    if (!state.HasActiveOrUpcoming && !isManualControlActive)
                    {
                        _logger.LogInformation("No active/upcoming bookings and no manual control - showing lock screen");
                        _windowManager.ShowMainWindow("OnProjectorTurnedOff");
                        await SendStatusUpdateAsync("Lock screen shown - projector turned off, no bookings");
                    }
                    else
                    {
                        _logger.LogInformation("Not showing lock screen - Reason: {Reason}", 
                            state.HasActiveOrUpcoming ? "Active/upcoming booking present" : "Manual control is active");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling projector turned off event");
                    
                    // The error path repeats the guards, except that the no-bookings condition is
                    // dropped because the state could not be read. If no guard applies, the lock
                    // screen is shown.
                    var hasTrackedBooking = _sessionTracker.TrackedBookingId != null;
                    var trackedEndPassed = _sessionTracker.TrackedEndUtc.HasValue && DateTime.UtcNow >= _sessionTracker.TrackedEndUtc.Value;
                    if (hasTrackedBooking && !trackedEndPassed)
                    {
                        _logger.LogWarning("Error during projector off handling, but booking {BookingId} should still be active. NOT showing lock screen.", _sessionTracker.TrackedBookingId);
                        return;
                    }
                    
                    // Don't show main window if in post-booking transition, delayed ThanksWindow, or Pause Mode (even on error)
                    if (_windowManager.IsInPostBookingTransition || _windowManager.IsDelayedThanksWindowPending)
                    {
                        _logger.LogDebug("Error during projector off handling, but in post-booking transition - NOT showing lock screen");
                        return;
                    }
                    
                    if (IsInPauseMode)
                    {
                        _logger.LogDebug("Error during projector off handling, but scheduled/API pause is active - NOT showing lock screen");
                        return;
                    }
                    
                    // Default behavior - show main window if uncertain
                    _windowManager.ShowMainWindow("OnProjectorTurnedOff");
                }
            });
        }

        /// <summary>
        /// Timer, booking, configuration and SignalR subscriptions. Dispose undoes every one of
        /// them.
        /// </summary>
        private void SetupEventHandlers()
        {
            // Timer events
            _timerService.ClockTick += OnClockTick;
            _timerService.BookingUpdateTick += OnBookingUpdateTick;
            _timerService.BookingCheckTick += OnBookingCheckTick;
            
            // Booking events - immediate response
            _bookingService.BookingChanged += OnBookingChanged;

            // Config events
            _configService.ConfigurationChanged += OnConfigurationChanged;
            
            // SignalR events related to remote commands (booking events are handled by direct subscription)
            _signalRService.OnCommandReceived += OnSignalRCommandReceived;
            
            // Subscribe to direct SignalR booking events
            SubscribeToSignalRBookingEvents();

            // SignalR screen pause/resume events
            _signalRService.OnScreenPauseReceived += OnScreenPauseReceivedFromSignalR;
            _signalRService.OnApiPauseReceived += OnApiPauseReceivedFromSignalR;
        }

        /// <summary>
        /// On each clock tick, redraws clock and date in the display time zone and configured
        /// culture, then re-evaluates the outage banner.
        /// </summary>
        private void OnClockTick(object? sender, EventArgs e)
        {
            var timeFormat = _localizationService.GetTimeFormat();
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _configService.DisplayTimeZone);
            CurrentTime = now.ToString(timeFormat, _currentCulture);
            CurrentDate = now.ToString("dddd d MMMM", _currentCulture);

            // Update the internet outage warning on each tick
            UpdateInternetOutageWarning();
        }

        /// <summary>
        /// Evaluates internet availability and shows/hides the optional warning banner.
        /// </summary>
        private void UpdateInternetOutageWarning()
        {
            try
            {
                // When the internet is back, the outage start is forgotten and the banner hidden,
                // so a later outage starts its grace period afresh.
                if (_apiService.IsInternetAvailable())
                {
                    if (_internetOutageStartUtc != null)
                    {
                        _logger.LogInformation("🌐 Internet connectivity restored - hiding outage warning (outage started {OutageStartUtc})", _internetOutageStartUtc);
                        _internetOutageStartUtc = null;
                    }

                    IsInternetUnavailable = false;
                    return;
                }

                // First tick of an outage - remember when it began
                _internetOutageStartUtc ??= DateTime.UtcNow;

                // Ignore short outages within the grace period
                if (DateTime.UtcNow - _internetOutageStartUtc.Value < InternetOutageGracePeriod)
                    return;

                // Example: failures from 14:00:00. At 14:00:05 only five seconds have passed,
                // under the grace period, so nothing shows. From 14:00:10 on, the banner text is
                // rebuilt each tick with 14:00 formatted in display time, while the flag and the
                // warning log are set only once.
                var timeFormat = _localizationService.GetTimeFormat();
                var outageStart = TimeZoneInfo.ConvertTimeFromUtc(_internetOutageStartUtc.Value, _configService.DisplayTimeZone);
                InternetWarningText = string.Format(_localizationService.GetString("InternetOutageWarning"), outageStart.ToString(timeFormat, _currentCulture));

                if (!IsInternetUnavailable)
                {
                    IsInternetUnavailable = true;
                    _logger.LogWarning("⚠️ Internet outage detected (started {OutageStartUtc}) - showing warning banner", _internetOutageStartUtc);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating internet outage warning");
            }
        }

        /// <summary>
        /// A configuration change re-reads the name (which re-derives branding), the unlock text
        /// and the booking QR code. The status update is sent on the thread pool without waiting.
        /// </summary>
        private void OnConfigurationChanged(object? sender, EventArgs e)
        {
            SimulatorName = _configService.SimulatorName;
            UpdateUnlockInfoText();
            UpdateBookingQRCode();
            Task.Run(async () => await SendStatusUpdateAsync("Configuration changed"));
        }

        /// <summary>
        /// Updates the unlock info text and the booking unlock/timer settings from app settings
        /// </summary>
        private void UpdateUnlockInfoText()
        {
            // A custom text from settings is used verbatim. Otherwise the minutes are inserted
            // into the localized SimulatorUnlocksBeforeStart template. Either way, the unlock lead
            // and timer-window minutes are passed to Booking's static setters, so those values
            // follow settings even when a custom text is shown.
            var settings = _appSettingsService.CurrentSettings;
            
            // Use custom text, or the localized string with the unlock time
            if (!string.IsNullOrWhiteSpace(settings.UnlockInfoText))
            {
                UnlockInfoText = settings.UnlockInfoText;
                _logger.LogDebug("Using custom unlock info text from settings: {UnlockInfoText}", UnlockInfoText);
            }
            else
            {
                var unlockMinutes = settings.UnlockBeforeBookingMinutes;
                var resourceString = _localizationService.GetString("SimulatorUnlocksBeforeStart");
                UnlockInfoText = string.Format(resourceString, unlockMinutes);
                _logger.LogDebug("Generated unlock info text from localized string with {UnlockMinutes} minutes: {UnlockInfoText}", unlockMinutes, UnlockInfoText);
            }
            
            // Update Booking model settings (runtime, no restart needed)
            Booking.SetUnlockMinutesBeforeBooking(settings.UnlockBeforeBookingMinutes);
            Booking.SetTimerWindowMinutes(settings.TimerWindowMinutes);
            _logger.LogDebug("Updated Booking settings - UnlockMinutes: {UnlockMinutes}, TimerWindowMinutes: {TimerMinutes}", 
                settings.UnlockBeforeBookingMinutes, settings.TimerWindowMinutes);
        }

        /// <summary>
        /// Updates the booking QR code with the current facility/simulator configuration.
        /// Falls back to a general booking page when no booking URL is configured.
        /// </summary>
        private void UpdateBookingQRCode()
        {
            try
            {
                // Three levels: the configured booking URL, then a fixed general booking page when
                // it is empty, then that same page again after any exception. If even that fails,
                // the property becomes null and no QR code is shown.
                var bookingUrl = _configService.BookingUrl;
                
                if (!string.IsNullOrEmpty(bookingUrl))
                {
                    _logger.LogDebug("Generating QR code for booking URL: {BookingUrl}", bookingUrl);
                    BookingQRCode = _qrCodeService.GenerateQRCode(bookingUrl);
                }
                else
                {
                    // Fallback: generate QR code to a general booking page
                    _logger.LogWarning("Booking URL is empty - facility/simulator not configured. Generating placeholder QR code.");
                    var fallbackUrl = "https://www.booking-portal.example"; // Main booking page
                    BookingQRCode = _qrCodeService.GenerateQRCode(fallbackUrl);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update booking QR code");
                
                // Last resort fallback - try to generate a basic QR code
                try
                {
                    var fallbackUrl = "https://www.booking-portal.example";
                    BookingQRCode = _qrCodeService.GenerateQRCode(fallbackUrl);
                }
                catch
                {
                    BookingQRCode = null; // Absolute last resort - show nothing
                }
            }
        }

        /// <summary>
        /// Mirrors every subscription from the constructor and SetupEventHandlers, so afterwards
        /// the view model receives no further events. Only ScreenStatusService and the two booking
        /// semaphores are disposed here.
        /// </summary>
        public void Dispose()
        {
            _timerService.ClockTick -= OnClockTick;
            _advertisementService.AdvertisementChanged -= OnAdvertisementChanged;
            _advertisementService.LogoChanged -= OnLogoChanged; // Unsubscribe from logo changes
            _appSettingsService.SettingsUpdated -= OnAppSettingsUpdated;
            _timerService.BookingUpdateTick -= OnBookingUpdateTick;
            _timerService.BookingCheckTick -= OnBookingCheckTick;
            _bookingService.BookingChanged -= OnBookingChanged;
            _configService.ConfigurationChanged -= OnConfigurationChanged;
            _signalRService.OnCommandReceived -= OnSignalRCommandReceived;
            _applicationInitializer.ConnectivityRestored -= OnConnectivityRestored;
            
            // Unsubscribe from SignalR booking events
            _signalRService.OnNewBookingReceived -= OnNewBookingReceivedFromSignalR;
            _signalRService.OnBookingUpdated -= OnBookingUpdatedFromSignalR;
            _signalRService.OnBookingDeleted -= OnBookingDeletedFromSignalR;
            _signalRService.OnConnectionStatusChanged -= OnSignalRConnectionStatusChanged;
            
            // Unsubscribe from SignalR screen pause/resume events
            _signalRService.OnScreenPauseReceived -= OnScreenPauseReceivedFromSignalR;
            _signalRService.OnApiPauseReceived -= OnApiPauseReceivedFromSignalR;
            _screenPauseService.PauseStateChanged -= OnScheduledPauseStateChanged;
            _screenPauseService.ApiPauseStateChanged -= OnApiPauseStateChanged;
            
            // Unsubscribe from projector events
            _projectorAutomation.TurnedOff -= OnProjectorTurnedOff;
            
            _licenseService.LicenseValidationCompleted -= OnLicenseValidationCompleted;
            
            _screenStatusService?.Dispose();
            _updateBookingsLock?.Dispose();
            _checkStatusLock?.Dispose();
        }

        /// <summary>
        /// Retrieves booking state via the orchestration service.
        /// </summary>
        private async Task<BookingState> GetBookingStateAsync()
        {
            // The orchestration service returns a tuple. Wrapping it keeps the HasActiveOrUpcoming
            // rule in one place.
            var (current, upcoming, endingSoon) = await _bookingOrchestration.GetBookingStateSnapshotAsync();
            return new BookingState(current, upcoming, endingSoon);
        }

        /// <summary>
        /// Extracts a request ID from a heartbeat payload (JSON string or any object that
        /// stringifies to JSON).
        /// </summary>
        private static string ExtractRequestId(object? data, ILogger logger)
        {
            // A string payload is parsed directly and anything else through ToString, so an object
            // whose ToString yields JSON also works. Example: {"requestId":"abc"} returns "abc".
            // The property name is matched case-sensitively. A missing property, invalid JSON, or
            // a non-string value (GetString throws, and it is caught) all give an empty string,
            // which HandleHeartbeatRequest replaces with a new GUID.
            try
            {
                if (data == null)
                {
                    logger.LogWarning("HeartbeatRequest received without payload");
                    return string.Empty;
                }

                // JSON string payload (or anything else that stringifies to JSON)
                var jsonText = data as string ?? data.ToString();
                if (string.IsNullOrWhiteSpace(jsonText))
                {
                    return string.Empty;
                }

                using var document = System.Text.Json.JsonDocument.Parse(jsonText);
                if (document.RootElement.TryGetProperty("requestId", out var element))
                {
                    return element.GetString() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to parse HeartbeatRequest payload");
            }

            return string.Empty;
        }

        /// <summary>
        /// Failures are only logged, so status reporting never breaks the caller's flow, and
        /// callers can await it without their own try.
        /// </summary>
        private async Task SendStatusUpdateAsync(string reason)
        {
            try
            {
                _logger.LogDebug("Sending status update: {Reason}", reason);
                await _screenStatusService.SendImmediateStatusUpdateAsync(reason);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending status update for reason: {Reason}", reason);
            }
        }

        // Screen pause/resume methods
        
        /// <summary>
        /// Check initial pause status on app startup via API
        /// </summary>
        private async Task CheckInitialPauseStatusAsync()
        {
            try
            {
                // A SimulatorId that is not a GUID is passed as null rather than failing the
                // check.
                Guid? spaceId = Guid.TryParse(_configService.GetConfigValue("SimulatorId"), out var id) ? id : null;
                _logger.LogInformation(" [SCREEN-PAUSE] Checking initial pause status for SpaceId: {SpaceId}", spaceId?.ToString() ?? "(none)");
                var pauseStatus = await _screenPauseService.CheckPauseStatusAsync(spaceId);
                
                // Only an explicit IsPaused of true pauses. A null status, false or any exception
                // leaves the app unpaused, so the normal booking decision runs next.
                if (pauseStatus?.IsPaused == true)
                {
                    _logger.LogInformation(" [SCREEN-PAUSE] App starting in paused state - Schedule: {ScheduleName}, EndsAt: {EndsAt}",
                        pauseStatus.ScheduleName ?? "(unknown)",
                        pauseStatus.PauseEndsAt?.ToLocalTime().ToString("g") ?? "(unknown)");
                    
                    IsInPauseMode = true;
                    _windowManager.HideMainWindow("CheckInitialPauseStatusAsync");
                    await SendStatusUpdateAsync("App started in scheduled pause state");
                }
                else
                {
                    _logger.LogInformation(" [SCREEN-PAUSE] No active pause schedule - showing lock screen normally");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, " [SCREEN-PAUSE] Failed to check initial pause status - defaulting to active");
            }
        }
        
        /// <summary>
        /// Handle screen pause event from SignalR
        /// </summary>
        private void OnScreenPauseReceivedFromSignalR(ScreenPauseEvent pauseEvent)
        {
            // Both SignalR pause handlers only forward the message to the pause service. The
            // window changes happen in OnScheduledPauseStateChanged and OnApiPauseStateChanged,
            // which are subscribed to that service's events.
            _logger.LogInformation(" [SIGNALR] Screen pause event received - IsPaused: {IsPaused}, Schedule: {ScheduleName}",
                pauseEvent.IsPaused, pauseEvent.ScheduleName ?? "(none)");
                
            _screenPauseService.HandlePauseEvent(pauseEvent);
        }
        
        /// <summary>
        /// Handle API pause event from SignalR
        /// </summary>
        private void OnApiPauseReceivedFromSignalR(ApiPauseMessage apiPauseMessage)
        {
            _logger.LogWarning(" [SIGNALR] API pause event received - IsPaused: {IsPaused}, Reason: {Reason}, Source: {Source}",
                apiPauseMessage.IsPaused, apiPauseMessage.Reason ?? "(none)", apiPauseMessage.Source ?? "(none)");
                
            _screenPauseService.HandleApiPauseEvent(apiPauseMessage);
        }
        
        /// <summary>
        /// Handle scheduled pause state change from ScreenPauseService
        /// </summary>
        private void OnScheduledPauseStateChanged(object? sender, ScreenPauseEvent e)
        {
            // A pause start hides the lock screen, leaving the bay open. A pause end clears the
            // idle flag so CheckBookingStatusAsync cannot take its early skip. It then shows the
            // lock screen first and lets the booking check hide it again if a booking is current
            // or upcoming.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (e.IsPaused)
                    {
                        _logger.LogInformation(" [SCREEN-PAUSE] Scheduled pause started - hiding lock screen. Schedule: {ScheduleName}, EndsAt: {EndsAt}",
                            e.ScheduleName ?? "(unknown)",
                            e.PauseEndsAt?.ToLocalTime().ToString("g") ?? "(unknown)");
                        
                        IsInPauseMode = true;
                        _windowManager.HideMainWindow("OnScheduledPauseStateChanged");
                        await SendStatusUpdateAsync($"Scheduled pause started: {e.ScheduleName}");
                    }
                    else
                    {
                        _logger.LogInformation(" [SCREEN-PAUSE] Scheduled pause ended - resuming normal operation");
                        
                        IsInPauseMode = false;
                        _lastKnownIdleState = false;
                        
                        _windowManager.ShowMainWindow("OnScheduledPauseStateChanged");
                        await CheckBookingStatusAsync();
                        await SendStatusUpdateAsync("Scheduled pause ended - resumed normal operation");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, " [SCREEN-PAUSE] Error handling pause state change");
                }
            });
        }
        
        /// <summary>
        /// Handle API pause state change from ScreenPauseService (API source)
        /// </summary>
        private void OnApiPauseStateChanged(object? sender, ApiPauseMessage e)
        {
            // An API outage opens the bay in the same way as a pause. Recovery shows the lock
            // screen, refreshes bookings, re-initializes SignalR only when it is disconnected,
            // then runs the full booking check and sends status. The refresh and SignalR steps
            // each fail on their own without stopping the rest.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (e.IsPaused)
                    {
                        _logger.LogWarning(" [API-PAUSE] API outage detected - unlocking screen. Reason: {Reason}, Source: {Source}, PauseUntil: {PauseUntil}",
                            e.Reason ?? "(unknown)",
                            e.Source ?? "(unknown)",
                            e.PauseUntil?.ToLocalTime().ToString("g") ?? "(unknown)");
                        
                        IsInPauseMode = true;
                        _windowManager.HideMainWindow("OnApiPauseStateChanged");
                        await SendStatusUpdateAsync("API outage - screen unlocked: " + e.Reason);
                    }
                    else
                    {
                        _logger.LogInformation("✅ [API-PAUSE] API recovered - resuming normal operation. Reason: {Reason}", e.Reason ?? "(unknown)");
                        
                        IsInPauseMode = false;
                        _lastKnownIdleState = false;
                        
                        _windowManager.ShowMainWindow("OnApiPauseStateChanged");
                        
                        // Re-fetch bookings and refresh display data after API recovery
                        try
                        {
                            await _bookingService.UpdateBookingsAsync();
                            await UpdateDisplayAsync();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to refresh bookings after API recovery");
                        }
                        
                        // Re-initialize SignalR if it went down during the outage
                        if (!_signalRService.IsConnected)
                        {
                            try
                            {
                                await InitializeSignalRAsync();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Failed to re-initialize SignalR after API recovery");
                            }
                        }
                        
                        await CheckBookingStatusAsync();
                        await SendStatusUpdateAsync("API recovered - resumed normal operation");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ [API-PAUSE] Error handling API pause state change");
                }
            });
        }

        private async Task HandleCollectLogsAsync(object? data)
        {
            // Only one collection runs at a time; failures are logged, not rethrown.
            Guid requestId = Guid.Empty;
            string? archivePath = null;

            // CompareExchange sets the flag from 0 to 1 atomically. A second request while one is
            // running is rejected without touching the flag, which only the finally below clears.
            if (Interlocked.CompareExchange(ref _logCollectionInProgress, 1, 0) != 0)
            {
                _logger.LogWarning("CollectLogs rejected: another collection is in progress");
                return;
            }

            try
            {
                // The payload may be a System.Text.Json element, a Newtonsoft JObject or any other
                // object, and each is turned into a JObject. requestId must parse as a non-empty
                // GUID, or the request fails before any file is written.
                var request = data is System.Text.Json.JsonElement json ? Newtonsoft.Json.Linq.JObject.Parse(json.GetRawText()) : data as Newtonsoft.Json.Linq.JObject ?? Newtonsoft.Json.Linq.JObject.FromObject(data!);
                if (!Guid.TryParse(request.Value<string>("requestId"), out requestId) || requestId == Guid.Empty)
                    throw new ArgumentException("CollectLogs requires a non-empty UUID requestId.");

                var spaceId = _configService.GetConfigValue("SimulatorId");
                if (string.IsNullOrWhiteSpace(spaceId))
                    throw new InvalidOperationException("No simulator is configured.");

                // The upload target is built from the API service's base URL, which must be
                // absolute, and uses the bearer token that service provides.
                var baseUri = new Uri(_apiService.GetBaseUrl(), UriKind.Absolute);
                var token = _apiService.GetBearerToken();

                // Diagnostics packed into the archive: ids, capture time, app version, operating
                // system, local time zone and screen geometry.
                var diagnostics = new {
                    RequestId = requestId, SpaceId = spaceId, FacilityId = _configService.GetConfigValue("FacilityId"),
                    CapturedAtUtc = DateTime.UtcNow, AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                    OperatingSystem = Environment.OSVersion.ToString(), TimeZone = TimeZoneInfo.Local.Id,
                    Screens = ScreenGeometry.DescribeScreens("CollectLogs")
                };
                var logs = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineroData", "logs");
                // A random file name in the temp folder avoids collisions. The path is stored
                // before the archive is created, so the finally deletes even a partly written
                // file.
                archivePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brinero-logs-" + Guid.NewGuid() + ".zip");

                _logger.LogInformation("CollectLogs {RequestId}: collecting logs", requestId);
                
                // 3 minute timeout for archive creation and upload together
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));

                // One three-minute token covers both the archive and the upload, so a slow archive
                // leaves less time for the upload. The HttpClient also stops any single request
                // after two minutes.
                await Task.Run(() => LogCollectionService.CreateArchiveAsync(logs, archivePath, diagnostics, timeout.Token));
                
                // Redirects are not followed automatically
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(2) };
                // spaceId was checked as non-blank above, which the null-forgiving operator relies
                // on.
                await LogCollectionService.UploadAsync(client, baseUri, token, requestId, spaceId!, archivePath, timeout.Token);
                _logger.LogInformation("CollectLogs {RequestId}: upload completed", requestId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CollectLogs {RequestId}: failed", requestId);
            }
            finally
            {
                // Cleanup runs on success and on failure. A delete error is only logged, and the
                // flag is always cleared last.
                if (archivePath != null)
                {
                    try { System.IO.File.Delete(archivePath); } catch (Exception ex) { _logger.LogWarning(ex, "Could not remove temporary log archive"); }
                }
                Interlocked.Exchange(ref _logCollectionInProgress, 0);
            }
        }

        /// <summary>
        /// 0 when idle and 1 while a log collection runs. It is changed only through Interlocked.
        /// </summary>
        private int _logCollectionInProgress;

        [RelayCommand]
        public async Task HandleCodeInputAsync(string code)
        {
            // Codes are compared in order: pause (60 min), long pause (90 min), shutdown,
            // settings. If two configured codes were equal, the earlier one wins. Anything else
            // goes to server-side validation. An empty code is ignored, and exceptions, including
            // those rethrown by the unlock, end in a generic error dialog.
            if (string.IsNullOrEmpty(code))
            {
                return;
            }

            try
            {
                if (code == _securityCodes.PauseCode)
                {
                    await HandleManualUnlockAsync(TimeSpan.FromMinutes(60), "Manual unlock via pause code for 60 minutes");
                }
                else if (code == _securityCodes.LongPauseCode)
                {
                    await HandleManualUnlockAsync(TimeSpan.FromMinutes(90), "Manual unlock via long pause code for 90 minutes");
                }
                else if (code == _securityCodes.ShutdownCode)
                {
                    await HandleShutdownAsync();
                }
                else if (code == _securityCodes.SettingsCode)
                {
                    await OpenSettingsAsync();
                }
                else
                {
                    await HandleApiCodeValidationAsync(code);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling code input");
                await _dialogService.ShowErrorAsync("An error occurred processing the code.", "Error");
            }
        }

        /// <summary>
        /// Handles manual unlock with duration, taking manual control of projector
        /// </summary>
        /// <param name="duration">How long to maintain unlocked state (TimeSpan.Zero or negative = indefinite)</param>
        /// <param name="reason">Reason for the unlock (for logging and status updates)</param>
        private async Task HandleManualUnlockAsync(TimeSpan duration, string reason)
        {
            // Local code path. The unlock semaphore is waited on for at most 100 ms, and a second
            // request arriving meanwhile is dropped. The previous timer is cancelled and a fresh
            // token source created before anything else, so only the newest unlock can expire.
            if (!await _unlockLock.WaitAsync(100)) // Short timeout to prevent UI blocking
            {
                _logger.LogWarning("Manual unlock operation already in progress, ignoring duplicate request");
                return;
            }

            try
            {   
                _logger.LogInformation("Starting manual unlock: {Reason}", reason);
                
                // Cancel any existing manual unlock timer
                await CancelManualUnlockTimerAsync();
                _manualUnlockCancellationTokenSource = new CancellationTokenSource();
                
                // Take manual control BEFORE any window operations
                _projectorAutomation.ResetManualControl(); // in case of pre-existing manual control
              
                // Manual control is taken before the windows change, so any
                // CheckBookingStatusAsync pass from now on keeps the current windows.
                bool success = await _projectorAutomation.HandleManualCommandAsync(true);

                // Close thanks window and other windows, then hide main window
                _windowManager.CloseThanksWindow();
                // Windows are closed and the lock screen hidden whether or not the projector
                // accepted the command. Only the log and status text differ.
                _windowManager.ForceCloseAllWindows();
                _windowManager.HideMainWindow("HandleManualUnlockAsync");

                if (success)
                {
                    _logger.LogInformation("Manual unlock complete - main window hidden, projector on, manual control active for {Duration}", duration);
                }
                else
                {
                    _logger.LogWarning("Manual unlock complete - main window hidden, but the projector did not accept power ON (manual control active for {Duration})", duration);
                }
                
                await _screenStatusService.SendLightweightStatusUpdateAsync(false, false, 
                    success ? $"{reason} - screen unlocked" : $"{reason} - screen unlocked but projector command failed");

                // Start timer to restore normal behavior after duration (skip for indefinite)
                if (duration > TimeSpan.Zero)
                {
                    // The timer is started without being awaited, so this method returns and the
                    // semaphore is released while the delay runs. A zero or negative duration
                    // starts no timer: the unlock lasts until it is cancelled, reset or locked
                    // remotely.
                    StartManualUnlockTimerAsync(duration);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during manual unlock");
                throw;
            }
            finally
            {
                _unlockLock.Release();
            }
        }

        /// <summary>
        /// The token is read once, when the delay begins. Cancelling that source ends the wait with
        /// OperationCanceledException, which is logged as a normal cancel. On expiry the reset runs
        /// on the UI thread: manual control is cleared, the idle flag is cleared so the early skip
        /// cannot apply, and a booking check decides whether to lock.
        /// </summary>
        private async Task StartManualUnlockTimerAsync(TimeSpan duration)
        {
            try
            {
                _logger.LogDebug("Starting manual unlock timer for {Duration}", duration);
                
                // Wait for the specified duration or until cancellation
                await Task.Delay(duration, _manualUnlockCancellationTokenSource?.Token ?? CancellationToken.None);
                
                _logger.LogInformation("Manual unlock timer expired after {Duration} - returning to normal behavior", duration);
       
                // Reset manual control and check bookings
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        _projectorAutomation.ResetManualControl();
              
                        // Clear state so that a natural end after manual unlock will properly detect state changes
                        _lastKnownIdleState = false;
       
                        // Check bookings and adjust window visibility
                        await CheckBookingStatusAsync();
           
                        await SendStatusUpdateAsync("Manual unlock period expired - returned to normal booking behavior");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error resetting after manual unlock timer expired");
                    }
                });
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Manual unlock timer was cancelled");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in manual unlock timer");
            }
        }

        /// <summary>
        /// Takes a local copy, cancels it, waits 10 ms for the delay to see the cancel, then
        /// disposes it and clears the field. When there is no source, there is nothing to do.
        /// </summary>
        private async Task CancelManualUnlockTimerAsync()
        {
            try
            {
                var currentToken = _manualUnlockCancellationTokenSource;
                if (currentToken != null)
                {
                    currentToken.Cancel();
               
                    // Give a brief moment for the timer to respond to cancellation
                    await Task.Delay(10);
 
                    currentToken.Dispose();
                    _manualUnlockCancellationTokenSource = null;
      
                    _logger.LogDebug("Cancelled existing manual unlock timer");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error cancelling manual unlock timer");
            }
        }

        /// <summary>
        /// Shutdown by local code. The status update gets at most two seconds through WhenAny, so a
        /// hanging server cannot block the exit. Timers are stopped and windows closed before
        /// Application.Shutdown runs on the UI thread, and any error still forces Shutdown.
        /// </summary>
        private async Task HandleShutdownAsync()
        {
            try
            {
                _logger.LogInformation("Shutdown code entered - shutting down application");

                // Send final status update with shutdown reason (wait max 2 seconds)
                var shutdownStatusTask = _screenStatusService.SendLightweightStatusUpdateAsync(true, false, "Application shutdown initiated by user");
                await Task.WhenAny(shutdownStatusTask, Task.Delay(2000));
     
                // Cancel any timers
                await CancelManualUnlockTimerAsync();
                
                // Stop all timers  
                _timerService.StopAllTimers();
     
                // Close all windows
                _windowManager.CloseAllWindows();
                
                // Shutdown the application
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    _logger.LogInformation("Application shutdown complete");
                    System.Windows.Application.Current.Shutdown();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during shutdown");
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    System.Windows.Application.Current.Shutdown(); // Force shutdown
                });
            }
        }
        
        // Public method to cancel manual unlock (called from ThanksWindow)
        public async Task CancelManualUnlockAsync(string reason = "Manual unlock cancelled")
        {
            // Prevent overlapping operations
            if (!await _unlockLock.WaitAsync(100)) // Short timeout to prevent UI blocking
            {
                _logger.LogWarning("Cannot cancel manual unlock - operation in progress");
                return;
            }
            
            try
            {
                // Cancels the local timer and hands the projector back to automation, then lets
                // the booking check pick the window: the lock screen when idle, unlocked while a
                // booking runs. Unlike the timed unlock, the whole sequence completes while the
                // semaphore is held.
                await CancelManualUnlockTimerAsync();
    
                // Reset manual control
                _projectorAutomation.ResetManualControl();
          
                // Check bookings and decide what window to show
                await CheckBookingStatusAsync();
  
                _logger.LogInformation("Manual unlock cancelled: {Reason}", reason);
                await SendStatusUpdateAsync($"Manual unlock cancelled: {reason}");
            }
            finally // Always release semaphore
            {
                _unlockLock.Release();
            }
        }

        /// <summary>
        /// Handle API pause code validation with fallback to API
        /// </summary>
        private async Task HandleApiCodeValidationAsync(string code)
        {
            // Server-side codes. A valid Pause or Custom code unlocks for its DurationMinutes, or
            // indefinitely when that is 0 or less. Settings opens the settings dialog, and any
            // other type is refused like a wrong code. Invalid results show the server's message,
            // or the default text when the message is empty or the result is null.
            _logger.LogDebug("Code not matched locally, trying API pause code validation");
            
            var result = await _pauseCodeValidationService.ValidateCodeAsync(code);
            
            if (result != null && result.IsValid)
            {
                _logger.LogInformation("API code validated - Name: {Name}, CodeType: {CodeType}, Duration: {Duration}min",
                    result.Name, result.CodeType, result.DurationMinutes);
                
                // Handle based on code type
                switch (result.CodeType)
                {
                    case "Pause":
                    case "Custom":
                        // Timed unlock when a duration is given, otherwise indefinite
                        if (result.DurationMinutes > 0)
                        {
                            await HandleManualUnlockAsync(
                                TimeSpan.FromMinutes(result.DurationMinutes),
                                $"API pause code '{result.Name}' for {result.DurationMinutes} minutes");
                            break;
                        }
                        // A zero duration makes HandleManualUnlockAsync start no timer, so the bay
                        // stays unlocked until cancelled.
                        await HandleManualUnlockAsync(TimeSpan.Zero, $"API pause code '{result.Name}' - indefinite unlock");
                        break;
                        
                    case "Settings":
                        await OpenSettingsAsync();
                        break;

                    default:
                        _logger.LogWarning("Unrecognised API code type: {CodeType}", result.CodeType);
                        await _dialogService.ShowErrorAsync("Incorrect code. Please try again.", "Error");
                        break;
                }
            }
            else
            {
                var message = result?.Message;
                if (string.IsNullOrEmpty(message))
                    message = "Incorrect code. Please try again.";
                await _dialogService.ShowErrorAsync(message, "Error");
            }
        }
        
        private async Task OpenSettingsAsync()
        {
            _logger.LogInformation("Settings requested");
         
            try
            {
                // Configuration is reloaded and the name refreshed only when the dialog returns
                // true. A cancelled dialog changes nothing.
                if (await _dialogService.ShowSettingsDialogAsync())
                {
                    await _configService.UpdateSimulatorConfigAsync();
                    SimulatorName = _configService.SimulatorName;
           
                    await SendStatusUpdateAsync("Configuration updated");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error showing settings dialog");
                await _dialogService.ShowErrorAsync("Failed to open settings dialog.", "Error");
            }
        }

        [RelayCommand]
        public async Task HandleSettingsCodeAsync(string code)
        {
            // Any other value, including a pause code, is ignored silently on this command.
            if (code == _securityCodes.SettingsCode)
            {
                await OpenSettingsAsync();
            }
        }

        /// <summary>
        /// Remote projector commands. Turning on always unlocks the screen, even when the projector
        /// refuses or throws. Turning off clears manual control before sending the off command and
        /// always shows the lock screen afterwards, again even on failure or exception.
        /// </summary>
        private async Task HandleProjectorCommand(bool turnOn)
        {
            try
            {
                var action = turnOn ? "turn on" : "turn off";
                _logger.LogInformation("Attempting to {Action} projector", action);

                if (turnOn)
                {
                    bool success = await _projectorAutomation.HandleManualCommandAsync(true);

                    // Unlock the screen regardless of the projector result
                    _windowManager.HideMainWindow("HandleProjectorCommand");
                    await SendStatusUpdateAsync("Main window hidden - manual turn on command received");

                    if (success)
                    {
                        _logger.LogInformation("Successfully turned on projector and unlocked screen");
                        await SendStatusUpdateAsync("Projector turned on successfully via SignalR");
                    }
                    else
                    {
                        _logger.LogWarning("Projector turn on failed, but screen was unlocked anyway");
                        await SendStatusUpdateAsync("Screen unlocked but projector turn on failed");
                    }
                }
                else
                {
                    _logger.LogInformation("TurnOffProjector command - resetting to normal behavior");
           
                    // Reset manual control state FIRST so automatic behavior can resume
                    _projectorAutomation.ResetManualControl();
                    _logger.LogInformation("Manual control cleared - automatic booking behavior will resume");

                    // Send projector off command (now with manual control cleared)
                    bool success = await _projectorAutomation.HandleManualCommandAsync(false);

                    if (success)
                    {
                        _logger.LogInformation("Successfully turned off projector - showing main window");
        
                        _windowManager.ShowMainWindow("HandleProjectorCommand");
                        await SendStatusUpdateAsync("Projector turned off, main window shown - returned to normal behavior");
                    }
                    else
                    {
                        _logger.LogWarning("Failed to turn off projector - still showing main window");
                        _windowManager.ShowMainWindow("HandleProjectorCommand");
                        await SendStatusUpdateAsync("Projector turn off failed, but main window shown - returned to normal behavior");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling projector command");
   
                if (turnOn)
                {
                    try
                    {
                        // On error, still unlock the screen (manual override)
                        _windowManager.HideMainWindow("HandleProjectorCommand");
                        await SendStatusUpdateAsync("Screen unlocked despite projector command error");
                        _logger.LogInformation("Screen unlocked despite projector command exception");
                    }
                    catch (Exception fallbackEx)
                    {
                        _logger.LogError(fallbackEx, "Failed to unlock screen after projector command error");
                    }
                }
                else
                {
                    try
                    {
                        // On error, still show main window (manual override)
                        _projectorAutomation.ResetManualControl();
             
                        _windowManager.ShowMainWindow("HandleProjectorCommand");
                        await SendStatusUpdateAsync("Main window shown despite projector command error");
                        _logger.LogInformation("Main window shown despite projector command exception");
                    }
                    catch (Exception fallbackEx)
                    {
                        _logger.LogError(fallbackEx, "Failed to show main window after projector command error");
                    }
                }
            }
        }

        /// <summary>
        /// Remote SignalR commands and their handlers (case-insensitive, built once).
        /// </summary>
        private Dictionary<string, Func<object, Task>> GetSignalRHandlers()
        {
            // Lookup ignores case, so "lockscreen" matches LockScreen. Aliases share handlers
            // (Shutdown and ShutdownApplication, Restart and RestartApplication). RefreshTheme
            // completes with no action, and RefreshBookings calls the booking service directly
            // rather than the polling method. Both unlock commands use the minutes overload, which
            // hands timing to projector automation instead of the local timer.
            return _signalRHandlers ??= new Dictionary<string, Func<object, Task>>(StringComparer.OrdinalIgnoreCase)
            {
                ["TurnOnProjector"] = async _ => await HandleProjectorCommand(true),
                ["TurnOffProjector"] = async _ => await HandleProjectorCommand(false),
                ["UnlockForOneHour"] = async _ => await HandleManualUnlockAsync(60),
                ["UnlockForMinutes"] = async data => await HandleManualUnlockAsync(ExtractDurationMinutes(data)),
                ["HeartbeatRequest"] = async data => await HandleHeartbeatRequest(data),
                ["CollectLogs"] = async data => await HandleCollectLogsAsync(data),
                ["ShowMainWindow"] = async _ =>
                {
                    _windowManager.ShowMainWindow("GetSignalRHandlers");
                    await SendStatusUpdateAsync("Main window shown via SignalR");
                },
                ["HideMainWindow"] = async _ =>
                {
                    _windowManager.HideMainWindow("GetSignalRHandlers");
                    await SendStatusUpdateAsync("Main window hidden via SignalR");
                },
                ["RefreshBookings"] = async _ => await _bookingService.UpdateBookingsAsync(),
                ["RefreshTheme"] = _ => Task.CompletedTask,
                ["LockScreen"] = async _ => await HandleLockScreenAsync(),
                ["ResetManualControl"] = async _ => await HandleResetManualControlAsync(),
                ["ForceBookingCheck"] = async _ => await HandleForceBookingCheckAsync(),
                ["Shutdown"] = async data => await HandleShutdownAsync(data),
                ["ShutdownApplication"] = async data => await HandleShutdownAsync(data),
                ["Restart"] = async data => await HandleRestartAsync(data),
                ["RestartApplication"] = async data => await HandleRestartAsync(data),
            };
        }

        /// <summary>
        /// The command is queued on the UI thread without waiting, and any handler exception is
        /// caught and logged there.
        /// </summary>
        private void OnSignalRCommandReceived(string command, object data)
        {
            _logger.LogInformation("Received SignalR command: {Command}, Data: {Data}", command, data);
            
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await HandleSignalRCommand(command, data);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error handling SignalR command: {Command}", command);
                }
            });
        }

        private async Task HandleSignalRCommand(string command, object data)
        {
            if (GetSignalRHandlers().TryGetValue(command, out var handler))
            {
                // The handler is awaited, so the command has finished when this method returns.
                await handler(data);
                return;
            }

            // Projector.* commands are not handled here
            if (command.StartsWith("Projector.", StringComparison.OrdinalIgnoreCase))
            {
                // Commands with the Projector. prefix return silently here instead of being logged
                // as unknown.
                return;
            }

            _logger.LogWarning("Unknown SignalR command received: {Command}", command);
        }

        /// <summary>
        /// Extracts an unlock duration in minutes from the command payload; 60 when absent or unreadable.
        /// </summary>
        private int ExtractDurationMinutes(object data)
        {
            // Tried in order. Null gives 60. An int, long or double is converted, so 45.9 becomes
            // 45. Next, a JObject's minutes, duration or durationMinutes key, matched ignoring
            // case. Then a numeric string such as "30". Then the text form parsed as JSON,
            // accepting a bare integer or an object with minutes or duration. Anything else, or a
            // value that cannot be converted, ends at the 60-minute default.
            try
            {
                if (data == null)
                    return 60;

                if (data is int intValue)
                    return intValue;
                if (data is long longValue)
                    return (int)longValue;
                if (data is double doubleValue)
                    return (int)doubleValue;

                if (data is Newtonsoft.Json.Linq.JObject jsonObject)
                {
                    if (jsonObject.TryGetValue("minutes", StringComparison.OrdinalIgnoreCase, out var minutesToken))
                        return minutesToken.Value<int>();
                    if (jsonObject.TryGetValue("duration", StringComparison.OrdinalIgnoreCase, out var durationToken))
                        return durationToken.Value<int>();
                    if (jsonObject.TryGetValue("durationMinutes", StringComparison.OrdinalIgnoreCase, out var durationMinutesToken))
                        return durationMinutesToken.Value<int>();
                }

                if (data is string stringData && int.TryParse(stringData, out var parsedMinutes))
                    return parsedMinutes;

                var dataString = data.ToString();
                if (!string.IsNullOrEmpty(dataString))
                {
                    try
                    {
                        var parsedData = Newtonsoft.Json.Linq.JToken.Parse(dataString);

                        if (parsedData is Newtonsoft.Json.Linq.JValue jsonValue && jsonValue.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                            return jsonValue.Value<int>();

                        if (parsedData is Newtonsoft.Json.Linq.JObject parsedObject)
                        {
                            if (parsedObject.TryGetValue("minutes", StringComparison.OrdinalIgnoreCase, out var parsedMinutesToken))
                                return parsedMinutesToken.Value<int>();
                            if (parsedObject.TryGetValue("duration", StringComparison.OrdinalIgnoreCase, out var parsedDurationToken))
                                return parsedDurationToken.Value<int>();
                        }
                    }
                    catch
                    {
                        // Not JSON - fall back to the default below
                    }
                }

                _logger.LogWarning("Could not parse duration from data: {Data}, using default {Default} minutes", data, 60);
                return 60;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error parsing duration from data: {Data}, using default {Default} minutes", data, 60);
                return 60;
            }
        }

        /// <summary>
        /// Clearing manual control and then running the booking check returns the bay to whatever
        /// the schedule says.
        /// </summary>
        private async Task HandleResetManualControlAsync()
        {
            _logger.LogInformation("Handling ResetManualControl command - clearing manual control state");
            
            // Reset manual control state
            _projectorAutomation.ResetManualControl();
            
            // Trigger booking status check to resume normal behavior
            await CheckBookingStatusAsync();
            
            await SendStatusUpdateAsync("Manual control reset - returned to normal booking behavior");
        }

        private async Task HandleForceBookingCheckAsync()
        {
            _logger.LogInformation("Handling ForceBookingCheck command - forcing booking status check");
            
            // Force a booking status check to resume normal behavior
            await CheckBookingStatusAsync();
            
            await SendStatusUpdateAsync("Forced booking status check completed");
        }

        /// <summary>
        /// Forces the lock regardless of bookings. Manual control is cleared, secondary windows are
        /// force-closed so none stays in front, and the lock screen is shown. A later booking check
        /// can still unlock it while a booking is current or upcoming.
        /// </summary>
        private async Task HandleLockScreenAsync()
        {
            _logger.LogInformation("Handling LockScreen command - forcing lock screen to show");
            
            // Clear manual control so automatic booking behavior resumes
            _projectorAutomation.ResetManualControl();
            _logger.LogInformation("Manual control cleared - automatic booking behavior will resume");
       
            // Force close all secondary windows so they don't hide the lock screen
            _windowManager.ForceCloseAllWindows();
            _logger.LogInformation("All secondary windows closed");
      
            // Show main window
            _windowManager.ShowMainWindow("HandleLockScreenAsync");
            _logger.LogInformation("Main window shown");
            
            await SendStatusUpdateAsync("Lock screen shown via LockScreen command - manual control reset, windows closed, projector off");
        }

        /// <summary>
        /// Handle Shutdown command via SignalR - shuts down the application
        /// </summary>
        private async Task HandleShutdownAsync(object data)
        {
            // Remote shutdown steps run in order, each tolerating its own failure: status report,
            // projector off, SignalR disconnect, a 500 ms pause, then exit with code 0. An error
            // outside those inner blocks exits with code 1.
            var reason = ExtractShutdownReason(data);
            _logger.LogInformation("Shutdown command received via SignalR. Reason: {Reason}", reason ?? "No reason provided");
   
            try
            {
                // Send immediate confirmation back to server
                await SendStatusUpdateAsync($"Application shutting down via SignalR command. Reason: {reason ?? "Remote shutdown requested"}");
        
                _logger.LogInformation("Initiating graceful shutdown...");
   
                // Turn off projector before shutdown to ensure clean state
                try
                {
                    _logger.LogInformation("Turning off projector before shutdown...");
                    await _projectorAutomation.EnsureOffAsync();
                    _logger.LogInformation("Projector turned off");
                }
                catch (Exception projEx)
                {
                    _logger.LogWarning(projEx, "Failed to turn off projector during shutdown - continuing with shutdown");
                }
       
                // Disconnect SignalR first to prevent reconnection attempts
                try
                {
                    _logger.LogInformation("Disconnecting SignalR...");
                    await _signalRService.DisconnectAsync();
                    _logger.LogInformation("SignalR disconnected");
                }
                catch (Exception signalREx)
                {
                    _logger.LogWarning(signalREx, "Failed to disconnect SignalR during shutdown - continuing with shutdown");
                }
      
                await Task.Delay(500); // Brief pause to ensure response is sent
     
                // Perform graceful shutdown
                _logger.LogInformation("Shutting down application...");
                _applicationLifecycle.Shutdown(0);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during shutdown process - forcing shutdown");
                // Force shutdown even if there's an error
                _applicationLifecycle.Shutdown(1);
            }
        }

        /// <summary>
        /// Handle Restart command via SignalR - restarts the application
        /// </summary>
        private async Task HandleRestartAsync(object data)
        {
            // Same sequence as the remote shutdown, ending in Restart. An error outside the inner
            // blocks also ends in Restart.
            var reason = ExtractShutdownReason(data);
            _logger.LogInformation("Restart command received via SignalR. Reason: {Reason}", reason ?? "No reason provided");
   
            try
            {
                // Send immediate confirmation back to server
                await SendStatusUpdateAsync($"Application restarting via SignalR command. Reason: {reason ?? "Remote restart requested"}");
        
                // Turn off projector before restart
                try
                {
                    await _projectorAutomation.EnsureOffAsync();
                    _logger.LogInformation("Projector turned off");
                }
                catch (Exception projEx)
                {
                    _logger.LogWarning(projEx, "Failed to turn off projector during restart - continuing with restart");
                }
       
                // Disconnect SignalR
                try
                {
                    await _signalRService.DisconnectAsync();
                    _logger.LogInformation("SignalR disconnected");
                }
                catch (Exception signalREx)
                {
                    _logger.LogWarning(signalREx, "Failed to disconnect SignalR during restart - continuing with restart");
                }
      
                await Task.Delay(500); // Brief pause
     
                // Perform restart
                _logger.LogInformation("Restarting application...");
                _applicationLifecycle.Restart();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during restart process - forcing restart");
                // Force restart even if there's an error
                _applicationLifecycle.Restart();
            }
        }

        /// <summary>
        /// Extract shutdown/restart reason from various data formats
        /// </summary>
        private string? ExtractShutdownReason(object data)
        {
            // Reason lookup: a non-blank string is used as it is. For a JObject, its reason key,
            // then message. Otherwise the text form is parsed as JSON, taking a JSON string value
            // or an object's reason or message. Text that is not JSON is returned raw unless
            // blank. Example: a string of only spaces is neither JSON nor meaningful, so the
            // result is null and is logged as no reason.
            try
            {
                if (data == null)
                    return null;
   
                // Handle string data
                if (data is string stringData && !string.IsNullOrWhiteSpace(stringData))
                    return stringData;
      
                // Handle JObject
                if (data is Newtonsoft.Json.Linq.JObject jsonObject)
                {
                    if (jsonObject.TryGetValue("reason", StringComparison.OrdinalIgnoreCase, out var reason))
                        return reason.Value<string>();
       
                    if (jsonObject.TryGetValue("message", StringComparison.OrdinalIgnoreCase, out var message))
                        return message.Value<string>();
                }
 
                // Try to convert data to string and parse
                var dataString = data.ToString();
                if (!string.IsNullOrEmpty(dataString))
                {
                    try
                    {
                        // Try parsing as JSON
                        var parsedData = Newtonsoft.Json.Linq.JToken.Parse(dataString);
           
                        // Direct string value
                        if (parsedData is Newtonsoft.Json.Linq.JValue jsonValue && jsonValue.Type == Newtonsoft.Json.Linq.JTokenType.String)
                            return jsonValue.Value<string>();
        
                        // JSON object
                        if (parsedData is Newtonsoft.Json.Linq.JObject parsedObject)
                        {
                            if (parsedObject.TryGetValue("reason", StringComparison.OrdinalIgnoreCase, out var reason))
                                return reason.Value<string>();
           
                            if (parsedObject.TryGetValue("message", StringComparison.OrdinalIgnoreCase, out var message))
                                return message.Value<string>();
                        }
                    }
                    catch
                    {
                        // If parsing fails, return the string as-is if it looks meaningful
                        if (!string.IsNullOrWhiteSpace(dataString))
                            return dataString;
                    }
                }
       
                return null;
            }
            catch
            {
                return null;
            }
        }
  
        /// <summary>
        /// Remote unlock path. Unlike the local TimeSpan overload, it takes no semaphore and
        /// creates no local timer, and passes the duration to projector automation. Any pending
        /// local timer is cancelled first so it cannot re-lock the bay during this unlock.
        /// </summary>
        private async Task HandleManualUnlockAsync(int durationMinutes)
        {
            _logger.LogInformation("Handling unlock command: engaging manual control for {Duration} minutes", durationMinutes);
            
            // Cancel a pending local pause-code timer and reset any existing manual control state first
            await CancelManualUnlockTimerAsync();
            _projectorAutomation.ResetManualControl();
            
            // Engage manual control then unlock (turn on projector)
            bool success = await _projectorAutomation.HandleManualUnlockAsync(durationMinutes);
            
            // Close thanks window and other windows, then hide main window
            _windowManager.CloseThanksWindow();
            _windowManager.ForceCloseAllWindows();
            _windowManager.HideMainWindow("HandleManualUnlockAsync");
        
            if (success)
            {
                await SendStatusUpdateAsync($"Main window hidden - manual unlock for {durationMinutes} minutes");
                _logger.LogInformation("Manual unlock complete - main window hidden, projector on, manual control active for {Duration} minutes", durationMinutes);
            }
            else
            {
                await SendStatusUpdateAsync($"Main window hidden - manual unlock for {durationMinutes} minutes (projector command failed)");
                _logger.LogWarning("Unlocked for {Duration} minutes, but the projector did not accept power ON", durationMinutes);
            }
        }

        /// <summary>
        /// Replies over SignalR with the facility id, simulator id and request id. A missing
        /// request id is replaced by a fresh GUID so a reply is still sent, but a missing facility
        /// or simulator id means no reply at all.
        /// </summary>
        private async Task HandleHeartbeatRequest(object data)
        {
            try
            {
                var requestId = ExtractRequestId(data, _logger);
                if (string.IsNullOrEmpty(requestId))
                {
                    _logger.LogWarning("HeartbeatRequest received without requestId");
                    requestId = Guid.NewGuid().ToString();
                }

                var facilityId = _configService.GetConfigValue("FacilityId") ?? string.Empty;
                var simulatorId = _configService.GetConfigValue("SimulatorId") ?? string.Empty;
                if (string.IsNullOrEmpty(facilityId) || string.IsNullOrEmpty(simulatorId))
                {
                    _logger.LogError("FacilityId or SimulatorId not configured for heartbeat response");
                    return;
                }

                await _signalRService.SendHeartbeatResponse(facilityId, simulatorId, requestId);
                
                _logger.LogInformation("Heartbeat response sent for request: {RequestId}", requestId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling heartbeat request");
            }
        }

        /// <summary>
        /// Snapshot of the three bookings reported by the orchestration service.
        /// HasActiveOrUpcoming ignores EndingSoon, which matters to callers such as the
        /// projector-off handler.
        /// </summary>
        private sealed class BookingState
        {
            public Booking? Current { get; }
            public Booking? Upcoming { get; }
            public Booking? EndingSoon { get; }

            public bool HasActiveOrUpcoming => Current != null || Upcoming != null;

            public BookingState(Booking? current, Booking? upcoming, Booking? endingSoon)
            {
                Current = current;
                Upcoming = upcoming;
                EndingSoon = endingSoon;
            }
        }
    }
}
