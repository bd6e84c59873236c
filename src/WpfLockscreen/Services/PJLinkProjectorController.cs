namespace WpfLockscreen.Services;

using System.Threading;
using System.Threading.Tasks;
using Brinero.PjLink;
using Brinero.PjLink.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using WpfLockscreen.Services.Interfaces;

/// <summary>
/// PJLink-based projector controller implementation using PJLink Class 1 or Class 2.
/// Implements operation timeouts, power state polling, and comprehensive error handling.
/// </summary>
/// <remarks>
/// <para><b>PJLink Architecture:</b></para>
/// <para>
/// This controller uses the shared <c>Brinero.PjLink</c> library for communication
/// with projectors.
/// </para>
/// <para>
/// A single client instance is reused across operations. The client is recreated only
/// when connection settings change.
/// </para>
/// <para><b>State Polling:</b></para>
/// <para>
/// PJLink state can change without notification (user presses remote, projector auto-off).
/// Cached power states expire after a configurable age, after which the projector is queried again.
/// </para>
/// <para><b>Timeout Protection:</b></para>
/// <para>
/// Every operation runs under a linked cancellation budget (<c>PJLink:MaxOperationSeconds</c>)
/// in addition to the caller's token, so an operation that blows its budget yields a
/// fallback result instead of a cancelled task bubbling into the app.
/// </para>
/// </remarks>
public class PJLinkProjectorController : IProjectorController, System.IDisposable
{
    /// <summary>Placeholder host shipped with the app - treated as "not configured".</summary>
    private const string DefaultHost = "192.168.0.100";

    /// <summary>Default PJLink Class 1 password.</summary>
    private const string DefaultPassword = "admin";

    private readonly ILogger<PJLinkProjectorController> _logger;
    private readonly IConfiguration _configuration;

    /// <summary>Serializes operations.</summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private readonly object _clientLock = new();
    private readonly object _stateLock = new();

    /// <summary>Long-lived client; recreated only when settings change.</summary>
    private PjLinkClient? _client;
    private string? _clientSignature;

    // --- bounded last-known-state cache ------------------------------------

    /// <summary>Last observed power state; valid while <see cref="_lastStateUpdateTicks"/> is set.</summary>
    private PjLinkPowerState _lastPowerState = PjLinkPowerState.Standby;

    /// <summary>Tick timestamp of the cached state, or -1 when empty.</summary>
    private long _lastStateUpdateTicks = -1;

    /// <summary>Set once the "no real host configured" warning has been emitted.</summary>
    private int _defaultConfigWarned;
    private bool _disposed;

    public PJLinkProjectorController(
        ILogger<PJLinkProjectorController> logger,
        IConfiguration configuration)
    {
        this._logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        this._configuration = configuration ?? throw new System.ArgumentNullException(nameof(configuration));

        this._logger.LogInformation(
            "PJLink controller initialized - {Host}:{Port} (Enabled: {Enabled}, Connect timeout: {ConnectMs}ms)",
            this.Host,
            this.Port,
            this.IsEnabled,
            this.ConnectTimeoutMs);
    }

    private string Host => this._configuration["PJLink:Host"] ?? DefaultHost;

    private int Port => this.GetInt("PJLink:Port", 4352);

    private string? Password => this._configuration["PJLink:Password"];

    /// <summary>
    /// Connect timeout. Defaults to 2s so an unreachable/wrong address fails fast.
    /// </summary>
    private int ConnectTimeoutMs => System.Math.Max(250, this.GetInt("PJLink:ConnectTimeoutMs", 2000));

    private int TimeoutMs => System.Math.Max(500, this.GetInt("PJLink:TimeoutSeconds", 3) * 1000);

    /// <summary>
    /// How old a cached power state must be before power state reads re-query the projector
    /// instead of trusting it.
    /// </summary>
    private int StatusStaleSeconds => System.Math.Max(5, this.GetInt("PJLink:StatusStaleSeconds", 180));

