namespace WpfLockscreen.Services.Interfaces;

using Brinero.PjLink;

public interface IProjectorController
{
    /// <summary>
    /// Turn the projector on via PJLink. Returns true on success.
    /// </summary>
    System.Threading.Tasks.Task<bool> TurnOnAsync(
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Turn the projector off via PJLink. Returns true on success.
    /// </summary>
    System.Threading.Tasks.Task<bool> TurnOffAsync(
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Returns the projector's current PJLink power state, or null if it
    /// cannot be determined (device off/unreachable/unexpected response).
    /// </summary>
    System.Threading.Tasks.Task<PjLinkPowerState?>
        GetPowerStateAsync(
        System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Check whether the projector is currently on.
    /// </summary>
    System.Threading.Tasks.Task<bool> IsOnAsync(
        System.Threading.CancellationToken ct = default);
}
