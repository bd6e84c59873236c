/*
 * Models three kinds of on-screen message. CustomWarning pairs a message with a lead time before a
 * booking. TimeBasedWarning fires at a daily clock time, carries an optional action with a
 * countdown, and uses ShouldShowOn to decide whether the current facility and simulator are
 * targeted. DirectMessage is shown immediately: ToTimeBasedWarning turns it into a global
 * TimeBasedWarning stamped with the current minute, so one display path handles both kinds.
 * GetFullMediaUrl resolves the message's media path against an API base.
 */
using Newtonsoft.Json;

namespace WpfLockscreen.Models
{
    /// <summary>
    /// Custom warning message displayed before next booking starts
    /// </summary>
    public class CustomWarning
    {
        [JsonProperty("timeBeforeBookingMinutes")]
        public int TimeBeforeBookingMinutes { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;
    }

    public class TimeBasedWarning
    {
        /// <summary>
        /// Stored as text and parsed only on demand by GetTriggerTimeSpan; nothing here rejects a
        /// malformed value when deserializing.
        /// </summary>
        [JsonProperty("triggerTime")]
        public string TriggerTime { get; set; } = "22:45";
        // TimeOnly format (HH:mm) - e.g., "22:45" = 10:45 PM

        [JsonProperty("message")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Seconds, not minutes; DirectMessage uses a shorter default of 30.
        /// </summary>
        [JsonProperty("displayDurationSeconds")]
        public int DisplayDurationSeconds { get; set; } = 300;
        // How long to show warning (300s = 5 minutes)

        [JsonProperty("priority")]
        public string Priority { get; set; } = "Normal";
        // "Normal" or "Important" - determines visual styling

        [JsonProperty("action")]
        public string? Action { get; set; }
        // null = just display message
        // "Lock" = lock computer when time expires
        // "Restart" = restart computer when time expires
        // "Shutdown" = shutdown computer when time expires
        // "Pause" = pause taskbar/content
        // "ExtendPause" = extend pause to end of day
        // "Notification" = display notification (same as just message but explicit)

        [JsonProperty("actionCountdownSeconds")]
        public int ActionCountdownSeconds { get; set; } = 60;
        // 0 = execute action immediately when time expires
        // >0 = show countdown (e.g., 60 = "Computer will shut down in 60 seconds")

        [JsonProperty("courseIds")]
        public List<string>? CourseIds { get; set; }
        // null or empty = applies to all facilities/courses

        [JsonProperty("spaceIds")]
        public List<string>? SpaceIds { get; set; }
        // null or empty = applies to all simulator spaces within targeted facilities
        // e.g., ["space-uuid-1", "space-uuid-2"] = only these specific simulators

        /// <summary>
        /// Parse TriggerTime string (HH:mm) to TimeSpan for comparison
        /// </summary>
        public TimeSpan GetTriggerTimeSpan()
        {
            // TimeSpan.TryParse reads "22:45" as 22 hours 45 minutes, an offset from midnight that
            // can be compared with a time of day.
            if (TimeSpan.TryParse(TriggerTime, out var result))
            {
                return result;
            }
            // Unparsable text yields TimeSpan.Zero, which cannot be told apart from a genuine
            // "00:00" trigger.
            return TimeSpan.Zero; // Should never happen if API validates format
        }

        /// <summary>
        /// Check if this warning should be displayed on this simulator's space
        /// </summary>
        public bool ShouldShowOn(string currentCourseId, string currentSpaceId)
        {
            // Check if warning targets specific simulators (most specific)
            bool targetsSpaces = SpaceIds != null && SpaceIds.Any();
            // An empty list counts as no targeting, exactly like null, because both checks require
            // Any(). In the combined case at the end, CourseIds ["c1"] with SpaceIds ["s2"] shows
            // for ("c1", "s2") but not for ("c1", "s1") or ("c2", "s2").
            bool targetsCourses = CourseIds != null && CourseIds.Any();

            // No targeting = global warning
            if (!targetsCourses && !targetsSpaces)
            {
                return true;
            }

            // Facility-level targeting (applies to all simulators in those facilities)
            if (targetsCourses && !targetsSpaces)
            {
                // List.Contains uses default string equality, so IDs must match exactly, including
                // letter case.
                return CourseIds!.Contains(currentCourseId);
            }

            // Simulator-level targeting (most specific)
            if (!targetsCourses && targetsSpaces)
            {
                // Only the space list is checked here, so a listed space matches whatever course
                // ID the caller passes.
                return SpaceIds!.Contains(currentSpaceId);
            }

            // Both specified = AND logic (must match facility AND simulator)
            return CourseIds!.Contains(currentCourseId) && SpaceIds!.Contains(currentSpaceId);
        }

        /// <summary>
        /// Get a human-readable description of targeting for diagnostics
        /// </summary>
        public string GetTargetingDescription()
        {
            // Repeats ShouldShowOn's four-way split on the same conditions, so the description
            // always names the branch that method takes.
            bool targetsSpaces = SpaceIds != null && SpaceIds.Any();
            bool targetsCourses = CourseIds != null && CourseIds.Any();

            if (!targetsCourses && !targetsSpaces)
            {
                return "Global (all simulators)";
            }

            if (targetsCourses && !targetsSpaces)
            {
                return $"Facilities: [{string.Join(", ", CourseIds!)}] (all simulators)";
            }

            if (!targetsCourses && targetsSpaces)
            {
                return $"Simulators: [{string.Join(", ", SpaceIds!)}] (any facility)";
            }

            return $"Facilities: [{string.Join(", ", CourseIds!)}] + Simulators: [{string.Join(", ", SpaceIds!)}]";
        }
    }

