/*
 * Carries a change in network waiting to event subscribers: whether a wait for connectivity is now
 * in progress, with an optional message describing it.
 */
namespace WpfLockscreen.Services.Interfaces;

/// <summary>
/// Event arguments for network wait state changes.
/// </summary>
public class NetworkWaitEventArgs : EventArgs
{
    /// <summary>
    /// Whether the service is waiting for network connectivity.
    /// </summary>
    public bool IsWaiting { get; }

    /// <summary>
    /// Optional message describing the wait state.
    /// </summary>
    public string? Message { get; }

    /// <summary>
    /// Creates a new network wait state result.
    /// </summary>
    /// <param name="isWaiting">Whether the service is waiting for network connectivity.</param>
    /// <param name="message">Optional message describing the wait state.</param>
    public NetworkWaitEventArgs(bool isWaiting, string? message = null)
    {
        // Both values are set once here and are read-only afterwards. The message defaults to
        // null, so subscribers must allow for no text.
        IsWaiting = isWaiting;
        Message = message;
    }
}
