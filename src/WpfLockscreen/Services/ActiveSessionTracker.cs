using System;
using System.Collections.Generic;
using System.Linq;
using WpfLockscreen.Models;

namespace WpfLockscreen.Services;

/// <summary>
/// State machine that guards an active booking against disappearing from the fetched list.
/// </summary>
public sealed class ActiveSessionTracker
{
    private string? _bookingId;
    private DateTime? _endUtc;
    private DateTime? _warningDeadlineUtc;
    /// <summary>
    /// Only set by an explicit withdrawal; never by list disappearance.
    /// </summary>
    private volatile string? _explicitlyWithdrawnId;

    public string? TrackedBookingId => _bookingId;
    public DateTime? TrackedEndUtc => _endUtc;
    public bool IsTracking => _bookingId is not null;
    public bool IsWarningActive => _warningDeadlineUtc is not null;

    /// <summary>
    /// Called when the active booking is present in the latest fetched list.
    /// </summary>
    public void Observe(Booking activeBooking)
    {
        if (_bookingId != activeBooking.Id)
        {
            _explicitlyWithdrawnId = null;
        }

        _bookingId = activeBooking.Id;
        _endUtc = activeBooking.EndTime;
        _warningDeadlineUtc = null;
    }

    /// <summary>
    /// Mark an active booking as explicitly withdrawn, so that the next evaluation
    /// does not wait for a confirmed list.
    /// </summary>
    public void MarkExplicitWithdrawal(string bookingId)
    {
        _explicitlyWithdrawnId = bookingId;
    }

    /// <summary>
    /// Clear all tracking state and any warning window.
    /// </summary>
    public void Reset()
    {
        _bookingId = null;
        _endUtc = null;
        _warningDeadlineUtc = null;
        _explicitlyWithdrawnId = null;
    }

    /// <summary>
    /// Evaluate the tracker when no booking is (newly) active.
    /// </summary>
    /// <param name="bookings">The latest fetched booking list.</param>
    /// <param name="listIsConfirmed">Whether the list fetch succeeded (not stale/failed).</param>
    /// <param name="nowUtc">Current UTC time.</param>
    /// <param name="warningPeriod">Configured warning window duration.</param>
    /// <returns>The gap to act on, expressed relative to the tracked booking.</returns>
    public SessionGap EvaluateNoActiveBooking(
        IReadOnlyCollection<Booking> bookings,
        bool listIsConfirmed,
        DateTime nowUtc,
        TimeSpan warningPeriod)
    {
        var id = _bookingId;
        if (id is null)
        {
            return new SessionGap(SessionGapKind.None, null, null, null, null, TimeSpan.Zero);
        }

        if (_endUtc is { } end && nowUtc >= end)
        {
            return new SessionGap(SessionGapKind.Ended, id, end, null, null, TimeSpan.Zero);
        }

        var explicitlyWithdrawn = _explicitlyWithdrawnId == id;
        if (!listIsConfirmed && !explicitlyWithdrawn)
        {
            return new SessionGap(SessionGapKind.DataUnavailable, id, _endUtc, null, null, TimeSpan.Zero);
        }

        var withdrawn = bookings.FirstOrDefault(b => b.Id == id);
        SessionWithdrawalReason reason = withdrawn is null
            ? SessionWithdrawalReason.Removed
            : withdrawn.IsCanceled
                ? SessionWithdrawalReason.Cancelled
                : SessionWithdrawalReason.Rescheduled;

        if (_warningDeadlineUtc is { } deadline)
        {
            if (nowUtc >= deadline)
            {
                return new SessionGap(SessionGapKind.WarningElapsed, id, _endUtc, reason, withdrawn, TimeSpan.Zero);
            }

            return new SessionGap(SessionGapKind.WarningRunning, id, _endUtc, reason, withdrawn, deadline - nowUtc);
        }

        if (warningPeriod < TimeSpan.Zero)
        {
            warningPeriod = TimeSpan.Zero;
        }

        _warningDeadlineUtc = nowUtc + warningPeriod;
        return new SessionGap(
            warningPeriod > TimeSpan.Zero ? SessionGapKind.WarningStarted : SessionGapKind.WarningElapsed,
            id,
            _endUtc,
            reason,
            withdrawn,
            warningPeriod);
    }
}
