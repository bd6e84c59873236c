using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services;

/// <summary>
/// The bay's hub connection to the booking backend. <see cref="SignalRStatusClient"/> owns the
/// connection (token, reconnects, health loop, screen registration, status sends); this class adds
/// the server pushes and turns them into the events of <see cref="ISignalRService"/>.
///
/// Hub URL: configuration <c>SIGNALR_HUB_URL</c>, else <c>{API origin}/hubs/simulator</c>.
/// Server events: Command(name, data), AllBookingsSync(bookings), NewBooking(booking),
/// BookingUpdated(booking), BookingDeleted(uuid), DirectMessage(message), ScreenPause(event),
/// ApiPause(message), SimulatorRegistered(), SimulatorRegistrationRejected(reason),
/// ProjectorAgentRegistered(payload), plus StatusAck / ScreenStatusUpdated of the status client.
/// Bookings travel in the API's JSON shape (uuid, startTime, ...).
/// </summary>
public sealed class SignalRService : ISignalRService, IAsyncDisposable
{
    public const string DefaultHubPath = "/hubs/simulator";

    private readonly IApiService _apiService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SignalRService> _logger;
    private readonly ILogger<SignalRStatusClient> _clientLogger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SignalRStatusClient? _client;

    public event Action<string, object>? OnCommandReceived;
    public event Action<List<Booking>>? OnAllBookingsSync;
    public event Action<Booking>? OnNewBookingReceived;
    public event Action<Booking>? OnBookingUpdated;
    public event Action<Guid>? OnBookingDeleted;
    public event Action<string>? OnConnectionStatusChanged;
    public event Action<DirectMessage>? OnDirectMessageReceived;
    public event Action<ScreenPauseEvent>? OnScreenPauseReceived;
    public event Action<ApiPauseMessage>? OnApiPauseReceived;
    public event Action? OnSimulatorRegistered;
    public event Action<string>? OnSimulatorRegistrationRejected;
    public event Action<object>? OnProjectorAgentRegistered;

    public SignalRService(
        IApiService apiService,
        IConfiguration configuration,
        ILogger<SignalRService> logger,
        ILogger<SignalRStatusClient> clientLogger)
    {
        _apiService = apiService;
        _configuration = configuration;
        _logger = logger;
        _clientLogger = clientLogger;
    }

    public bool IsConnected => _client?.IsConnected == true;

    /// <summary>Connects and registers the screen; does nothing while connected.</summary>
    public async Task InitializeAsync()
    {
        if (IsConnected)
        {
            return;
        }

        await RegisterSimulatorAsync().ConfigureAwait(false);
    }

    /// <summary>(Re)registers this bay (FacilityId / SimulatorId), connecting first when needed.</summary>
    public async Task RegisterSimulatorAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var hubUrl = _configuration["SIGNALR_HUB_URL"] ?? _apiService.GetBaseUrl().TrimEnd('/') + DefaultHubPath;
            if (_client == null)
            {
                _client = new SignalRStatusClient(hubUrl, () => Task.FromResult(_apiService.GetBearerToken()), _clientLogger, Subscribe);
                _client.ConnectionStatusChanged += status => OnConnectionStatusChanged?.Invoke(status);
            }

