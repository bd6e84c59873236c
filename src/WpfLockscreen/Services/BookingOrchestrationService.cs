/*
 * Answers booking-state questions for the lock screen from one IBookingService. The current and
 * ending-soon queries go straight to that service. The other queries fetch the full booking list
 * and merge it through BookingSessions.Merge against the current UTC time, then pick entries by
 * their IsActive, IsUpcoming or IsEndingSoon flags.
 */
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services;

/// <inheritdoc cref="IBookingOrchestrationService" />
public sealed class BookingOrchestrationService : IBookingOrchestrationService
{
    private readonly IBookingService _bookingService;

    /// <summary>
    /// Creates an orchestrator backed by the given <see cref="IBookingService"/>.
    /// </summary>
    public BookingOrchestrationService(IBookingService bookingService)
    {
        _bookingService = bookingService;
    }

    /// <inheritdoc />
    public Task<Booking?> GetCurrentAsync(CancellationToken ct = default)
        => _bookingService.GetCurrentBookingAsync();

    /// <inheritdoc />
    public async Task<Booking?> GetUpcomingAsync(CancellationToken ct = default)
    {
        // Takes the first upcoming entry in the order Merge returns.
        var sessions = await GetSessionsAsync();
        return sessions.FirstOrDefault(b => b.IsUpcoming);
    }

    /// <inheritdoc />
    public Task<Booking?> GetEndingSoonAsync(CancellationToken ct = default)
        => _bookingService.GetBookingEndingSoonAsync();

    /// <inheritdoc />
    public async Task<bool> HasActiveOrUpcomingAsync(CancellationToken ct = default)
    {
        // The service's own current booking is checked first, so when one exists the booking list
        // is never fetched.
        var current = await _bookingService.GetCurrentBookingAsync();
        if (current is not null)
        {
            return true;
        }

        var sessions = await GetSessionsAsync();
        return sessions.Any(b => b.IsUpcoming);
    }

    /// <inheritdoc />
    public async Task<(Booking? Current, Booking? NextUpcoming, Booking? EndingSoon)> GetBookingStateSnapshotAsync(
        CancellationToken ct = default)
    {
        // A single fetch and merge feeds all three picks, so they share one list and one clock
        // reading. Current is taken from IsActive here, not from GetCurrentBookingAsync.
        var sessions = await GetSessionsAsync();
        var current = sessions.FirstOrDefault(b => b.IsActive);
        var upcoming = sessions.FirstOrDefault(b => b.IsUpcoming);
        var endingSoon = sessions.FirstOrDefault(b => b.IsEndingSoon);
        return (current, upcoming, endingSoon);
    }

    /// <summary>
    /// UtcNow is read on every call, so each query reflects the clock at the moment of its fetch.
    /// </summary>
    private async Task<List<Booking>> GetSessionsAsync()
        => BookingSessions.Merge(await _bookingService.GetBookingsAsync(), DateTime.UtcNow);
}
