/*
 * Works out the wanted projector state (On, Off or Hold) from the lock flag, the booking list held
 * by the booking service and the timing settings. The lock flag is checked first and needs no
 * bookings. Otherwise the trust flag is read before the bookings are fetched, and all timing rules
 * use a single UtcNow reading, so every comparison refers to the same instant.
 */
using Microsoft.Extensions.Logging;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services.Projector.Local;

/// <summary>
/// Decides whether the projector should be on, from state the computer already
/// has: the lock state and the bookings it has fetched from the API.
///
/// The logic, in priority order:
///   1. The screen is unlocked: the projector is on.
///   2. A booking is running right now: on.
///   3. The next booking starts within the configured lead time: on, so the
///      projector has warmed up by the official start.
///   4. The booking data cannot be trusted: the decision is *held*, because
///      switching the lamp off on a blind read could cut a session short.
///   5. The next booking starts within the idle window: held.
///   6. Otherwise: off.
/// </summary>
public sealed class ProjectorStateResolver : IProjectorStateResolver
{
    private readonly IBookingService _bookingService;
    private readonly ProjectorControlSettings _settings;
    private readonly ILogger<ProjectorStateResolver> _logger;

    public ProjectorStateResolver(
        IBookingService bookingService,
        ProjectorControlSettings settings,
        ILogger<ProjectorStateResolver> logger)
    {
        _bookingService = bookingService ?? throw new ArgumentNullException(nameof(bookingService));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<DesiredProjectorState> ResolveAsync(bool locked, CancellationToken ct = default)
    {
        if (!locked)
        {
            return DesiredProjectorState.On;
        }

        var nowUtc = DateTime.UtcNow;
        var trusted = _bookingService.BookingDataIsTrusted;
        var bookings = await _bookingService.GetBookingsAsync().ConfigureAwait(false);

        // A booking counts as running from its start, inclusive, to its end, exclusive. The times
        // are compared directly with UtcNow, so they must be in UTC.
        if (bookings.Any(b => b.StartTime <= nowUtc && b.EndTime > nowUtc))
        {
            return DesiredProjectorState.On;
        }

        // The cast to a nullable DateTime makes Min return null when there is no future booking,
        // instead of throwing on an empty sequence.
        var nextStart = bookings.Where(b => b.StartTime > nowUtc).Select(b => (DateTime?)b.StartTime).Min();
        // Example with a 15 minute lead and a 60 minute idle window, checked at 10:00: a booking
        // starting at 10:12 gives On. One starting at 10:40 gives Hold if the list is trusted. One
        // starting at 11:30, 90 minutes away, gives Off.
        if (nextStart.HasValue && nextStart.Value - nowUtc <= _settings.AutoOnLead)
        {
            return DesiredProjectorState.On;
        }

        if (!trusted)
        {
            _logger.LogDebug("Projector decision held: the booking list could not be confirmed against the API, so an idle bay cannot be told apart from an unreachable one");
            return DesiredProjectorState.Hold;
        }

        // The next booking is further away than the lead time but inside the
        // idle window: do not cost a lamp strike over the gap. Off happens once
        // the gap is longer than the idle window.
        if (nextStart.HasValue && nextStart.Value - nowUtc <= _settings.AutoOffIdle)
        {
            _logger.LogDebug("Projector decision held: next booking starts in {Minutes:F0} min, inside the {Idle:F0} min idle window - the gap between two bookings must not cost a lamp strike",
                (nextStart.Value - nowUtc).TotalMinutes, _settings.AutoOffIdle.TotalMinutes);
            return DesiredProjectorState.Hold;
        }

        return DesiredProjectorState.Off;
    }
}