    /// <summary>Hard cap on any single controller operation, so a dead projector can never pin a lock-screen flow.</summary>
    private int MaxOperationSeconds => System.Math.Max(5, this.GetInt("PJLink:MaxOperationSeconds", 30));

    /// <summary>PJLink is considered configured once a real host is set.</summary>
    private bool IsEnabled => !string.Equals(this.Host, DefaultHost, System.StringComparison.OrdinalIgnoreCase);

    private PjLinkClass Class => this.GetInt("PJLink:Class", 1) == 2 ? PjLinkClass.Class2 : PjLinkClass.Class1;

    private int GetInt(string key, int fallback)
        => int.TryParse(this._configuration[key], out var value) ? value : fallback;

    /// <summary>
    /// Returns the shared client, recreating it only when connection settings change.
    /// All callers hold <see cref="_operationLock"/>, so commands never run concurrently.
    /// </summary>
    private PjLinkClient GetClient()
    {
        var host = this.Host;
        var port = this.Port;
        var password = this.Password;
        var connectTimeoutMs = this.ConnectTimeoutMs;
        var readTimeoutMs = this.TimeoutMs;
        var pjLinkClass = this.Class;

        // Password is fingerprinted, never logged.
        var signature = string.Join(
            '|',
            host,
            port.ToString(),
            password is null ? "-" : password.Length.ToString(),
            password is null ? "-" : password.GetHashCode().ToString(),
            connectTimeoutMs.ToString(),
            readTimeoutMs.ToString(),
            ((int)pjLinkClass).ToString());

        lock (this._clientLock)
        {
            if (this._client is not null && this._clientSignature == signature)
            {
                return this._client;
            }

            this._client?.Dispose();
            this._client = new PjLinkClient(
                new PjLinkClientOptions
                {
                    Host = host,
                    Port = port,
                    Password = password,
                    AuthMode = PjLinkAuthMode.Negotiate,
                    PjLinkClass = pjLinkClass,
                    ConnectTimeoutMs = connectTimeoutMs,
                    ReadTimeoutMs = readTimeoutMs,
                    CommandTimeoutMs = readTimeoutMs,
                },
                this._logger);
            this._clientSignature = signature;
            return this._client;
        }
    }

    /// <summary>
    /// Turns the projector on.
    /// </summary>
    /// <remarks>
    /// Issues POWR=1, then reads the confirmed state (POWR?).
    /// </remarks>
    public System.Threading.Tasks.Task<bool> TurnOnAsync(CancellationToken ct = default)
    {
        if (!this.IsEnabled)
        {
            this.WarnIfUnconfigured();
            this._logger.LogDebug("PJLink disabled - simulating successful turn ON");
            this.SetCachedState(PjLinkPowerState.On);
            return System.Threading.Tasks.Task.FromResult(true);
        }

        return this.RunLockedAsync("Turn ON", this.TurnOnCoreAsync, timeoutResult: false, ct);
    }

    /// <summary>
    /// Turns the projector off.
    /// </summary>
    /// <remarks>
    /// Issues POWR=0, then reads the confirmed state (POWR?).
    /// </remarks>
    public System.Threading.Tasks.Task<bool> TurnOffAsync(CancellationToken ct = default)
    {
        if (!this.IsEnabled)
        {
            this.WarnIfUnconfigured();
            this._logger.LogDebug("PJLink disabled - simulating successful turn OFF");
            this.SetCachedState(PjLinkPowerState.Standby);
            return System.Threading.Tasks.Task.FromResult(true);
        }

        return this.RunLockedAsync("Turn OFF", this.TurnOffCoreAsync, timeoutResult: false, ct);
    }