    /// <summary>
    /// Direct message to simulator displays - server-side scheduled message helper
    /// Converts to TimeBasedWarning at current time for backward compatibility
    /// </summary>
    public class DirectMessage
    {
        [JsonProperty("messageId")]
        public int MessageId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; } = string.Empty;

        [JsonProperty("content")]
        public string Content { get; set; } = string.Empty;

        /// <summary>
        /// Relative path to uploaded media file (e.g., "media/direct-message-123-abc.jpg")
        /// Client should prepend API base URL to resolve full path
        /// </summary>
        [JsonProperty("mediaUrl")]
        public string? MediaUrl { get; set; }

        /// <summary>
        /// Booking context identifier (e.g., "booking_password_12345")
        /// For co-ordination with LordaTor digital signage web app
        /// </summary>
        [JsonProperty("bookingId")]
        public string? BookingId { get; set; }

        /// <summary>
        /// Default of 30 seconds against TimeBasedWarning's 300; ToTimeBasedWarning copies it
        /// unchanged.
        /// </summary>
        [JsonProperty("displayDurationSeconds")]
        public int DisplayDurationSeconds { get; set; } = 30;

        [JsonProperty("priority")]
        public string Priority { get; set; } = "Normal";

        /// <summary>
        /// Convert to TimeBasedWarning at current time so screens display immediately
        /// </summary>
        public TimeBasedWarning ToTimeBasedWarning()
        {
            // TriggerTime is the local clock cut to minutes, so 14:07:59 becomes "14:07". A blank
            // or whitespace Title leaves Content alone; otherwise the message is Title, a newline,
            // then Content. Null course and space lists make ShouldShowOn return true on every
            // simulator, and a null Action with zero countdown means display only.
            return new TimeBasedWarning
            {
                TriggerTime = DateTime.Now.ToString("HH:mm"), // Trigger NOW
                Message = string.IsNullOrWhiteSpace(Title)
                    ? Content
                    : $"{Title}\n{Content}",
                DisplayDurationSeconds = DisplayDurationSeconds,
                Priority = Priority,
                Action = null, // No actions for scheduled messages
                ActionCountdownSeconds = 0,
                CourseIds = null, // All simulators
                SpaceIds = null   // All simulators
            };
        }

        /// <summary>
        /// Resolves full media URL by prepending API base URL if needed
        /// </summary>
        public string? GetFullMediaUrl(string apiBaseUrl)
        {
            // Null, empty or whitespace paths return null, consistent with HasMedia being false.
            if (string.IsNullOrWhiteSpace(MediaUrl))
                return null;

            // Already a full URL
            if (MediaUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                MediaUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Absolute http or https URLs, in any letter case, are returned untouched and
                // apiBaseUrl is ignored. Otherwise exactly one slash joins the two parts, so base
                // "api/" with "/media/a.jpg" gives "api/media/a.jpg".
                return MediaUrl;
            }

            // Relative path - prepend API base URL
            return $"{apiBaseUrl.TrimEnd('/')}/{MediaUrl.TrimStart('/')}";
        }

        /// <summary>
        /// Check if this message has media (image) attached
        /// </summary>
        public bool HasMedia => !string.IsNullOrWhiteSpace(MediaUrl);
    }
}
