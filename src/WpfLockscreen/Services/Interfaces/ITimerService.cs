namespace WpfLockscreen.Services.Interfaces;

public interface ITimerService
{
    /// <summary>
    /// Starts the clock timer. Drives the clock display,
    /// status transitions, and timer window updates.
    /// </summary>
    void StartClockTimer();

    /// <summary>
    /// Starts the booking update timer (time derived from configuration).
    /// Periodically refreshes bookings from the API.
    /// </summary>
    void StartBookingUpdateTimer();

    /// <summary>
    /// Starts the booking check timer (time derived from configuration).
    /// </summary>
    void StartBookingCheckTimer();

    /// <summary>
    /// Stops all active timers.
    /// </summary>
    void StopAllTimers();

    /// <summary>
    /// Switches booking-list freshness between the SignalR-healthy cadence
    /// and the polling-fallback cadence.
    /// </summary>
    void SetBookingUpdatePollingMode(bool signalRHealthy);

    /// <summary>Raised on each clock timer tick.</summary>
    event System.EventHandler? ClockTick;

    /// <summary>
    /// Raised on booking update timer tick. Time derived from configuration.
    /// </summary>
    event System.EventHandler? BookingUpdateTick;

    /// <summary>
    /// Raised on booking check timer tick. Time derived from configuration.
    /// </summary>
    event System.EventHandler? BookingCheckTick;
}
