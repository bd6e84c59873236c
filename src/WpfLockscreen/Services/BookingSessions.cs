using WpfLockscreen.Models;

namespace WpfLockscreen.Services;

/// <summary>
/// Merges consecutive sim reservations that the Facility API returns as separate
/// bookings into one logical session the lock screen can present as a whole.
/// </summary>
/// <remarks>
/// <para>
/// Every sim reservation is its own row on the API. A player booking two hours back
/// to back on one sim lands as <i>two</i> rows. The lock screen should show one
/// session with one countdown and one lock/unlock cycle for them.
/// </para>
/// <para>
/// <b>Contract.</b> Pure: no app state, no clock, injectable timestamps.
/// </para>
/// </remarks>
public static class BookingSessions
{
    /// <summary>Longest gap between two consecutive bookings that still reads as one
    /// continuous session.</summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Merges bookings into sessions - one list out, same schema.
    /// </summary>
    /// <remarks>
    /// Canceled bookings are dropped and the rest are ordered by start time. Across a
    /// merge, <c>startTime</c> moves to the run's first member and <c>endTime</c> to its
    /// latest expiry. Id, space, state and player come from the first member that has
    /// not ended yet, or else from the last member. A single member is handed back
    /// verbatim. The input is never mutated.
    /// </remarks>
    public static List<Booking> Merge(IEnumerable<Booking> bookings, DateTime nowUtc)
    {
        var result = new List<Booking>();
        var run = new List<Booking>();

        foreach (var booking in bookings
            .Where(b => !b.IsCanceled)
            .OrderBy(b => b.StartTime))
        {
            if (run.Count > 0 && !Continues(run, booking))
            {
                result.Add(ToSession(run, nowUtc));
                run.Clear();
            }
            run.Add(booking);
        }
        if (run.Count > 0) result.Add(ToSession(run, nowUtc));
        return result;
    }

    /// <summary>
    /// A merged session is only real if it names the same player the whole way through.
    /// Back-to-back bookings of two different players are two sessions, even on one sim.
    /// A booking that names nobody belongs to no session but its own.
    /// </summary>
    /// <param name="run">The members already in the session - one, on first</param>
    /// <param name="next">The booking after them, ordered by start</param>
    private static bool Continues(List<Booking> run, Booking next)
    {
        var key = PlayerKey(run[0]);
        if (key == null || key != PlayerKey(next)) return false;
        return next.StartTime <= run.Max(b => b.EndTime) + MaxGap;
    }

    /// <summary>
    /// The identity a merge keys on: one booking's name + email.
    /// </summary>
    /// <returns>Null when either field is missing: a player's booking must carry both
    /// or is treated as no player, so it merges with nothing.</returns>
    private static string? PlayerKey(Booking booking)
    {
        var email = booking.Email?.Trim();
        var name = booking.FullName?.Trim();
        return string.IsNullOrEmpty(name) || string.IsNullOrEmpty(email)
            ? null
            : name.ToUpperInvariant() + "\n" + email.ToUpperInvariant();
    }

    /// <summary>
    /// Turns a run into the one booking the lock screen presents.
    /// </summary>
    /// <remarks>
    /// A single member is handed back untouched, as its original object.
    /// </remarks>
    private static Booking ToSession(List<Booking> run, DateTime nowUtc)
    {
        if (run.Count == 1) return run[0];

        var chosen = run.FirstOrDefault(b => b.EndTime >= nowUtc) ?? run[run.Count - 1];
        // Details come from the member that is still running; only the timestamps span
        // the whole run: startTime from its first member, endTime from its latest expiry.
        return new Booking
        {
            Id = chosen.Id,
            StartTime = run[0].StartTime,
            EndTime = run.Max(b => b.EndTime),
            SpaceName = chosen.SpaceName,
            State = chosen.State,
            FirstName = chosen.FirstName,
            FullName = chosen.FullName,
            Email = chosen.Email,
        };
    }
}
