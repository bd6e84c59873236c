/*
 * Keeps one SignalR hub connection open for a screen, sends its status through it, and raises
 * events for acknowledgements, server broadcasts and connection state. StartAsync stores the
 * course and space ids, connects, registers the screen and starts a background loop that checks
 * the connection every 60 seconds. Sends and generic invocations reconnect on demand through the
 * same lock-guarded EnsureConnectedAsync. Registration is repeated after each automatic reconnect
 * and each health recovery, using the stored ids. A separate retry policy type computes a growing
 * delay for each reconnect attempt.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WpfLockscreen.Models;

namespace WpfLockscreen.Services;

/// <summary>
/// Client for SignalR status updates to the booking server.
/// </summary>
public sealed class SignalRStatusClient : IAsyncDisposable
{
    private readonly string _hubUrl;
    private readonly Func<Task<string?>> _accessTokenProvider;
    private readonly ILogger<SignalRStatusClient> _logger;
    private readonly Action<HubConnection>? _configureConnection;
    /// <summary>
    /// Serializes building, starting and disposing the connection. SemaphoreSlim is not reentrant,
    /// so code that holds it must not call EnsureConnectedAsync again.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    private static readonly TimeSpan HealthCheckInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan HealthCheckTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Shared connection; it is set to null after disposal so that the next EnsureConnectedAsync
    /// builds a fresh one.
    /// </summary>
    private HubConnection? _connection;
    /// <summary>
    /// The course and space ids are null until StartAsync runs, and TryRegisterScreenAsync does
    /// nothing while either is null.
    /// </summary>
    private string? _courseId;
    private string? _spaceId;
    private volatile bool _disposed;
    private CancellationTokenSource? _healthCts;
    private Task? _healthLoop;
    /// <summary>
    /// Refreshed on every hub message, successful start and reconnect; the health check treats 120
    /// seconds without a refresh as a possibly dead socket.
    /// </summary>
    private DateTime _lastMessageReceivedAtUtc = DateTime.UtcNow;

    /// <summary>
    /// Fires when server sends StatusAck confirmation (per screen).
    /// </summary>
    public event Action<object>? StatusAck;
    public event Action<object>? ScreenStatusUpdated;

    /// <summary>"Connected" after every (re)connect, "Reconnecting", "Disconnected".</summary>
    public event Action<string>? ConnectionStatusChanged;

    /// <summary>
    /// Indicates whether the SignalR connection is currently active.
    /// </summary>
    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    /// <summary>
    /// Only stores its arguments; nothing connects until StartAsync, SendStatusAsync or InvokeAsync
    /// is called.
    /// </summary>
    public SignalRStatusClient(
        string hubUrl,
        Func<Task<string?>> accessTokenProvider,
        ILogger<SignalRStatusClient> logger,
        Action<HubConnection>? configureConnection = null)
    {
        _hubUrl = hubUrl;
        _accessTokenProvider = accessTokenProvider;
        _logger = logger;
        _configureConnection = configureConnection;
    }

    /// <summary>
    /// Builds a new HubConnection with transport options, reconnect delays, and event handlers.
    /// </summary>
    private HubConnection BuildConnection()
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(_hubUrl, options =>
            {
                // The client calls this provider when it connects, so a token obtained later is
                // picked up by reconnects.
                options.AccessTokenProvider = _accessTokenProvider;
            })
            .WithAutomaticReconnect(new[]
            {
                TimeSpan.Zero,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(30)
            })
            // Enums travel as strings on this hub (ProjectorProtocol).
            .AddJsonProtocol(options => options.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()))
            .ConfigureLogging(logging => logging.SetMinimumLevel(LogLevel.Information))
            .Build();

        // Configure connection options to match server KeepAliveInterval
        connection.ServerTimeout = TimeSpan.FromSeconds(90); // 3x KeepAliveInterval (30s)
        connection.KeepAliveInterval = TimeSpan.FromSeconds(30); // Match server KeepAliveInterval

        // Register StatusAck handler
        connection.On<object>("StatusAck", ack =>
        {
            _lastMessageReceivedAtUtc = DateTime.UtcNow;
            _logger.LogDebug("Received StatusAck from server");
            StatusAck?.Invoke(ack);
        });

        // Register ScreenStatusUpdated handler for server-to-client messages
        connection.On<object>("ScreenStatusUpdated", payload =>
        {
            _lastMessageReceivedAtUtc = DateTime.UtcNow;
            _logger.LogDebug("Received ScreenStatusUpdated broadcast from server");
            ScreenStatusUpdated?.Invoke(payload);
        });

        // Handle reconnecting
        connection.Reconnecting += exception =>
        {
            _logger.LogWarning("SignalR reconnecting: {Message}", exception?.Message);
            ConnectionStatusChanged?.Invoke("Reconnecting");
            return Task.CompletedTask;
        };

        // Handle reconnected
        connection.Reconnected += async connectionId =>
        {
            _logger.LogInformation("SignalR reconnected. ConnectionId: {ConnectionId}", connectionId);
            // Counts the reconnect as activity so the health check does not immediately probe a
            // fresh connection.
            _lastMessageReceivedAtUtc = DateTime.UtcNow;

            // Re-register screen after reconnection
            await TryRegisterScreenAsync(CancellationToken.None);
            ConnectionStatusChanged?.Invoke("Connected");
        };

        // Handle closed
        connection.Closed += exception =>
        {
            _logger.LogWarning("SignalR connection closed: {Message}", exception?.Message);
            ConnectionStatusChanged?.Invoke("Disconnected");
            return Task.CompletedTask;
        };

        // Runs after the built-in handlers, so the caller can add its own handlers or settings to
        // each new connection.
        _configureConnection?.Invoke(connection);
        return connection;
    }

    public async Task StartAsync(string courseId, string spaceId, CancellationToken ct = default)
    {
        _courseId = courseId;
        _spaceId = spaceId;

        // A failed connect throws here, so neither registration nor the health loop starts in that
        // case.
        await EnsureConnectedAsync(ct);
        await TryRegisterScreenAsync(ct);
        // Calling StartAsync again updates the ids and registers again, but does not start a
        // second loop.
        StartHealthLoop();
    }

    /// <summary>
    /// Calls the SignalR hub method to send the screen status.
    /// </summary>
    public async Task SendStatusAsync(ScreenStatusRequest statusRequest, CancellationToken ct = default)
    {
        try
        {
            await EnsureConnectedAsync(ct);

            _logger.LogDebug(
                "Sending status update for space: {SpaceId}",
                statusRequest.SpaceId);

            // Call the hub's UpdateStatus method
            await _connection!.InvokeAsync("UpdateStatus", statusRequest, ct);

            _logger.LogDebug("Status update sent successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send status update via SignalR");
            // Rethrown after logging so that callers still see the failure.
            throw;
        }
    }

    /// <summary>
    /// Invokes a hub method on the (re)established connection and returns its result; throws on failure.
    /// </summary>
    public async Task<T> InvokeAsync<T>(string method, object?[] args, CancellationToken ct = default)
    {
        await EnsureConnectedAsync(ct);
        // Unlike SendStatusAsync, nothing is logged here; errors from connecting or from the hub
        // go straight to the caller.
        return await _connection!.InvokeCoreAsync<T>(method, args, ct);
    }

    private async Task EnsureConnectedAsync(CancellationToken ct)
    {
        // Fast path - no locks needed for read-only check
        if (_connection?.State == HubConnectionState.Connected)
            return;

        var started = false;
        // The wait honours ct; if it is cancelled, the lock is not taken and the finally below is
        // not reached.
        await _connectionLock.WaitAsync(ct);
        try
        {
            // Double-check after acquiring lock
            if (_connection?.State == HubConnectionState.Connected)
                return;

            // If connection is in a transitional state, wait briefly instead of rebuilding
            if (_connection?.State is HubConnectionState.Connecting or HubConnectionState.Reconnecting)
            {
                _logger.LogDebug("Connection in progress (state: {State}), waiting briefly", _connection.State);
                // If the state is still not Connected after 2 seconds, the code falls through and
                // the rebuild branch below replaces the connection.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                if (_connection.State == HubConnectionState.Connected)
                    return;
            }

            // Build or rebuild connection
            if (_connection == null)
            {
                _connection = BuildConnection();
            }
            else if (_connection.State != HubConnectionState.Disconnected)
            {
                // Connection is neither connected nor disconnected; rebuild it fresh
                _logger.LogWarning("Rebuilding SignalR connection from state: {State}", _connection.State);
                // A connection that is not Disconnected cannot be restarted, so it is disposed and
                // replaced. A Disconnected one is reused and simply started again.
                await SafeDisposeConnectionAsync();
                _connection = BuildConnection();
            }

            // Start connection
            _logger.LogInformation("Starting SignalR connection to {HubUrl}", _hubUrl);
            await _connection.StartAsync(ct);
            _logger.LogInformation("SignalR connected successfully");
            _lastMessageReceivedAtUtc = DateTime.UtcNow;
            started = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to establish SignalR connection");
            throw;
        }
        finally
        {
            _connectionLock.Release();
        }

        // The event is raised after the lock is released, so a handler never runs while the
        // semaphore is held.
        if (started)
            ConnectionStatusChanged?.Invoke("Connected");
    }

    private async Task TryRegisterScreenAsync(CancellationToken ct)
    {
        // Registration needs the stored ids and a live connection; otherwise it silently returns.
        if (_courseId is null || _spaceId is null || _connection?.State != HubConnectionState.Connected)
            return;

        try
        {
            _logger.LogDebug("Registering screen: {CourseId}/{SpaceId}", _courseId, _spaceId);
            await _connection.InvokeAsync("RegisterScreen", _courseId, _spaceId, ct);
            _logger.LogInformation("Screen registered: {CourseId}/{SpaceId}", _courseId, _spaceId);
        }
        catch (Exception ex)
        {
            // Log but don't throw - connection may succeed later via reconnect handler
            _logger.LogError(ex, "Failed to register screen");
        }
    }

    private void StartHealthLoop()
    {
        // _healthLoop is set only once, so the loop starts at most once per instance.
        if (_healthLoop != null)
            return;

        _healthCts = new CancellationTokenSource();
        _healthLoop = Task.Run(() => HealthLoopAsync(_healthCts.Token));
    }

    private async Task HealthLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(HealthCheckInterval);
        try
        {
            // WaitForNextTickAsync throws OperationCanceledException once the token is cancelled,
            // which ends the loop through the catch below.
            while (await timer.WaitForNextTickAsync(ct))
            {
                await CheckConnectionHealthAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on shutdown
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Health loop terminated unexpectedly");
        }
    }

    private async Task CheckConnectionHealthAsync(CancellationToken ct)
    {
        // Not connected - try to reconnect
        if (_connection is null || _connection.State != HubConnectionState.Connected)
        {
            _logger.LogDebug("Health check: Connection not in Connected state. Triggering reconnect.");
            // Covers both a missing connection and one left Disconnected after the automatic
            // reconnect delays (0, 2, 10 and 30 seconds) are used up.
            await RecoverAsync(ct);
            return;
        }

        // Connected but no recent activity - check for silent socket death
        var timeSinceLastMessage = DateTime.UtcNow - _lastMessageReceivedAtUtc;
        // For example, a message received 90 seconds ago is under 120 seconds, so no probe is
        // made.
        if (timeSinceLastMessage < HealthCheckInterval * 2)
            return; // Recent activity, connection is healthy

        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Bounds the probe to 10 seconds in addition to shutdown cancellation.
            timeoutCts.CancelAfter(HealthCheckTimeout);

            await EnsureConnectedAsync(timeoutCts.Token);
            await TryRegisterScreenAsync(timeoutCts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Health ping failed (can be expected in WebAssembly). Recreating connection.");

            // The connection is dropped, so the next tick finds it null and RecoverAsync builds a
            // new one.
            await SafeDisposeConnectionAsync();
        }
    }

    private async Task RecoverAsync(CancellationToken ct)
    {
        try
        {
            await EnsureConnectedAsync(ct);
            await TryRegisterScreenAsync(ct);
        }
        catch (Exception ex)
        {
            // Errors are swallowed so that the health loop keeps running; the next tick, 60
            // seconds later, tries again.
            _logger.LogError(ex, "Recovery attempt failed; will retry on next health tick");
        }
    }

    private async Task SafeDisposeConnectionAsync()
    {
        if (_connection == null) return;

        try
        {
            await _connection.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing SignalR connection");
        }
        finally
        {
            // Cleared even when disposal throws, so a broken connection is never reused.
            _connection = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls return at once, so the token source and semaphore are disposed only once.
        if (_disposed)
            return;

        _disposed = true;
        _logger.LogDebug("Disposing SignalR status client");

        // Stop health loop
        if (_healthCts != null)
        {
            _healthCts.Cancel();

            if (_healthLoop is not null)
            {
                try
                {
                    // Awaited before the connection is touched, so the loop cannot start a
                    // reconnect during or after disposal.
                    await _healthLoop;
                }
                catch (OperationCanceledException)
                {
                    // Expected during normal disposal flow.
                }
            }

            _healthCts.Dispose();
        }

        // Dispose connection
        await _connectionLock.WaitAsync();
        try
        {
            await SafeDisposeConnectionAsync();
        }
        finally
        {
            _connectionLock.Release();
            _connectionLock.Dispose();
        }
    }
}

/// <summary>
/// SignalR retry policy that logs each reconnect attempt and backoff strategy.
/// </summary>
internal class SignalRRetryPolicy(ILogger logger) : IRetryPolicy
{
    private readonly ILogger _logger = logger;
    private readonly TimeSpan[] _retryDelays =
    [
        TimeSpan.Zero,              // Attempt 1: Immediate
        TimeSpan.FromSeconds(2),    // Attempt 2: After 2s
        TimeSpan.FromSeconds(5),    // Attempt 3: After 5s
        TimeSpan.FromSeconds(10),   // Attempt 4: After 10s
        TimeSpan.FromSeconds(30),   // Attempt 5: After 30s
        TimeSpan.FromSeconds(60),   // Attempt 6+: After 60s
        TimeSpan.FromMinutes(2),    // Continuing with longer intervals
        TimeSpan.FromMinutes(5)     // Max interval for persistent connections
    ];

    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        // PreviousRetryCount indexes the table. For example, 0 gives an immediate retry and 3
        // gives 10 seconds, and any count of 8 or more gives 5 minutes. Because the method never
        // returns null, retries never stop.
        var delay = retryContext.PreviousRetryCount < _retryDelays.Length
            ? _retryDelays[retryContext.PreviousRetryCount]
            : TimeSpan.FromMinutes(5); // Max 5 minutes between retries for WPF app

        // The attempt is logged one-based; for example, PreviousRetryCount 2 is logged as attempt
        // 3 with a delay of 5 seconds.
        _logger.LogInformation(
            "[SIGNALR] Retry attempt {Attempt} scheduled in {Delay}s",
            retryContext.PreviousRetryCount + 1,
            delay.TotalSeconds);

        return delay;
    }
}
