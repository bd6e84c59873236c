/*
 * Represents one booking for a simulator space and derives its timing state from the current UTC
 * clock. IsActive, IsUpcoming, IsEndingSoon and the TimeUntil values compare StartTime and EndTime
 * directly with DateTime.UtcNow. That comparison ignores DateTime.Kind, so both times must already
 * hold UTC values. The unlock and timer windows are static fields shared by every Booking
 * instance. They stay at 5 minutes until the static setters change them, and a change affects all
 * bookings at once.
 */
using System;

namespace WpfLockscreen.Models
{
    public class Booking
    {
        // Maps to bookingPanel uuid field
        public string Id { get; set; } = string.Empty;

        // Maps to space.name from bookingPanel
        public string SpaceName { get; set; } = string.Empty;

        // Maps to ISODateTimeString fields
        public DateTime StartTime { get; set; }
        /// <summary>
        /// IsActive treats both ends as inclusive, so at exactly EndTime a booking still counts as
        /// active.
        /// </summary>
        public DateTime EndTime { get; set; }

        // Maps to bookingState field (e.g., "booked", "canceled", "checked-in", etc.)
        public string State { get; set; } = string.Empty;

        // Maps to booker.first field (customer's first name)
        public string FirstName { get; set; } = string.Empty;

        // Maps to booker.full field (customer's full name)
        public string FullName { get; set; } = string.Empty;

        // Maps to booker.email field
        public string Email { get; set; } = string.Empty;

        /// <summary>
        /// True if booking has been canceled. Simulators should hide canceled bookings
        /// from BOTH "Ending Soon" AND "Next Booked" displays.
        /// </summary>
        public bool IsCanceled => string.Equals(State, "canceled", StringComparison.OrdinalIgnoreCase);

        // Helper property to determine if booking is currently active
        public bool IsActive => DateTime.UtcNow >= StartTime && DateTime.UtcNow <= EndTime;

        // Helper property to determine if booking is upcoming (within configured unlock window)
        public bool IsUpcoming
        {
            // Example with a 5-minute window at 10:00 UTC: a start of 10:03 is upcoming, 10:06 is
            // not yet, and 09:59 is not because it has already started. A window of 0 never
            // returns true.
            get
            {
                // Only return true if booking starts within unlock window (NOT in the past)
                // This ensures "past" status is reported when booking start time has passed
                if (StartTime > DateTime.UtcNow)
                {
                    // Booking is in the future - check if it's within unlock window
                    return StartTime <= DateTime.UtcNow.AddMinutes(_unlockMinutesBeforeBooking);
                }
                // Booking is in the past or currently active (during booking time)
                return false;
            }
        }

        // Helper property to determine if booking is ending soon (within configured timer window)
        public bool IsEndingSoon
        {
            // The active test and the window test share one captured now, so the two cannot
            // disagree across a clock tick.
            get
            {
                var now = DateTime.UtcNow;
                var isActive = now >= StartTime && now <= EndTime;
                var timeUntilEnd = EndTime - now;
                // Example with a 5-minute window: EndTime 10:04 at 10:00 leaves 4 minutes, so the
                // result is true. At exactly 10:04 the remaining time is 0, and the strict
                // greater-than-zero check returns false although the booking is still active. A
                // window of 0 never returns true.
                var isWithinWindow = timeUntilEnd.TotalMinutes <= _timerWindowMinutes && timeUntilEnd.TotalMinutes > 0;
                return isActive && isWithinWindow;
            }
        }

        // Helper property to get time until end
        public TimeSpan TimeUntilEnd => EndTime - DateTime.UtcNow;

        // Helper property to get time until start
        public TimeSpan TimeUntilStart => StartTime - DateTime.UtcNow;

        // Format times for display in 24-hour format with local timezone
        public string DisplayStartTime => StartTime.ToLocalTime().ToString("HH:mm");
        /// <summary>
        /// ToLocalTime converts Utc and Unspecified values as if they were UTC and leaves Local
        /// values unchanged, so these display strings depend on each time's Kind.
        /// </summary>
        public string DisplayEndTime => EndTime.ToLocalTime().ToString("HH:mm");
        public string DisplayStartDateTime => StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        public string DisplayEndDateTime => EndTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        // Diagnostic helper property to show booking status with timezone information
        public string GetDiagnosticInfo()
        {
            // Prints each time with its Kind next to both clock readings, which exposes a booking
            // whose values were parsed as Local or Unspecified rather than Utc.
            var now = DateTime.UtcNow;
            var nowLocal = DateTime.Now;

            return $"Booking {Id} | " +
                   $"Start (UTC): {StartTime:yyyy-MM-dd HH:mm:ss} (Kind: {StartTime.Kind}), " +
                   $"Start (Local): {DisplayStartDateTime}, " +
                   $"End (UTC): {EndTime:yyyy-MM-dd HH:mm:ss} (Kind: {EndTime.Kind}), " +
                   $"End (Local): {DisplayEndDateTime}, " +
                   $"Now (UTC): {now:yyyy-MM-dd HH:mm:ss} (Kind: {now.Kind}), " +
                   $"Now (Local): {nowLocal:yyyy-MM-dd HH:mm:ss} (Kind: {nowLocal.Kind}), " +
                   $"IsActive: {IsActive}, " +
                   $"IsUpcoming: {IsUpcoming}, " +
                   $"IsEndingSoon: {IsEndingSoon}, " +
                   $"TimeUntilEnd: {TimeUntilEnd.TotalMinutes:F2} min, " +
                   $"TimerWindow Setting: {_timerWindowMinutes} min";
        }

        // Configurable unlock time (minutes before booking starts)
        private static int _unlockMinutesBeforeBooking = 5; // Default

        // Configurable timer window (minutes before booking ends to show timer)
        private static int _timerWindowMinutes = 5; // Default

        /// <summary>
        /// Zero is allowed and makes IsUpcoming never true; a negative value throws
        /// ArgumentException and leaves the previous value in place.
        /// </summary>
        public static void SetUnlockMinutesBeforeBooking(int minutes)
        {
            if (minutes < 0)
            {
                throw new ArgumentException("Unlock minutes cannot be negative", nameof(minutes));
            }
            _unlockMinutesBeforeBooking = minutes;
        }

        /// <summary>
        /// Zero makes IsEndingSoon never true; a negative value throws and keeps the old window.
        /// </summary>
        public static void SetTimerWindowMinutes(int minutes)
        {
            if (minutes < 0)
            {
                throw new ArgumentException("Timer window minutes cannot be negative", nameof(minutes));
            }
            _timerWindowMinutes = minutes;
        }

        public static int GetUnlockMinutesBeforeBooking()
        {
            return _unlockMinutesBeforeBooking;
        }

        public static int GetTimerWindowMinutes()
        {
            return _timerWindowMinutes;
        }
    }
}
