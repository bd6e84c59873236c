namespace WpfLockscreen.Services.Projector;

using Brinero.PjLink;

/// <summary>
/// Sends projector status and command results back to the server.
/// </summary>
internal interface IProjectorAgentTransport
{
    System.Threading.Tasks.Task SendStatusAsync(
        ProjectorStatusDto status,
        System.Threading.CancellationToken ct);

    System.Threading.Tasks.Task SendCommandResultAsync(
        ProjectorCommandResultDto result,
        System.Threading.CancellationToken ct);
}
