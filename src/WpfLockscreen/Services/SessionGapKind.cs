namespace WpfLockscreen.Services;

/// <summary>
/// What a timeline query actually found. A result caused by unreadable data
/// is DataUnavailable, never None: a read failure must not be reported as
/// "nothing to explain".
/// </summary>
public enum SessionGapKind
{
    None,
    Ended,
    DataUnavailable,
    WarningStarted,
    WarningRunning,
    WarningElapsed,
}
