using System;
using WpfLockscreen.Models;

namespace WpfLockscreen.Services
{
    /// <summary>
    /// Value describing a backend session gap: its kind, the affected booking,
    /// its last known end time, the withdrawal reason, an optional replacement
    /// booking and the remaining warning time.
    /// </summary>
    public readonly record struct SessionGap(
        SessionGapKind Kind,
        string? BookingId = null,
        DateTime? LastKnownEndUtc = null,
        SessionWithdrawalReason? Reason = null,
        Booking? Replacement = null,
        TimeSpan WarningRemaining = default);
}