            _logger.LogInformation("Connecting to the hub {HubUrl}", hubUrl);
            await _client.StartAsync(_configuration["FacilityId"] ?? string.Empty, _configuration["SimulatorId"] ?? string.Empty)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>False (never throws) when disconnected or when the hub refuses the call.</summary>
    public async Task<bool> InvokeHubAsync(string method, object payload, CancellationToken cancellationToken = default)
    {
        var client = _client;
        if (client == null || !client.IsConnected)
        {
            return false;
        }

        try
        {
            await client.InvokeAsync<object?>(method, new[] { payload }, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hub call {Method} failed", method);
            return false;
        }
    }

    public Task SendHeartbeatAsync()
        => InvokeHubAsync("Heartbeat", new { courseId = _configuration["FacilityId"], spaceId = _configuration["SimulatorId"], timestamp = DateTime.UtcNow });

    public Task SendHeartbeatResponse(string courseId, string spaceId, string requestId)
        => Client.InvokeAsync<object?>("HeartbeatResponse", new object?[] { courseId, spaceId, requestId });

    public Task SendStatusUpdateAsync(ScreenStatusRequest statusRequest, CancellationToken cancellationToken = default)
        => Client.SendStatusAsync(statusRequest, cancellationToken);

    /// <summary>The ack the hub's UpdateStatus returns; throws when it cannot be had.</summary>
    public async Task<StatusReportAck> SendStatusReportAsync(ScreenStatusRequest statusRequest, CancellationToken cancellationToken = default)
    {
        var ack = await Client.InvokeAsync<JsonElement>("UpdateStatus", new object?[] { statusRequest }, cancellationToken).ConfigureAwait(false);
        return StatusReportAck.Parse(ack.ValueKind == JsonValueKind.Undefined ? null : ack.GetRawText());
    }

    public async Task DisconnectAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var client = _client;
            _client = null;
            if (client != null)
            {
                await client.DisposeAsync().ConfigureAwait(false);
                OnConnectionStatusChanged?.Invoke("Disconnected");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);

    private SignalRStatusClient Client => _client ?? throw new InvalidOperationException("The hub connection is not initialized");

    /// <summary>Registers the server pushes on every connection the status client builds.</summary>
    private void Subscribe(HubConnection connection)
    {
        connection.On<string, JsonElement>("Command", (name, data) => Raise("Command", () => OnCommandReceived?.Invoke(name, Payload(data)!)));
        connection.On<JsonElement>("AllBookingsSync", list =>
            Raise("AllBookingsSync", () => OnAllBookingsSync?.Invoke(list.EnumerateArray().Select(ToBooking).ToList())));
        connection.On<JsonElement>("NewBooking", booking => Raise("NewBooking", () => OnNewBookingReceived?.Invoke(ToBooking(booking))));
        connection.On<JsonElement>("BookingUpdated", booking => Raise("BookingUpdated", () => OnBookingUpdated?.Invoke(ToBooking(booking))));
        connection.On<string>("BookingDeleted", uuid => Raise("BookingDeleted", () => OnBookingDeleted?.Invoke(Guid.Parse(uuid))));
        connection.On<JsonElement>("DirectMessage", message => Raise("DirectMessage", () => OnDirectMessageReceived?.Invoke(Read<DirectMessage>(message))));
        connection.On<JsonElement>("ScreenPause", pause => Raise("ScreenPause", () => OnScreenPauseReceived?.Invoke(Read<ScreenPauseEvent>(pause))));
        connection.On<JsonElement>("ApiPause", pause => Raise("ApiPause", () => OnApiPauseReceived?.Invoke(Read<ApiPauseMessage>(pause))));
        connection.On("SimulatorRegistered", () => Raise("SimulatorRegistered", () => OnSimulatorRegistered?.Invoke()));
        connection.On<string>("SimulatorRegistrationRejected", reason =>
            Raise("SimulatorRegistrationRejected", () => OnSimulatorRegistrationRejected?.Invoke(reason)));
        connection.On<JsonElement>("ProjectorAgentRegistered", payload =>
            Raise("ProjectorAgentRegistered", () => OnProjectorAgentRegistered?.Invoke(payload)));
    }

    /// <summary>Runs one subscriber call; a bad payload or a throwing subscriber is logged, not passed to the connection.</summary>
    private void Raise(string message, Action raise)
    {
        try
        {
            raise();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Hub message {Message} could not be handled", message);
        }
    }

    /// <summary>A command's data: a JSON string as string, null as null, anything else as the element.</summary>
    private static object? Payload(JsonElement data) => data.ValueKind switch
    {
        JsonValueKind.String => data.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => data
    };

    private static T Read<T>(JsonElement element)
        => JsonConvert.DeserializeObject<T>(element.ValueKind == JsonValueKind.String ? element.GetString()! : element.GetRawText())!;

    /// <summary>A booking in the API's shape (as BookingService reads it), with UTC times.</summary>
    private static Booking ToBooking(JsonElement element)
    {
        var token = BookingJson.Parse(element.GetRawText());
        var (firstName, fullName, email) = BookingJson.ReadPlayer(token["player"]!);
        return new Booking
        {
            Id = (string?)token["uuid"] ?? string.Empty,
            State = (string?)token["state"] ?? string.Empty,
            StartTime = BookingJson.ParseApiTimestampToUtc((string)token["startTime"]!),
            EndTime = BookingJson.ParseApiTimestampToUtc((string)token["endTime"]!),
            SpaceName = token["spaces"] is JArray spaces && spaces.Count > 0
                ? string.Join(", ", spaces.Select(s => (string?)s["name"] ?? "Unknown"))
                : "N/A",
            FirstName = firstName,
            FullName = fullName,
            Email = email
        };
    }
}
