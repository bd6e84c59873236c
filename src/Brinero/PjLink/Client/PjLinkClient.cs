namespace Brinero.PjLink.Client;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

// One instance talks to exactly one projector and owns its circuit breaker, so
// a projector that is off the network stops costing connect timeouts without
// dragging every other projector on the agent down with it.
//
// Every public operation opens a connection, authenticates, exchanges and
// closes. No session outlives a call - there is no background reader thread, no
// keep-alive loop, and nothing to reconnect. A half-dead socket therefore
// cannot create hidden work, which is the property the whole subsystem is built
// around.
public sealed class PjLinkClient : IDisposable
{
    // One gate per endpoint, shared by every client instance that talks to it.
    // SemaphoreSlim(1,1) admits one session at a time, so there is only ever
    // one session per projector.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> EndpointGates = new(StringComparer.OrdinalIgnoreCase);

    private readonly PjLinkClientOptions _options;
    private readonly ILogger? _logger;
    private readonly SemaphoreSlim _endpointGate;

    private readonly object _breakerLock = new();
    private int _consecutiveFailures;
    // Environment.TickCount64 when the breaker opened; -1 while it is closed.
    private long _breakerOpenedTicks = -1;
    private bool _breakerLatched;
    private string? _latchReason;
    private volatile bool _disposed;
    private int _noAuthMismatchLogged;

    public PjLinkClient(PjLinkClientOptions options, ILogger? logger = null)
    {
        this._options = (options ?? throw new ArgumentNullException(nameof(options))).Clone();
        this._options.Validate();
        this._logger = logger;
        this._endpointGate = EndpointGates.GetOrAdd(this._options.Endpoint, _ => new SemaphoreSlim(1, 1));
    }

    public string Endpoint => this._options.Endpoint;

    public PjLinkClass PjLinkClass => this._options.PjLinkClass;

    public bool IsCircuitOpen
    {
        get
        {
            lock (this._breakerLock)
            {
                return this.IsCircuitOpenLocked(out _);
            }
        }
    }

    // Called when the hub pushes fresh configuration for this projector, which
    // is the cue that a projector known to be bad may now be worth another try.
    // This is the only thing that clears a breaker latched by a rejected
    // password.
    public void ResetCircuit()
    {
        lock (this._breakerLock)
        {
            this._consecutiveFailures = 0;
            this._breakerOpenedTicks = -1;
            this._breakerLatched = false;
            this._latchReason = null;
        }
    }

    public Task<PjLinkCommandResult> SendAsync(PjLinkCommand command, CancellationToken ct = default)
        => this.SendSingleAsync(command, ct);

    private async Task<PjLinkCommandResult> SendSingleAsync(PjLinkCommand command, CancellationToken ct)
    {
        var results = await this.SendAsync(new[] { command }, ct).ConfigureAwait(false);
        return results[0];
    }

