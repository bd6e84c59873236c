namespace WpfLockscreen.Services;

/// <summary>
/// Why a session was withdrawn from the report.
/// </summary>
public enum SessionWithdrawalReason
{
    Rescheduled,
    Cancelled,
    Removed,
}
