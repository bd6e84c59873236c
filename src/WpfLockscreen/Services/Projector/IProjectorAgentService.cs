namespace WpfLockscreen.Services.Projector;

/// <summary>
/// Drives the PJLink agent. One instance serves every simulator the
/// computer hosts; each simulator has its own SignalR connection and its own
/// projector session, and a failure on one must not stop another's power
/// commands.
///
/// The service does not own the control decision: it applies whatever the
/// server commands.
/// </summary>
public interface IProjectorAgentService : System.IAsyncDisposable
{
    /// <summary>
    /// Connects every configured simulator and registers it as a projector
    /// agent. Idempotent: calling it while already started is a no-op.
    /// </summary>
    System.Threading.Tasks.Task StartAsync();

    /// <summary>
    /// Disconnects all simulators. The server treats this exactly like any
    /// other disconnection and stops attributing commands to this PC.
    /// </summary>
    System.Threading.Tasks.Task StopAsync();

    /// <summary>True once every configured simulator has registered.</summary>
    bool IsRegistered {
        get;
    }

    /// <summary>How many simulators this PC is controlling.</summary>
    int ConfiguredProjectorCount {
        get;
    }

    /// <summary>
    /// True when the server owns projector control for this PC.
    /// </summary>
    bool ServerOwnsProjectorControl {
        get;
    }
}
