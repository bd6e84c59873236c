/*
 * Pause state read from JSON: whether the screen is paused, under which schedule, until when, and
 * for which space and course.
 */
using System;
using Newtonsoft.Json;

namespace WpfLockscreen.Models
{
    /// <summary>
    /// Model for screen pause status from API
    /// </summary>
    public class ScreenPauseStatus
    {
        [JsonProperty("isPaused")]
        public bool IsPaused { get; set; }

        [JsonProperty("scheduleName")]
        public string? ScheduleName { get; set; }

        [JsonProperty("pauseEndsAt")]
        public DateTime? PauseEndsAt { get; set; }

        /// <summary>
        /// Typed as Guid?, so a non-GUID string fails deserialization.
        /// </summary>
        [JsonProperty("spaceId")]
        public Guid? SpaceId { get; set; }

        [JsonProperty("courseId")]
        public string? CourseId { get; set; }
    }
}
