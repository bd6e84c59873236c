namespace WpfLockscreen.Services.Interfaces;

using WpfLockscreen.Models;

/// <summary>
/// High-level booking coordination over a coherent booking state snapshot.
/// IBookingService keeps booking-fact responsibility.
/// </summary>
public interface IBookingOrchestrationService
{
    /// <summary>
    /// Current, upcoming and ending-soon bookings. Code that needs more than
    /// one booking fact should use GetBookingStateSnapshotAsync rather than
    /// calling these separately.
    /// </summary>
    System.Threading.Tasks.Task<Booking?> GetCurrentAsync(
        System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task<Booking?> GetUpcomingAsync(
        System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task<Booking?> GetEndingSoonAsync(
        System.Threading.CancellationToken ct = default);

    /// <summary>True when the snapshot has any current or upcoming booking.</summary>
    System.Threading.Tasks.Task<bool> HasActiveOrUpcomingAsync(
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// The coherent snapshot tuple of current, upcoming and ending-soon bookings.
    /// </summary>
    System.Threading.Tasks.Task<(Booking? Current, Booking? NextUpcoming, Booking? EndingSoon)>
        GetBookingStateSnapshotAsync(System.Threading.CancellationToken ct = default);
}
