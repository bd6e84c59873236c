using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services;

/// <summary>
/// Once-per-calendar-day (local date) task bookkeeping. The day each task last completed is kept
/// in a small JSON file, so a restart does not run a task a second time on the same day.
/// </summary>
public sealed class ScheduledTaskService : IScheduledTaskService, IDisposable
{
    /// <summary>How often a scheduled task checks whether it is due.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);

    private readonly string _stateFilePath;
    private readonly ILogger<ScheduledTaskService> _logger;
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly Dictionary<string, Timer> _timers = new();
    private readonly HashSet<string> _running = new();

    public ScheduledTaskService(string stateFilePath, ILogger<ScheduledTaskService> logger)
    {
        _stateFilePath = stateFilePath;
        _logger = logger;
    }

    /// <summary>Runs <paramref name="task"/> once on every calendar day, as soon as it is due.</summary>
    public void ScheduleDailyTask(string taskName, Func<Task> task)
    {
        lock (_timers)
        {
            if (_timers.Remove(taskName, out var old))
            {
                old.Dispose();
            }

            _timers[taskName] = new Timer(_ => _ = RunIfDueAsync(taskName, task), null, TimeSpan.Zero, CheckInterval);
        }
    }

    public void StopAllTasks()
    {
        lock (_timers)
        {
            foreach (var timer in _timers.Values)
            {
                timer.Dispose();
            }

            _timers.Clear();
        }
    }

    public async Task<bool> ShouldRunTaskTodayAsync(string taskName)
    {
        var state = await ReadStateAsync().ConfigureAwait(false);
        return !(state.TryGetValue(taskName, out var day) && day == Today);
    }

    public async Task MarkTaskAsCompletedAsync(string taskName)
    {
        await _fileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var state = await ReadStateUnlockedAsync().ConfigureAwait(false);
            state[taskName] = Today;
            var directory = Path.GetDirectoryName(_stateFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await File.WriteAllTextAsync(_stateFilePath, JsonConvert.SerializeObject(state, Formatting.Indented)).ConfigureAwait(false);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public void Dispose() => StopAllTasks();

    private static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    private async Task RunIfDueAsync(string taskName, Func<Task> task)
    {
        lock (_running)
        {
            if (!_running.Add(taskName))
            {
                return;
            }
        }

        try
        {
            if (await ShouldRunTaskTodayAsync(taskName).ConfigureAwait(false))
            {
                _logger.LogInformation("Running daily task {TaskName}", taskName);
                await task().ConfigureAwait(false);
                await MarkTaskAsCompletedAsync(taskName).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Daily task {TaskName} failed - retried at the next check", taskName);
        }
        finally
        {
            lock (_running)
            {
                _running.Remove(taskName);
            }
        }
    }

    private async Task<Dictionary<string, string>> ReadStateAsync()
    {
        await _fileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await ReadStateUnlockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    private async Task<Dictionary<string, string>> ReadStateUnlockedAsync()
    {
        try
        {
            if (File.Exists(_stateFilePath))
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(
                    await File.ReadAllTextAsync(_stateFilePath).ConfigureAwait(false)) ?? new();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scheduled task state {Path} unreadable - starting afresh", _stateFilePath);
        }

        return new();
    }
}
