/*
 * Keeps the application's windows on the UI thread: each public call that touches a window goes
 * through OnUi, which runs the work inline on the dispatcher's thread and otherwise blocks on
 * Dispatcher.Invoke. Showing or hiding the main window goes through the ledger, whose Changed
 * event is re-raised as LockStateChanged and LockTransitioned. The timer and thanks windows are
 * created on demand, and their own Closed handlers clear the fields that point to them. A
 * DispatcherTimer can delay the thanks window. The post-booking flag is cleared when the thanks
 * window closes, when a pending one is cancelled or fails to show, or by EndPostBookingTransition.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.ViewModels;
using WpfLockscreen.Views;
using Application = System.Windows.Application;

namespace WpfLockscreen.Services;

/// <summary>
/// Opens, updates and closes the application's windows. The lock state is the main window's
/// visibility, recorded in a <see cref="LockStateLedger"/>: its edges raise LockStateChanged and
/// LockTransitioned. Every call is marshalled to the UI thread; the main window and the window
/// view models are resolved from the service provider there, when first needed.
/// </summary>
public class WindowManager : IWindowManager
{
    private readonly IServiceProvider _services;
    private readonly ILogger<WindowManager> _logger;
    /// <summary>
    /// Holds the lock state; IsLocked reads it directly, without marshalling to the UI thread.
    /// </summary>
    private readonly LockStateLedger _ledger = new();

    private MainWindow? _mainWindow;
    private TimerWindow? _timerWindow;
    private TimerWindowViewModel? _timerViewModel;
    private ThanksWindow? _thanksWindow;
    /// <summary>
    /// Both fields are volatile because the pending and transition properties read them from any
    /// thread without OnUi, and Begin/EndPostBookingTransition may write the flag from any thread.
    /// </summary>
    private volatile DispatcherTimer? _delayedThanksTimer;
    private volatile bool _isInPostBookingTransition;

    public event EventHandler<bool>? LockStateChanged;
    public event EventHandler<LockTransition>? LockTransitioned;

    public WindowManager(IServiceProvider services, ILogger<WindowManager> logger)
    {
        _services = services;
        _logger = logger;

        // Subscribed once here, so each ledger change raises LockStateChanged first and then
        // LockTransitioned.
        _ledger.Changed += (_, transition) =>
        {
            _logger.LogInformation("Lock state changed: locked={IsLocked} ({Reason})", transition.IsLocked, transition.Reason);
            LockStateChanged?.Invoke(this, transition.IsLocked);
            LockTransitioned?.Invoke(this, transition);
        };
    }

    public bool IsLocked => _ledger.IsLocked;
    public bool IsMainWindowVisible => OnUi(() => _mainWindow?.IsVisible == true);
    public bool IsTimerWindowVisible => OnUi(() => _timerWindow?.IsVisible == true);
    public bool IsThanksWindowVisible => OnUi(() => _thanksWindow?.IsVisible == true);
    public bool IsInPostBookingTransition => _isInPostBookingTransition;
    public bool IsDelayedThanksWindowPending => _delayedThanksTimer != null;

    /// <summary>
    /// Resolved on first use and then cached. It is only read inside OnUi, so the window is created
    /// on the UI thread.
    /// </summary>
    private MainWindow Main => _mainWindow ??= _services.GetRequiredService<MainWindow>();

    /// <summary>
    /// Through CallerMemberName, reason defaults to the calling member's name; it goes to the
    /// ledger and to the log.
    /// </summary>
    public void ShowMainWindow([System.Runtime.CompilerServices.CallerMemberName] string reason = "")
    {
        OnUi(() =>
        {
            var window = Main;
            // Apply gets the wanted state (true means locked), the action, and a probe of the
            // window's real visibility. A returned error is logged here, not rethrown.
            var error = _ledger.Apply(true, () =>
            {
                // Show and Activate run only while the window is hidden. Maximize and Topmost are
                // reapplied on every call, and Topmost is skipped while the main window has
                // suspended enforcement for a dialog.
                if (!window.IsVisible)
                {
                    window.Show();
                    window.Activate();
                }
                window.WindowState = WindowState.Maximized;
                if (!window.IsTopmostEnforcementSuspended)
                {
                    window.Topmost = true;
                }
            }, () => window.IsVisible, reason);

            if (error != null)
            {
                _logger.LogError(error, "Failed to show the main window ({Reason})", reason);
            }
        });
    }

    public void HideMainWindow([System.Runtime.CompilerServices.CallerMemberName] string reason = "")
    {
        OnUi(() =>
        {
            var window = Main;
            var error = _ledger.Apply(false, () =>
            {
                if (window.IsVisible)
                {
                    window.Hide();
                }
            }, () => window.IsVisible, reason);

            if (error != null)
            {
                _logger.LogError(error, "Failed to hide the main window ({Reason})", reason);
            }
        });
    }

    public void ShowTimerWindow(TimeSpan timeRemaining, bool hasBookingAfter = false)
    {
        OnUi(() =>
        {
            // If either field is null, there is no live timer window, so a new one is built and
            // shown. Otherwise only the existing view model is updated, so repeated calls reuse
            // one window.
            if (_timerWindow == null || _timerViewModel == null)
            {
                var viewModel = _services.GetRequiredService<TimerWindowViewModel>();
                var window = new TimerWindow(viewModel);
                window.Closed += (_, _) =>
                {
                    // Identity check: a late Closed event from an older window must not clear the
                    // fields of a newer one.
                    if (_timerWindow == window)
                    {
                        _timerWindow = null;
                        _timerViewModel = null;
                    }
                };
                _timerWindow = window;
                _timerViewModel = viewModel;
                // The view model is updated before Show, so the first render already has the time.
                viewModel.UpdateTimeRemaining(timeRemaining, hasBookingAfter);
                window.Show();
                _logger.LogInformation("Timer window shown ({TimeRemaining} left, booking after: {HasBookingAfter})", timeRemaining, hasBookingAfter);
                return;
            }

            _timerViewModel.UpdateTimeRemaining(timeRemaining, hasBookingAfter);
        });
    }

    /// <summary>
    /// Closing fires the window's Closed handler, which clears _timerWindow and _timerViewModel;
    /// with no window open this does nothing.
    /// </summary>
    public void CloseTimerWindow() => OnUi(() => _timerWindow?.Close());

    public void ShowThanksWindow()
    {
        OnUi(() =>
        {
            // Stops a pending delayed show so the window cannot appear twice. Unlike
            // CancelDelayedThanksWindow, it leaves the post-booking flag set, since this window's
            // closing ends it.
            StopDelayedThanksTimer();

            // A thanks window that is already open is only brought to the front.
            if (_thanksWindow != null)
            {
                _thanksWindow.Activate();
                return;
            }

            var window = new ThanksWindow(_services.GetRequiredService<ThanksWindowViewModel>());
            // The post-booking transition ends when the thanks window closes.
            window.Closed += (_, _) =>
            {
                if (_thanksWindow == window)
                {
                    _thanksWindow = null;
                    _isInPostBookingTransition = false;
                }
            };
            _thanksWindow = window;
            window.Show();
            _logger.LogInformation("Thanks window shown");
        });
    }

    public void CloseThanksWindow() => OnUi(() => _thanksWindow?.Close());

    public bool ShowFirstRunWindow()
    {
        return OnUi(() =>
        {
            var window = new FirstRunWindow(_services.GetRequiredService<FirstRunWindowViewModel>());
            // ShowDialog blocks until the dialog closes; a null and a false DialogResult both give
            // false.
            var result = window.ShowDialog() == true;
            _logger.LogInformation("First run window closed (setup completed: {Result})", result);
            return result;
        });
    }

    public bool ShowSimulatorSelectionWindow()
    {
        return OnUi(() =>
        {
            var window = new SimulatorSelectionWindow(_services.GetRequiredService<SimulatorSelectionWindowViewModel>());
            var result = window.ShowDialog() == true;
            _logger.LogInformation("Simulator selection window closed (configuration saved: {Result})", result);
            return result;
        });
    }

    /// <summary>Closes the timer and thanks windows and drops a pending thanks window; the main window stays as it is.</summary>
    public void CloseAllWindows()
    {
        OnUi(() =>
        {
            CancelDelayedThanksWindow();
            _timerWindow?.Close();
            _thanksWindow?.Close();
        });
    }

    /// <summary>Closes every window but the main one, dialogs and notifications included.</summary>
    public void ForceCloseAllWindows()
    {
        OnUi(() =>
        {
            CancelDelayedThanksWindow();
            // ToList takes a snapshot, because closing windows changes
            // Application.Current.Windows. Each Close has its own try, so one failure does not
            // stop the rest.
            foreach (var window in Application.Current.Windows.OfType<Window>().Where(w => w is not MainWindow).ToList())
            {
                try
                {
                    window.Close();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to close {Window}", window.GetType().Name);
                }
            }
        });
    }

    public void BeginPostBookingTransition()
    {
        // This only sets the flag and is not marshalled to the UI thread.
        _isInPostBookingTransition = true;
        _logger.LogInformation("Post-booking transition started");
    }

    public void EndPostBookingTransition()
    {
        _isInPostBookingTransition = false;
        _logger.LogInformation("Post-booking transition ended");
    }

    public void ScheduleDelayedThanksWindow(int delayMinutes)
    {
        OnUi(() =>
        {
            // Replaces any pending schedule, so a second call restarts the wait. For example, with
            // delayMinutes 5, calls at minute 0 and minute 2 show the window at minute 7.
            StopDelayedThanksTimer();

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(delayMinutes) };
            timer.Tick += (_, _) =>
            {
                // Stopping first makes the timer fire only once. If showing fails, the transition
                // ends here, because no window will close to end it.
                StopDelayedThanksTimer();
                try
                {
                    ShowThanksWindow();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to show the delayed thanks window");
                    _isInPostBookingTransition = false;
                }
            };
            _delayedThanksTimer = timer;
            timer.Start();
            _logger.LogInformation("Thanks window scheduled in {DelayMinutes} minute(s)", delayMinutes);
        });
    }

    /// <summary>
    /// Drops a pending thanks window. The thanks window would have ended the post-booking
    /// transition, so a cancelled one ends it here.
    /// </summary>
    public void CancelDelayedThanksWindow()
    {
        OnUi(() =>
        {
            // The transition is ended only when a timer was pending; with nothing scheduled, the
            // flag is left alone.
            if (StopDelayedThanksTimer())
            {
                _isInPostBookingTransition = false;
                _logger.LogInformation("Delayed thanks window cancelled");
            }
        });
    }

    /// <summary>
    /// Returns whether a timer was pending, stopping it and clearing the field if so.
    /// </summary>
    private bool StopDelayedThanksTimer()
    {
        var timer = _delayedThanksTimer;
        if (timer == null)
        {
            return false;
        }

        timer.Stop();
        _delayedThanksTimer = null;
        return true;
    }

    private static void OnUi(Action action) => OnUi(() => { action(); return true; });

    private static T OnUi<T>(Func<T> func)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no Application or dispatcher, the function runs on the caller's thread. On the UI
        // thread it runs inline; from any other thread, Invoke blocks the caller until the UI
        // thread has run it and returns its value.
        return dispatcher == null || dispatcher.CheckAccess() ? func() : dispatcher.Invoke(func);
    }
}
