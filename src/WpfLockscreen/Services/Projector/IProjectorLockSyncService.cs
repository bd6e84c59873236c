namespace WpfLockscreen.Services.Projector;

/// <summary>
/// The only bridge between the patron's lock screen and the projector.
///
/// Starting it is a deliberate act, done once by the host at startup -
/// constructing it does nothing, so whatever runs both entry points can decide
/// whether a PJLink agent runs there at all.
/// </summary>
public interface IProjectorLockSyncService : System.IDisposable
{
    void Start();
}
