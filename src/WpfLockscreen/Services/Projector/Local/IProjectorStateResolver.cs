namespace WpfLockscreen.Services.Projector.Local;

/// <summary>
/// Decides, for a deployment running in local mode, what state the projector
/// should be in given the simulator's lock state. It does not touch the
/// projector directly.
/// </summary>
public interface IProjectorStateResolver
{
    /// <summary>
    /// locked is the lock state already read this tick by the caller, so the
    /// resolver and the status report can never disagree about it.
    /// </summary>
    System.Threading.Tasks.Task<DesiredProjectorState> ResolveAsync(bool locked,
        System.Threading.CancellationToken ct = default);
}
