/*
 * Drives one notification pop-up: an Initialize overload fills the bound properties and starts a
 * timer, and the window reacts to the events this class raises. Time-based warnings either close
 * after their display duration or, when their action is Shutdown, run a one-second countdown that
 * cannot be dismissed and that ends by raising ShutdownRequested. Direct messages always
 * auto-close and may ask the window's code-behind to fetch an image through MediaLoadRequested;
 * the code-behind hands the result back through SetMediaImage. Every path to closing goes through
 * CloseWindow, which stops both timers before raising WindowCloseRequested.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Windows.Media.Imaging;
using WpfLockscreen.Models;

namespace WpfLockscreen.ViewModels;

/// <summary>
/// View model for notification window (time-based warnings and direct messages)
/// </summary>
public partial class NotificationWindowViewModel : ObservableObject, IDisposable
{
    private readonly ILogger<NotificationWindowViewModel> _logger;
    /// <summary>
    /// Used as a single-shot timer: Initialize sets its interval from the display duration, and the
    /// tick handler stops it before closing.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _autoCloseTimer;
    /// <summary>
    /// Runs only for shutdown warnings, ticking once a second to lower _remainingSeconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _countdownTimer;
    /// <summary>
    /// Seconds left before the shutdown request; set from ActionCountdownSeconds and lowered by one
    /// on each countdown tick.
    /// </summary>
    private int _remainingSeconds;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private string _priority = "Normal";

    [ObservableProperty]
    private string _countdownText = string.Empty;

    [ObservableProperty]
    private bool _isShutdownAction;

    /// <summary>
    /// False only while a shutdown countdown runs; the Close command checks it before closing.
    /// </summary>
    [ObservableProperty]
    private bool _canClose = true;

    [ObservableProperty]
    private BitmapImage? _mediaImage;

    /// <summary>
    /// Can be true before MediaImage arrives, because direct messages copy the message's flag;
    /// SetMediaImage later corrects it.
    /// </summary>
    [ObservableProperty]
    private bool _hasMedia;

    public event EventHandler? WindowCloseRequested;
    /// <summary>
    /// Raised once when the countdown reaches zero, always with 0 as its argument, just before the
    /// window is asked to close.
    /// </summary>
    public event EventHandler<int>? ShutdownRequested;
    /// <summary>
    /// Carries the media URL; the handler is expected to load it and pass the result, or null, to
    /// SetMediaImage.
    /// </summary>
    public event EventHandler<string>? MediaLoadRequested;

    public NotificationWindowViewModel(ILogger<NotificationWindowViewModel> logger)
    {
        _logger = logger;

        _autoCloseTimer = new System.Windows.Threading.DispatcherTimer();
        _countdownTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // The countdown handler is attached once here, while the auto-close handler is attached
        // inside each Initialize call.
        _countdownTimer.Tick += CountdownTimer_Tick;
    }

    /// <summary>
    /// Initialize notification from time-based warning
    /// </summary>
    public void Initialize(TimeBasedWarning warning)
    {
        _logger.LogInformation("Initializing notification with message: '{Message}'", warning.Message);
        _logger.LogInformation("   Priority: {Priority}", warning.Priority);
        _logger.LogInformation("   Action: {Action}", warning.Action ?? "None");

        Message = warning.Message;
        Priority = warning.Priority;
        // The match ignores case, so "shutdown" also starts the countdown; a null action counts as
        // a normal warning.
        IsShutdownAction = warning.Action?.Equals("Shutdown", StringComparison.OrdinalIgnoreCase) ?? false;
        HasMedia = false;
        MediaImage = null;

        _logger.LogInformation("Message set to: '{Message}'", Message);
        _logger.LogInformation("   Message length: {Length} characters", Message?.Length ?? 0);
        _logger.LogInformation("   Priority set to: '{Priority}'", Priority);
        _logger.LogInformation("   IsShutdownAction: {IsShutdown}", IsShutdownAction);

        if (IsShutdownAction)
        {
            // Start countdown for shutdown
            _remainingSeconds = warning.ActionCountdownSeconds;
            // The text is set right away with the full count because the first tick comes only one
            // second after Start; 90 seconds reads "1m 30s".
            UpdateCountdownText();
            _countdownTimer?.Start();

            // Disable close button during countdown for shutdown
            CanClose = false;

            _logger.LogWarning("Shutdown notification displayed: {Message} - Countdown: {Seconds}s",
                warning.Message, warning.ActionCountdownSeconds);
        }
        else
        {
            // Auto-close after duration for warnings
            _autoCloseTimer.Interval = TimeSpan.FromSeconds(warning.DisplayDurationSeconds);
            _autoCloseTimer.Tick += (s, e) =>
            {
                _autoCloseTimer.Stop();
                CloseWindow();
            };
            _autoCloseTimer.Start();

            // Warnings are dismissable
            CanClose = true;

            _logger.LogInformation("Warning notification displayed: {Message} (Priority: {Priority}, Duration: {Duration}s)",
                warning.Message, warning.Priority, warning.DisplayDurationSeconds);
        }
    }

    /// <summary>
    /// Initialize notification from direct message
    /// </summary>
    public void Initialize(DirectMessage message, string? mediaUrl = null)
    {
        _logger.LogInformation("🔔 Initializing direct message notification - Title: '{Title}'", message.Title);
        _logger.LogInformation("   Content: '{Content}'", message.Content);
        _logger.LogInformation("   Priority: {Priority}", message.Priority);
        _logger.LogInformation("   Has Media: {HasMedia}", message.HasMedia);

        Message = message.Content;
        Priority = message.Priority;
        IsShutdownAction = false;

        // Load media if present
        HasMedia = message.HasMedia;
        // Needs both the flag and a non-blank URL; with the flag but no URL, HasMedia stays true
        // until SetMediaImage is called.
        if (message.HasMedia && !string.IsNullOrWhiteSpace(mediaUrl))
        {
            _logger.LogInformation("   Media URL: {MediaUrl}", mediaUrl);

            // Request media loading (handled by window code-behind)
            _logger.LogInformation("🔔 Raising MediaLoadRequested event for URL: {MediaUrl}", mediaUrl);

            // The subscriber check only affects logging; the null-conditional invoke below does
            // nothing when there are no subscribers.
            if (MediaLoadRequested == null)
            {
                _logger.LogWarning("⚠️ MediaLoadRequested event has NO subscribers!");
            }
            else
            {
                var subscriberCount = MediaLoadRequested.GetInvocationList().Length;
                _logger.LogInformation("✅ MediaLoadRequested has {Count} subscriber(s)", subscriberCount);
            }

            MediaLoadRequested?.Invoke(this, mediaUrl);

            _logger.LogInformation("✅ MediaLoadRequested event invoked");
        }
        else
        {
            _logger.LogDebug("No media to load (HasMedia: {HasMedia}, MediaUrl: '{MediaUrl}')",
                message.HasMedia, mediaUrl ?? "(null)");
        }

        // Auto-close after duration
        _autoCloseTimer.Interval = TimeSpan.FromSeconds(message.DisplayDurationSeconds);
        _autoCloseTimer.Tick += (s, e) =>
        {
            _autoCloseTimer.Stop();
            CloseWindow();
        };
        _autoCloseTimer.Start();

        // Direct messages are always dismissable
        CanClose = true;

        _logger.LogInformation("Direct message notification displayed: '{Title}' (Priority: {Priority}, Duration: {Duration}s)",
            message.Title, message.Priority, message.DisplayDurationSeconds);
    }

    /// <summary>
    /// Update media image (called from window code-behind when image loads)
    /// </summary>
    public void SetMediaImage(BitmapImage? image)
    {
        // A null image means the load failed, so the media area is switched off; any non-null
        // image switches it on.
        MediaImage = image;
        if (image != null)
        {
            HasMedia = true;
            _logger.LogInformation("✅ Media image loaded successfully - Size: {Width}x{Height}, HasMedia: {HasMedia}",
                image.PixelWidth, image.PixelHeight, HasMedia);
        }
        else
        {
            _logger.LogWarning("⚠️ Failed to load media image - setting HasMedia to false");
            HasMedia = false;
        }
    }

    [RelayCommand]
    private void Close()
    {
        // During a shutdown countdown this does nothing, so the window closes only when the
        // countdown ends.
        if (CanClose)
        {
            CloseWindow();
        }
    }

    private void CountdownTimer_Tick(object? sender, EventArgs e)
    {
        // The decrement comes first, so a count of 3 shows 2s, 1s and then 0s, and the shutdown is
        // requested on the tick that shows 0s.
        _remainingSeconds--;
        UpdateCountdownText();

        if (_remainingSeconds <= 0)
        {
            _countdownTimer?.Stop();

            _logger.LogWarning("Shutdown countdown completed - executing shutdown");

            // Request shutdown
            ShutdownRequested?.Invoke(this, 0);

            // Close notification window
            CloseWindow();
        }
    }

    private void UpdateCountdownText()
    {
        // Integer division and remainder split the total: 125 gives 2 and 5, shown as "2m 5s";
        // below 60 only the seconds are shown.
        var minutes = _remainingSeconds / 60;
        var seconds = _remainingSeconds % 60;

        if (minutes > 0)
        {
            CountdownText = $"System will shutdown in {minutes}m {seconds}s";
        }
        else
        {
            CountdownText = $"System will shutdown in {seconds}s";
        }
    }

    private void CloseWindow()
    {
        // Both timers stop whatever the mode, so no later tick can close the window again or
        // repeat the shutdown request.
        _autoCloseTimer?.Stop();
        _countdownTimer?.Stop();
        WindowCloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _autoCloseTimer?.Stop();
        _countdownTimer?.Stop();
        _logger.LogDebug("NotificationWindowViewModel disposed");
    }
}