    // Sends the commands in order over one authenticated connection and returns
    // one result per command, index-for-index. The connection is closed before
    // this returns.
    public async Task<IReadOnlyList<PjLinkCommandResult>> SendAsync(IReadOnlyList<PjLinkCommand> commands, CancellationToken ct = default)
    {
        if (commands == null || commands.Count == 0)
        {
            return Array.Empty<PjLinkCommandResult>();
        }

        if (this._disposed)
        {
            return FillAll(commands, PjLinkFailureKind.Cancelled, "PJLink client disposed");
        }

        lock (this._breakerLock)
        {
            if (this.IsCircuitOpenLocked(out var reason))
            {
                this._logger?.LogDebug(
                    "PJLink breaker open for {Endpoint} ({Reason}) - not dialling",
                    this._options.Endpoint,
                    reason);
                return FillAll(commands, PjLinkFailureKind.CircuitOpen, reason);
            }
        }

        // A worst-case bound on the whole session. It starts once the endpoint
        // gate is ours, so time spent queued behind another session is not
        // charged to this one as a transport failure.
        var budgetMs = this._options.ConnectTimeoutMs + (commands.Count * this._options.CommandTimeoutMs);

        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Bounded by the budgets of the sessions ahead, so it cannot wait forever.
        var acquired = false;
        try
        {
            await this._endpointGate.WaitAsync(ct).ConfigureAwait(false);
            acquired = true;
            budget.CancelAfter(budgetMs);
            return await this.RunSessionAsync(commands, budget.Token, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return FillAll(commands, PjLinkFailureKind.Cancelled, "cancelled by caller");
        }
        catch (OperationCanceledException)
        {
            this.RecordTransportFailure();
            return FillAll(commands, PjLinkFailureKind.Unreachable, $"PJLink session to {this._options.Endpoint} exceeded its {budgetMs} ms budget");
        }
        finally
        {
            if (acquired)
            {
                this._endpointGate.Release();
            }
        }
    }

    private async Task<IReadOnlyList<PjLinkCommandResult>> RunSessionAsync(
        IReadOnlyList<PjLinkCommand> commands,
        CancellationToken budgetToken,
        CancellationToken callerToken)
    {
        var results = new PjLinkCommandResult[commands.Count];
        var sessionId = Guid.NewGuid().ToString("N").Substring(0, 8);

        using var tcp = new TcpClient { NoDelay = true };

        try
        {
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(budgetToken))
            {
                connectCts.CancelAfter(this._options.ConnectTimeoutMs);
                try
                {
                    await tcp.ConnectAsync(this._options.Host, this._options.Port, connectCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
                {
                    this.RecordTransportFailure();
                    return FillAll(commands, PjLinkFailureKind.Unreachable, $"connect to {this._options.Endpoint} timed out after {this._options.ConnectTimeoutMs} ms");
                }
            }

            using var stream = tcp.GetStream();

            var greeting = PjLinkGreeting.Parse(await this.ReadLineAsync(stream, budgetToken).ConfigureAwait(false));

            // The greeting must be handled in full before byte one of authenticated
            // material is sent.
            if (!this.TryBuildAuthPrefix(sessionId, greeting, out var authPrefix, out var failure))
            {
                if (failure.Kind == PjLinkFailureKind.AuthenticationFailed)
                {
                    this.LatchBreaker(failure.Message!);
                }
                else
                {
                    this.RecordTransportFailure();
                }

                return FillAll(commands, failure.Kind, failure.Message!, failure.Response);
            }

            var sessionBroken = false;
            var sawAuthFailure = false;
            var sawTransportFailure = false;

            for (var i = 0; i < commands.Count; i++)
            {
                if (sessionBroken)
                {
                    results[i] = PjLinkCommandResult.Failed(commands[i], PjLinkFailureKind.Unreachable, "session ended before this command was sent");
                    continue;
                }

                // The digest rides the first command only.
                var prefix = i == 0 ? authPrefix : string.Empty;

                using (var commandCts = CancellationTokenSource.CreateLinkedTokenSource(budgetToken))
                {
                    commandCts.CancelAfter(this._options.CommandTimeoutMs);

                    try
                    {
                        var wire = prefix + commands[i].ToWire() + "\r";
                        var bytes = Encoding.ASCII.GetBytes(wire);
                        await stream.WriteAsync(bytes.AsMemory(), commandCts.Token).ConfigureAwait(false);
                        await stream.FlushAsync(commandCts.Token).ConfigureAwait(false);

                        var raw = await this.ReadLineAsync(stream, commandCts.Token).ConfigureAwait(false);
                        var response = PjLinkResponse.Parse(raw);

                        // An empty reply means the projector went quiet; the
                        // connection is done for.
                        if (response.Kind == PjLinkResponseKind.None)
                        {
                            sessionBroken = true;
                            sawTransportFailure = true;
                            results[i] = PjLinkCommandResult.Failed(commands[i], PjLinkFailureKind.Unreachable, "no reply to " + commands[i].Body + " from " + this._options.Endpoint);
                            continue;
                        }

                        if (response.Kind == PjLinkResponseKind.Malformed)
                        {
                            sessionBroken = true;
                            results[i] = new PjLinkCommandResult(commands[i], response, PjLinkFailureKind.Malformed, "unparsable reply to " + commands[i].Body);
                            continue;
                        }

                        if (response.Kind == PjLinkResponseKind.AuthFailed)
                        {
                            sawAuthFailure = true;
                            sessionBroken = true;
                            results[i] = new PjLinkCommandResult(commands[i], response, PjLinkFailureKind.AuthenticationFailed, this._options.Endpoint + " rejected the PJLink password");
                            continue;
                        }

                        results[i] = new PjLinkCommandResult(commands[i], response, response.ToFailureKind());
                    }
                    catch (OperationCanceledException) when (callerToken.IsCancellationRequested)
                    {
                        for (var j = i; j < commands.Count; j++)
                        {
                            results[j] = PjLinkCommandResult.Failed(commands[j], PjLinkFailureKind.Cancelled, "cancelled by caller");
                        }

                        return results;
                    }
                    catch (OperationCanceledException)
                    {
                        sessionBroken = true;
                        sawTransportFailure = true;
                        results[i] = PjLinkCommandResult.Failed(commands[i], PjLinkFailureKind.Unreachable, $"{commands[i].Body} timed out after {this._options.CommandTimeoutMs} ms");
                    }
                    catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
                    {
                        sessionBroken = true;
                        sawTransportFailure = true;
                        results[i] = PjLinkCommandResult.Failed(commands[i], PjLinkFailureKind.Unreachable, "connection to " + this._options.Endpoint + " failed: " + ex.GetType().Name);
                    }
                }
            }

            if (sawAuthFailure)
            {
                this.LatchBreaker(this._options.Endpoint + " rejected the PJLink password");
            }
            else if (sawTransportFailure)
            {
                this.RecordTransportFailure();
            }
            else
            {
                this.RecordSuccess();
            }

            return results;
        }
        catch (OperationCanceledException) when (callerToken.IsCancellationRequested)
        {
            return FillAll(commands, PjLinkFailureKind.Cancelled, "cancelled by caller");
        }
        catch (OperationCanceledException)
        {
            this.RecordTransportFailure();
            return FillAll(commands, PjLinkFailureKind.Unreachable, "PJLink session to " + this._options.Endpoint + " timed out");
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            this.RecordTransportFailure();
            return FillAll(commands, PjLinkFailureKind.Unreachable, "PJLink session to " + this._options.Endpoint + " failed: " + ex.GetType().Name);
        }
    }

    // Returns false with the failure filled in when the greeting rules out a
    // session. On success authPrefix carries the digest plus its separator, or
    // is empty when no digest is owed.
    private bool TryBuildAuthPrefix(
        string sessionId,
        PjLinkGreeting greeting,
        out string authPrefix,
        out (PjLinkFailureKind Kind, string? Message, PjLinkResponse? Response) failure)
    {
        authPrefix = string.Empty;
        failure = default;

        switch (greeting.Kind)
        {
            case PjLinkGreetingKind.NoAuth:
                if (this._options.AuthMode != PjLinkAuthMode.None &&
                    !string.IsNullOrEmpty(this._options.Password) &&
                    Interlocked.Exchange(ref this._noAuthMismatchLogged, 1) == 0)
                {
                    // Worth saying once: the projector will act on commands with
                    // no password at all, which is a LAN exposure the operator
                    // may not realise they are opting into.
                    this._logger?.LogWarning(
                        "PJLink {Endpoint} greets with authentication disabled, but a password is configured for it ({AuthMode}). The password is unused and the projector accepts commands from any host that can reach it.",
                        this._options.Endpoint,
                        this._options.AuthMode);
                }

                return true;

            case PjLinkGreetingKind.None:
                failure = (PjLinkFailureKind.Unreachable, "no PJLink greeting from " + this._options.Endpoint, null);
                return false;

            case PjLinkGreetingKind.Malformed:
                failure = (PjLinkFailureKind.Malformed, "unexpected greeting from " + this._options.Endpoint + " - is it a PJLink projector?", PjLinkResponse.Parse(greeting.Raw));
                return false;

            case PjLinkGreetingKind.AuthFailed:
                failure = (PjLinkFailureKind.AuthenticationFailed, this._options.Endpoint + " rejected the PJLink password", PjLinkResponse.Parse(greeting.Raw));
                return false;
        }

        // Authenticated greeting from here.
        if (this._options.AuthMode == PjLinkAuthMode.None)
        {
            failure = (PjLinkFailureKind.AuthenticationFailed, this._options.Endpoint + " requires a PJLink password but this projector is configured for no authentication", null);
            return false;
        }

        if (string.IsNullOrEmpty(this._options.Password))
        {
            failure = (PjLinkFailureKind.AuthenticationFailed, this._options.Endpoint + " requires a PJLink password but none was configured for it", null);
            return false;
        }

        var generation = PjLinkAuth.ResolveGeneration(this._options.AuthMode, greeting.Generation);

        // The prefix is an auth artifact, never logged.
        var digest = PjLinkAuth.ComputeDigest(greeting.Seed, this._options.Password, generation);

        if (digest == null)
        {
            failure = (PjLinkFailureKind.AuthenticationFailed, $"could not compute the {generation} PJLink digest (algorithm unavailable - is FIPS mode enabled?)", null);
            return false;
        }

        this._logger?.LogTrace("[{SessionId}] {Endpoint} requested {Generation} authentication", sessionId, this._options.Endpoint, generation);

        authPrefix = digest + " ";
        return true;
    }

    private async Task<string> ReadLineAsync(NetworkStream stream, CancellationToken ct)
    {
        var builder = new StringBuilder();
        var buffer = new byte[1];

        while (builder.Length <= this._options.MaxLineLength)
        {
            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                readCts.CancelAfter(this._options.ReadTimeoutMs);

                int read;
                try
                {
                    read = await stream.ReadAsync(buffer.AsMemory(0, 1), readCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // No terminator arrived in time. Returning the partial read
                    // lets the caller classify it (an empty read becomes
                    // Unreachable) instead of tearing the session down here.
                    return builder.ToString();
                }

                if (read == 0)
                {
                    break;
                }

                var value = buffer[0];
                if (value == 13)
                {
                    return builder.ToString();
                }

                if (value == 10)
                {
                    // Some implementations end a line with CR+LF.
                    continue;
                }

                builder.Append((char)value);
            }
        }

        if (builder.Length > this._options.MaxLineLength)
        {
            return "<oversized PJLink frame from " + this._options.Endpoint + ">";
        }

        return builder.ToString();
    }

    private bool IsCircuitOpenLocked(out string reason)
    {
        if (this._breakerLatched)
        {
            reason = this._latchReason ?? "authentication failed";
            return true;
        }

        if (this._breakerOpenedTicks < 0)
        {
            reason = string.Empty;
            return false;
        }

        var elapsed = Environment.TickCount64 - this._breakerOpenedTicks;
        if (elapsed < this._options.BreakerResetMs)
        {
            reason = $"{this._consecutiveFailures} consecutive failures; retrying in {(this._options.BreakerResetMs - elapsed) / 1000}s";
            return true;
        }

        // Half-opens: let the next command make the trial attempt.
        this._breakerOpenedTicks = -1;
        reason = string.Empty;
        return false;
    }

    private void RecordSuccess()
    {
        lock (this._breakerLock)
        {
            if (this._consecutiveFailures > 0)
            {
                this._logger?.LogInformation("PJLink {Endpoint} recovered after {Failures} consecutive failure(s)", this._options.Endpoint, this._consecutiveFailures);
            }

            this._consecutiveFailures = 0;
            this._breakerOpenedTicks = -1;
        }
    }

    private void RecordTransportFailure()
    {
        lock (this._breakerLock)
        {
            this._consecutiveFailures++;

            if (this._consecutiveFailures < this._options.FailureThreshold || this._breakerOpenedTicks >= 0)
            {
                return;
            }

            this._breakerOpenedTicks = Environment.TickCount64;
            this._logger?.LogWarning(
                "PJLink breaker opened for {Endpoint} after {Failures} consecutive failures - further attempts fail instantly for {ResetMs} ms",
                this._options.Endpoint,
                this._consecutiveFailures,
                this._options.BreakerResetMs);
        }
    }

    private void LatchBreaker(string reason)
    {
        lock (this._breakerLock)
        {
            if (this._breakerLatched)
            {
                return;
            }

            this._breakerLatched = true;
            this._latchReason = reason;
            this._breakerOpenedTicks = Environment.TickCount64;
            this._logger?.LogError(
                "PJLink breaker latched open for {Endpoint}: {Reason}. It stays open until the server pushes fresh configuration for this projector.",
                this._options.Endpoint,
                reason);
        }
    }

    private static PjLinkCommandResult[] FillAll(IReadOnlyList<PjLinkCommand> commands, PjLinkFailureKind kind, string? message, PjLinkResponse? response = null)
    {
        var results = new PjLinkCommandResult[commands.Count];
        for (var i = 0; i < commands.Count; i++)
        {
            results[i] = new PjLinkCommandResult(commands[i], response, kind, message);
        }

        return results;
    }

    public void Dispose()
    {
        if (this._disposed)
        {
            return;
        }

        this._disposed = true;

        // The shared endpoint gate outlives any one client. Disposing it here
        // would fault a session another client instance is in the middle of.
    }
}
