// Stand-in for the booking backend's simulator hub (SignalR, /hubs/simulator). Method and event
// names are the client's (SignalRStatusClient, SignalRService, ProjectorAgentService); see README.md.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

namespace Stubs.Backend;

public sealed class SimulatorHub(BackendStore store) : Hub
{
    /// <summary>The group of the bays registered for a space.</summary>
    public static string Group(string spaceId) => "space:" + spaceId.ToLowerInvariant();

    /// <summary>Joins the space's group, answers SimulatorRegistered and a booking sync (from yesterday on); rejects a space it doesn't know.</summary>
    public async Task RegisterScreen(string courseId, string spaceId)
    {
        if (store.FindSpace(spaceId) == null || !string.Equals(courseId, store.FacilityId, StringComparison.OrdinalIgnoreCase))
        {
            await Clients.Caller.SendAsync("SimulatorRegistrationRejected", $"space {spaceId} of course {courseId} is not one of this client's");
            return;
        }

        Context.Items["spaceId"] = spaceId;
        await Groups.AddToGroupAsync(Context.ConnectionId, Group(spaceId));
        await Clients.Caller.SendAsync("SimulatorRegistered");
        await Clients.Caller.SendAsync("AllBookingsSync", store.Bookings(spaceId, DateTime.UtcNow.Date.AddDays(-1), null, null));
    }

    /// <summary>Judges the report as POST /api/simulator/status does; returns the ack and sends it as StatusAck.</summary>
    public async Task<JsonObject> UpdateStatus(StatusReport report)
    {
        var ack = store.Acknowledge(report);
        await Clients.Caller.SendAsync("StatusAck", ack);
        return ack;
    }

    public void Heartbeat(JsonElement beat) => store.HubMessages.Enqueue((nameof(Heartbeat), beat));

    public void HeartbeatResponse(string courseId, string spaceId, string requestId)
        => store.HubMessages.Enqueue((nameof(HeartbeatResponse), JsonSerializer.SerializeToElement(new { courseId, spaceId, requestId })));

    /// <summary>
    /// Registers the projector agent of a registered bay (else NotVerified) and configures the
    /// seed's projector on it with Projector.Configure.
    /// </summary>
    public async Task ProjectorAgentHello(JsonElement hello)
    {
        store.HubMessages.Enqueue((nameof(ProjectorAgentHello), hello));
        var spaceId = hello.TryGetProperty("spaceId", out var id) ? id.GetString() : null;
        if (spaceId == null || !string.Equals(Context.Items["spaceId"] as string, spaceId, StringComparison.OrdinalIgnoreCase))
        {
            await Clients.Caller.SendAsync("ProjectorAgentRegistered", new { outcome = "NotVerified", configuredProjectors = 0, protocolVersion = 1 });
            return;
        }

        var projectors = store.Seed["projector"] is JsonObject projector ? new JsonArray(projector.DeepClone()) : new JsonArray();
        await Clients.Caller.SendAsync("ProjectorAgentRegistered", new { outcome = "Registered", configuredProjectors = projectors.Count, protocolVersion = 1 });
        if (projectors.Count > 0)
        {
            await Clients.Caller.SendAsync("Command", "Projector.Configure", new JsonObject { ["spaceId"] = spaceId, ["projectors"] = projectors });
        }
    }

    public void ProjectorStatus(JsonElement status) => store.HubMessages.Enqueue((nameof(ProjectorStatus), status));

    public void ProjectorCommandResult(JsonElement result) => store.HubMessages.Enqueue((nameof(ProjectorCommandResult), result));
}