    /// <summary>
    /// Returns whether the projector is currently on.
    /// </summary>
    /// <remarks>
    /// Uses the cached state while it is fresh, otherwise queries the projector.
    /// </remarks>
    public async System.Threading.Tasks.Task<bool> IsOnAsync(CancellationToken ct = default)
    {
        if (!this.IsEnabled)
        {
            // No real projector configured - trust the cached state rather than reporting
            // placeholder-host config errors into the UI on every poll.
            this.WarnIfUnconfigured();
            var cached = this.LastKnownState;
            this._logger.LogDebug("PJLink disabled - using cached state: {State}", cached ? "ON" : "OFF");
            return cached;
        }

        return await this.RunLockedAsync("Status query", this.IsOnCoreAsync, timeoutResult: this.LastKnownState, ct);
    }

    /// <summary>
    /// Reads the projector's confirmed power state, with the bounded cache to avoid a
    /// wire query on every call.
    /// </summary>
    /// <returns>The confirmed PJLink power state, or <c>null</c> if it could not be read.</returns>
    public System.Threading.Tasks.Task<PjLinkPowerState?> GetPowerStateAsync(CancellationToken ct = default)
    {
        if (!this.IsEnabled)
        {
            this.WarnIfUnconfigured();
            lock (this._stateLock)
            {
                return System.Threading.Tasks.Task.FromResult(this._lastStateUpdateTicks < 0 ? (PjLinkPowerState?)null : this._lastPowerState);
            }
        }

        return this.RunLockedAsync("Power state query", this.PowerStateCoreAsync, timeoutResult: null, ct);
    }

    private async System.Threading.Tasks.Task<PjLinkPowerState?> PowerStateCoreAsync(CancellationToken ct)
    {
        var maxAge = System.TimeSpan.FromSeconds(this.StatusStaleSeconds);
        if (this.TryGetCachedPowerState(maxAge, out var cachedState, out var age))
        {
            this._logger.LogDebug(
                "Using cached projector state: {State} (read {Age} ago)",
                cachedState,
                age);
            return cachedState;
        }

        var queried = await this.QueryPowerStateAsync(ct);
        if (queried is not null)
        {
            this.SetCachedState(queried.Value);
            return queried.Value;
        }

        this._logger.LogDebug(
            "Power state could not be read from {Endpoint} - reporting unknown",
            $"{this.Host}:{this.Port}");
        return null;
    }

