using System;
using System.Collections.Generic;

namespace WpfLockscreen.Models
{
    /// <summary>
    /// Diagnostic status report sent to Fundamentals at key lifecycle points.
    /// Contains all booking data, time context, and state information needed
    /// to determine if the simulator is ready for player use.
    /// This is the "self-surveillance blackbox" data sent on every state transition.
    /// </summary>
    public class DiagnosticStatusRequest : ScreenStatusRequest
    {
        /// <summary>
        /// What triggered this report (e.g., "BootComplete", "LockScreenShown",
        /// "BookingsReceived", "UnlockDecision", "QueryResponse")
        /// </summary>
        public string Trigger { get; set; } = string.Empty;

        /// <summary>
        /// Total number of bookings returned from API
        /// </summary>
        public int TotalBookings { get; set; }

        /// <summary>
        /// Summary of the current/next booking being evaluated
        /// </summary>
        public BookingDiagnostic? CurrentBooking { get; set; }

        /// <summary>
        /// All bookings with their timing evaluation — the full picture
        /// </summary>
        public List<BookingDiagnostic> AllBookings { get; set; } = new();

        /// <summary>
        /// Current time context with timezone awareness
        /// </summary>
        public TimeContext TimeInfo { get; set; } = new();

        /// <summary>
        /// SignalR connection state at time of report
        /// </summary>
        public string SignalRStatus { get; set; } = string.Empty;

        /// <summary>
        /// True if the detected anomaly was resolved before this report was sent
        /// </summary>
        public bool AnomalyDetected { get; set; }

        /// <summary>
        /// Human-readable description of what was detected and resolved
        /// </summary>
        public string? AnomalyDescription { get; set; }
    }

    /// <summary>
    /// Diagnostic snapshot of a single booking's timing evaluation
    /// </summary>
    public class BookingDiagnostic
    {
        /// <summary>
        /// Booking ID from API
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Player's name from booking (if available)
        /// </summary>
        public string PlayerName { get; set; } = string.Empty;

        /// <summary>
        /// Start time in UTC
        /// </summary>
        public DateTime StartTimeUtc { get; set; }

        /// <summary>
        /// End time in UTC
        /// </summary>
        public DateTime EndTimeUtc { get; set; }

        /// <summary>
        /// Start time in local timezone
        /// </summary>
        public string StartTimeLocal { get; set; } = string.Empty;

        /// <summary>
        /// End time in local timezone
        /// </summary>
        public string EndTimeLocal { get; set; } = string.Empty;

        /// <summary>
        /// DateTime.Kind of start time (should be Utc after parsing)
        /// </summary>
        public string StartTimeKind { get; set; } = string.Empty;

        /// <summary>
        /// DateTime.Kind of end time (should be Utc after parsing)
        /// </summary>
        public string EndTimeKind { get; set; } = string.Empty;

        /// <summary>
        /// Is this booking currently active (now is between start and end)?
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Is this booking upcoming within configured unlock window?
        /// </summary>
        public bool IsUpcoming { get; set; }

        /// <summary>
        /// Is the active booking within configured timer window for "ending soon"?
        /// </summary>
        public bool IsEndingSoon { get; set; }

        /// <summary>
        /// Minutes until booking end (negative if ended)
        /// </summary>
        public double MinutesUntilEnd { get; set; }

        /// <summary>
        /// Minutes until booking start (negative if started)
        /// </summary>
        public double MinutesUntilStart { get; set; }
    }

    /// <summary>
    /// Time context for timezone awareness and diagnosing time-related issues
    /// </summary>
    public class TimeContext
    {
        /// <summary>
        /// Current UTC time from server/device
        /// </summary>
        public DateTime UtcNow { get; set; }

        /// <summary>
        /// Current local time
        /// </summary>
        public DateTime LocalNow { get; set; }

        /// <summary>
        /// System timezone ID (e.g., "America/Los_Angeles", "Asia/Tokyo")
        /// </summary>
        public string TimeZoneId { get; set; } = string.Empty;

        /// <summary>
        /// Timezone display name (e.g., "Pacific Standard Time", "Japan Standard Time")
        /// </summary>
        public string TimeZoneDisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Current UTC offset in format "+/-HH:mm"
        /// </summary>
        public string UtcOffset { get; set; } = string.Empty;
    }
}
