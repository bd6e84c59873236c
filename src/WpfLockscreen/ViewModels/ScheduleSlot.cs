/*
 * Holds the immutable row type for schedule time slots.
 */
namespace WpfLockscreen.ViewModels;

public sealed record ScheduleSlot(string Time, string DisplayName, bool IsBooked);
