namespace WpfLockscreen.Services.Interfaces;

/// <summary>
/// Manages scheduled tasks that run at specific times each day.
/// </summary>
public interface IScheduledTaskService
{
    /// <summary>
    /// Schedules a task to run at a specific time each day.
    /// </summary>
    /// <param name="taskName">Unique task identifier.</param>
    /// <param name="task">Async task to execute.</param>
    void ScheduleDailyTask(string taskName, System.Func<System.Threading.Tasks.Task> task);

    /// <summary>
    /// Cancels all scheduled tasks.
    /// </summary>
    void StopAllTasks();

    /// <summary>
    /// Returns true if the named task should run today (has not yet completed today).
    /// </summary>
    System.Threading.Tasks.Task<bool> ShouldRunTaskTodayAsync(string taskName);

    /// <summary>
    /// Records that a task has completed today, preventing it from
    /// running again for the rest of the calendar day.
    /// </summary>
    System.Threading.Tasks.Task MarkTaskAsCompletedAsync(string taskName);
}
