/*
 * Pause state with the fields of ScreenPauseStatus minus CourseId, and without JSON name mappings.
 */
using System;
using Newtonsoft.Json;

namespace WpfLockscreen.Models
{
    public class ScreenPauseEvent
    {
        public bool IsPaused { get; set; }
        public string? ScheduleName { get; set; }
        public DateTime? PauseEndsAt { get; set; }
        public Guid? SpaceId { get; set; }
    }
}
