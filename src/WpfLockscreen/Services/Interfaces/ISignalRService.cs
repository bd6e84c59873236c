namespace WpfLockscreen.Services.Interfaces;

using System.Collections.Generic;
using WpfLockscreen.Models;

public interface ISignalRService
{
    // --- Events ---

    event System.Action<string, object> OnCommandReceived;
    event System.Action<List<Booking>> OnAllBookingsSync;
    event System.Action<Booking> OnNewBookingReceived;
    event System.Action<Booking> OnBookingUpdated;
    event System.Action<System.Guid> OnBookingDeleted;
    event System.Action<string> OnConnectionStatusChanged;
    event System.Action<DirectMessage> OnDirectMessageReceived;

    /// <summary>Client-received screen-pause event forwarded to SignalRControlService.</summary>
    event System.Action<ScreenPauseEvent> OnScreenPauseReceived;

    /// <summary>Client-received API-pause event forwarded to SignalRControlService.</summary>
    event System.Action<ApiPauseMessage> OnApiPauseReceived;

    /// <summary>Fires after the simulator registration succeeds.</summary>
    event System.Action? OnSimulatorRegistered;

    /// <summary>Fired when the server rejects this connection's registration.</summary>
    event System.Action<string>? OnSimulatorRegistrationRejected;

    /// <summary>Sent to this connection after the server completes projector
    /// work for its simulator.</summary>
    event System.Action<object>? OnProjectorAgentRegistered;

    // --- Lifecycle ---

    System.Threading.Tasks.Task InitializeAsync();
    System.Threading.Tasks.Task RegisterSimulatorAsync();

    /// <summary>
    /// Invokes an arbitrary simulator-hub method. Returns false (never throws)
    /// when disconnected.
    /// </summary>
    System.Threading.Tasks.Task<bool> InvokeHubAsync(
        string method,
        object payload,
        System.Threading.CancellationToken cancellationToken = default);
    System.Threading.Tasks.Task SendHeartbeatAsync();
    System.Threading.Tasks.Task SendHeartbeatResponse(
        string courseId,
        string spaceId,
        string requestId);

    /// <summary>
    /// Sends a status update to all connected admin clients.
    /// </summary>
    System.Threading.Tasks.Task SendStatusUpdateAsync(
        ScreenStatusRequest statusRequest,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a structured status report and returns the server's
    /// acknowledgement.
    /// </summary>
    System.Threading.Tasks.Task<StatusReportAck>
        SendStatusReportAsync(
        ScreenStatusRequest statusRequest,
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task DisconnectAsync();

    // --- State ---

    bool IsConnected {
        get;
    }
}
