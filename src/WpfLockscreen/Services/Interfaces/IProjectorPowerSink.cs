namespace WpfLockscreen.Services.Interfaces;

using Brinero.PjLink;

public interface IProjectorPowerSink
{
    /// <summary>
    /// Whether projector commands can currently be routed through this sink.
    /// </summary>
    bool CanCommandProjector {
        get;
    }

    System.Threading.Tasks.Task<bool?> TrySetPowerAsync(
        bool on,
        System.Threading.CancellationToken ct = default);

    System.Threading.Tasks.Task<PjLinkPowerState?>
        TryGetPowerStateAsync(System.Threading.CancellationToken ct = default);
}