    /// <summary>
    /// Runs a controller operation under the shared operation lock with the operation budget.
    /// Caller cancellation propagates; a blown budget or an unexpected failure returns
    /// <paramref name="timeoutResult"/> instead of throwing.
    /// </summary>
    private async System.Threading.Tasks.Task<T> RunLockedAsync<T>(
        string operation,
        System.Func<CancellationToken, System.Threading.Tasks.Task<T>> body,
        T timeoutResult,
        CancellationToken ct)
    {
        this.WarnIfUnconfigured();

        using var budget = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(System.TimeSpan.FromSeconds(this.MaxOperationSeconds));

        var acquired = false;
        try
        {
            await this._operationLock.WaitAsync(budget.Token);
            acquired = true;

            return await body(budget.Token);
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
        {
            this._logger.LogDebug("{Operation} cancelled by caller", operation);
            throw;
        }
        catch (System.OperationCanceledException)
        {
            this._logger.LogWarning(
                "{Operation} exceeded the {Budget}s PJLink budget",
                operation,
                this.MaxOperationSeconds);
            return timeoutResult;
        }
        catch (System.Exception ex)
        {
            // Callers must never see a task exception for a flaky projector.
            this._logger.LogError(ex, "{Operation} failed unexpectedly", operation);
            return timeoutResult;
        }
        finally
        {
            if (acquired)
            {
                this._operationLock.Release();
            }
        }
    }

    private System.Threading.Tasks.Task<bool> TurnOnCoreAsync(CancellationToken ct)
        => this.SetPowerCoreAsync(turnOn: true, ct);

    private System.Threading.Tasks.Task<bool> TurnOffCoreAsync(CancellationToken ct)
        => this.SetPowerCoreAsync(turnOn: false, ct);

    private async System.Threading.Tasks.Task<bool> SetPowerCoreAsync(bool turnOn, CancellationToken ct)
    {
        var label = turnOn ? "ON" : "OFF";
        this._logger.LogInformation("Turning projector {Label}", label);

        // The prior state is now known-wrong regardless of what the command returns.
        this.InvalidateCachedState();

        var client = this.GetClient();
        var results = await client.SendAsync(
            new[]
            {
                PjLinkCommand.Power(turnOn, client.PjLinkClass),
                PjLinkCommand.QueryPower(client.PjLinkClass),
            },
            ct);

        var powerResult = results[0];
        if (!powerResult.Success)
        {
            this.LogFailure(powerResult, $"turn {label}");
            return false;
        }

        if (results[1].TryGetPowerState(out var confirmedState))
        {
            this.SetCachedState(confirmedState);
            this._logger.LogInformation("Projector accepted turn {Label}; observed {State}", label, confirmedState);
        }
        else
        {
            // Command was accepted but state confirmation failed; assume the transition has started.
            this.SetCachedState(turnOn ? PjLinkPowerState.WarmUp : PjLinkPowerState.Cooling);
            this._logger.LogInformation("Projector accepted turn {Label}; state unconfirmed", label);
        }

        return true;
    }

    private async System.Threading.Tasks.Task<bool> IsOnCoreAsync(CancellationToken ct)
    {
        var maxAge = System.TimeSpan.FromMinutes(System.Math.Max(0, this.GetInt("PJLink:StateCacheMinutes", 1)));
        if (this.TryGetCachedPowerState(maxAge, out var cachedState, out var cacheAge))
        {
            this._logger.LogDebug(
                "Using cached projector state: {State} (updated {TimeAgo} ago)",
                cachedState,
                cacheAge);
            return IsPoweredOn(cachedState);
        }

        var queried = await this.QueryPowerStateAsync(ct);
        if (queried is not null)
        {
            this.SetCachedState(queried.Value);
            this._logger.LogInformation("Projector status confirmed via query: {State}", queried.Value);
            return IsPoweredOn(queried.Value);
        }

        if (this.HasCachedState)
        {
            // Last resort: return the last known state (might be stale but better than nothing)
            var fallbackState = this.LastKnownState;
            this._logger.LogDebug(
                "Status query failed - using expired cached state: {State}",
                fallbackState ? "ON" : "OFF");
            return fallbackState;
        }

        this._logger.LogDebug("Status query failed and no cached state available - assuming projector is OFF");
        return false; // Safe default: assume OFF
    }

    /// <summary>Queries POWR? once. Returns <c>null</c> on any failure.</summary>
    private async System.Threading.Tasks.Task<PjLinkPowerState?> QueryPowerStateAsync(CancellationToken ct)
    {
        var client = this.GetClient();
        var result = await client.SendAsync(PjLinkCommand.QueryPower(client.PjLinkClass), ct);

        if (result.TryGetPowerState(out var state))
        {
            return state;
        }

        this.LogFailure(result, "power status query");
        return null;
    }

    private static bool IsPoweredOn(PjLinkPowerState state)
        => state is PjLinkPowerState.On or PjLinkPowerState.WarmUp;

    /// <summary>Maps a failed command result to actionable operator-facing logging.</summary>
    private void LogFailure(PjLinkCommandResult result, string operation)
    {
        switch (result.FailureKind)
        {
            case PjLinkFailureKind.AuthenticationFailed:
                this._logger.LogError(
                    "PJLink authentication rejected by {Host}:{Port} during {Operation} - check the 'PJLink:Password' setting",
                    this.Host,
                    this.Port,
                    operation);
                break;

            case PjLinkFailureKind.Rejected:
            case PjLinkFailureKind.ProjectorBusy:
            case PjLinkFailureKind.ProjectorError:
                this._logger.LogError(
                    "Projector refused the {Operation}: {ErrorCode} ({Meaning})",
                    operation,
                    result.ErrorCode,
                    DescribeError(result.ErrorCode));
                break;

            case PjLinkFailureKind.CircuitOpen:
                this._logger.LogWarning(
                    "Skipped the {Operation}: the PJLink circuit breaker for {Host}:{Port} is open ({Message})",
                    operation,
                    this.Host,
                    this.Port,
                    result.Message);
                break;

            case PjLinkFailureKind.Unreachable:
                this._logger.LogWarning(
                    "No response from the projector at {Host}:{Port} during {Operation} ({Message})",
                    this.Host,
                    this.Port,
                    operation,
                    result.Message);
                break;

            default:
                this._logger.LogWarning(
                    "Unexpected projector response during {Operation}: '{Response}'",
                    operation,
                    result.Response?.Raw);
                break;
        }
    }

    private static string DescribeError(string? errorCode) => errorCode switch
    {
        "ERR1" => "undefined command",
        "ERR2" => "parameter out of range",
        "ERR3" => "unavailable time - the projector is warming up or cooling down",
        "ERR4" => "projector/display failure",
        "ERRA" => "authentication error",
        _ => "unknown error",
    };

    /// <summary>Warns (once) when control is attempted against the shipped placeholder host/password.</summary>
    private void WarnIfUnconfigured()
    {
        if (!string.Equals(this.Host, DefaultHost, System.StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(this.Password, DefaultPassword, System.StringComparison.Ordinal))
        {
            return;
        }

        if (System.Threading.Interlocked.Exchange(ref this._defaultConfigWarned, 1) != 0)
        {
            return;
        }

        this._logger.LogWarning(
            "PJLink is still using the shipped placeholder host ({Host}) and password - projector control will not work until 'PJLink:Host'/'PJLink:Password' are set for this site (see DOCS/PJLINK_SETUP.md)",
            DefaultHost);
    }

    /// <summary>
    /// Gets the last known projector state on/off status (read operation).
    /// Treats warming-up as on.
    /// </summary>
    private bool LastKnownState
    {
        get
        {
            lock (this._stateLock)
            {
                return IsPoweredOn(this._lastPowerState);
            }
        }
    }

    /// <summary>Whether a cached state exists (stale or not).</summary>
    private bool HasCachedState
    {
        get
        {
            lock (this._stateLock)
            {
                return this._lastStateUpdateTicks >= 0;
            }
        }
    }

    private void SetCachedState(bool isOn) => this.SetCachedState(isOn ? PjLinkPowerState.On : PjLinkPowerState.Standby);

    private void SetCachedState(PjLinkPowerState state)
    {
        lock (this._stateLock)
        {
            this._lastPowerState = state;
            this._lastStateUpdateTicks = System.Environment.TickCount64;
        }
    }

    /// <summary>Forces the next status read to re-query instead of trusting the cache.</summary>
    private void InvalidateCachedState()
    {
        lock (this._stateLock)
        {
            this._lastStateUpdateTicks = -1;
        }
    }

    private bool TryGetCachedPowerState(System.TimeSpan maxAge, out PjLinkPowerState state, out System.TimeSpan age)
    {
        lock (this._stateLock)
        {
            state = this._lastPowerState;
            if (this._lastStateUpdateTicks < 0)
            {
                age = System.TimeSpan.Zero;
                return false;
            }

            age = System.TimeSpan.FromMilliseconds(System.Environment.TickCount64 - this._lastStateUpdateTicks);
            return age < maxAge;
        }
    }

    /// <summary>
    /// Disposes the PJLink client and releases TCP resources.
    /// </summary>
    public void Dispose()
    {
        if (this._disposed)
        {
            return;
        }

        this._disposed = true;
        lock (this._clientLock)
        {
            this._client?.Dispose();
            this._client = null;
        }

        this._logger.LogDebug("PJLink controller disposed");
    }
}
