using System.Windows.Threading;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services;

/// <summary>
/// Service implementation for managing WPF timers.
/// </summary>
public class TimerService : ITimerService
{
    private DispatcherTimer? _clockTimer;
    private DispatcherTimer? _bookingUpdateTimer;
    private DispatcherTimer? _bookingCheckTimer;
    private TimeSpan _bookingUpdateInterval = FastPollingInterval;

    // Polling when SignalR is healthy: 5-minute safety net only (SignalR is primary)
    private static readonly TimeSpan SlowPollingInterval = TimeSpan.FromMinutes(5);
    
    // Polling when SignalR is down: fast 30-second fallback
    private static readonly TimeSpan FastPollingInterval = TimeSpan.FromSeconds(30);

    public event EventHandler? ClockTick;
    public event EventHandler? BookingUpdateTick;
    public event EventHandler? BookingCheckTick;

    public void StartClockTimer()
    {
        _clockTimer?.Stop();
        _clockTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _clockTimer.Tick += (s, e) => ClockTick?.Invoke(this, EventArgs.Empty);
        _clockTimer.Start();
    }

    public void StartBookingUpdateTimer()
    {
        _bookingUpdateTimer?.Stop();
        _bookingUpdateTimer = new DispatcherTimer
        {
            Interval = _bookingUpdateInterval
        };
        _bookingUpdateTimer.Tick += (s, e) => BookingUpdateTick?.Invoke(this, EventArgs.Empty);
        _bookingUpdateTimer.Start();
    }

    /// <summary>
    /// Adjusts the booking update poll interval depending on SignalR health.
    /// - signalRHealthy=true  → 5 min safety-net poll (SignalR handles real-time updates)
    /// - signalRHealthy=false → 30-second fallback poll   (SignalR is down, restore fast polling)
    /// </summary>
    public void SetBookingUpdatePollingMode(bool signalRHealthy)
    {
        var newInterval = signalRHealthy ? SlowPollingInterval : FastPollingInterval;

        if (newInterval == _bookingUpdateInterval)
            return;

        _bookingUpdateInterval = newInterval;

        if (_bookingUpdateTimer != null)
            _bookingUpdateTimer.Interval = newInterval;
    }

    public void StartBookingCheckTimer()
    {
        _bookingCheckTimer?.Stop();
        _bookingCheckTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _bookingCheckTimer.Tick += (s, e) => BookingCheckTick?.Invoke(this, EventArgs.Empty);
        _bookingCheckTimer.Start();
    }

    public void StopAllTimers()
    {
        _clockTimer?.Stop();
        _bookingUpdateTimer?.Stop();
        _bookingCheckTimer?.Stop();
    }
}
