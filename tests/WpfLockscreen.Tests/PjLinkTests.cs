/*
 * Exercises PJLinkProjectorController and PjLinkClient over loopback TCP. Most tests use
 * FakeProjector, started on an ephemeral port (0) with an optional password and a power transition
 * time. Two tests use hand-made TcpListener servers, one that answers slowly and one that never
 * answers. Every controller is built fresh through Controller. The assertions read the projector's
 * Power value back after each call: 0 in standby, 1 when on, and 3 while a one-minute transition
 * runs.
 */
using System.Net;
using System.Net.Sockets;
using Brinero.PjLink;
using Brinero.PjLink.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs.Projector;
using WpfLockscreen.Services;

namespace WpfLockscreen.Tests;

/// <summary>The app's projector controller and the PJLink client against the stand-in projector.</summary>
public class PjLinkTests
{
    /// <summary>
    /// Builds a controller from an in-memory configuration under the PJLink: section, with the host
    /// always on loopback. A null password keeps the key with a null value, and the timeout is
    /// passed as a string because configuration values are strings.
    /// </summary>
    private static PJLinkProjectorController Controller(int port, string? password = null, string timeoutSeconds = "3") =>
        new(NullLogger<PJLinkProjectorController>.Instance, new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["PJLink:Host"] = "127.0.0.1",
            ["PJLink:Port"] = port.ToString(),
            ["PJLink:Password"] = password,
            ["PJLink:TimeoutSeconds"] = timeoutSeconds, // "0": 500 ms
        }).Build());

    [Fact]
    public async Task Turn_on_powers_the_projector_on()
    {
        using var projector = FakeProjector.Start(0, transition: TimeSpan.Zero);
        Assert.True(await Controller(projector.Port).TurnOnAsync());
        Assert.Equal(1, projector.Power);
    }

    [Fact]
    public async Task Turn_off_puts_the_projector_in_standby()
    {
        using var projector = FakeProjector.Start(0, transition: TimeSpan.Zero);
        var controller = Controller(projector.Port);
        await controller.TurnOnAsync();
        Assert.True(await controller.TurnOffAsync());
        Assert.Equal(0, projector.Power);
    }

    [Fact]
    public async Task Power_query_reads_the_warm_up_which_counts_as_on_and_refuses_power_commands()
    {
        // A one-minute transition keeps the projector warming up for the rest of the test, so
        // every later read sees the intermediate state rather than On.
        using var projector = FakeProjector.Start(0, transition: TimeSpan.FromMinutes(1));
        Assert.Equal(PjLinkPowerState.Standby, await Controller(projector.Port).GetPowerStateAsync());
        await Controller(projector.Port).TurnOnAsync();

        var fresh = Controller(projector.Port);
        Assert.Equal(PjLinkPowerState.WarmUp, await fresh.GetPowerStateAsync());
        Assert.True(await fresh.IsOnAsync());
        Assert.False(await fresh.TurnOffAsync()); // ERR3 while warming up
        // The projector stays at 3, the warm-up value, because the refused off command changed
        // nothing.
        Assert.Equal(3, projector.Power);
    }

    [Fact]
    public async Task Authenticated_session_sends_the_md5_digest()
    {
        using var projector = FakeProjector.Start(0, "s3cret", TimeSpan.Zero);
        Assert.True(await Controller(projector.Port, "s3cret").TurnOnAsync());
        Assert.Equal(1, projector.Power);
    }

    [Fact]
    public async Task Wrong_password_fails_and_latches_the_breaker()
    {
        using var projector = FakeProjector.Start(0, "s3cret", TimeSpan.Zero);
        // A wrong password makes the controller return false instead of throwing, and the
        // projector stays in standby.
        Assert.False(await Controller(projector.Port, "wrong").TurnOnAsync());
        Assert.Equal(0, projector.Power);

        // A raw client with Negotiate auth exposes the failure kinds. The first send fails
        // authentication and the second already returns CircuitOpen, so one wrong password is
        // enough to latch the breaker.
        using var client = new PjLinkClient(new PjLinkClientOptions { Host = "127.0.0.1", Port = projector.Port, Password = "wrong", AuthMode = PjLinkAuthMode.Negotiate });
        Assert.Equal(PjLinkFailureKind.AuthenticationFailed, (await client.SendAsync(PjLinkCommand.Power(true))).FailureKind);
        Assert.Equal(PjLinkFailureKind.CircuitOpen, (await client.SendAsync(PjLinkCommand.Power(true))).FailureKind);
    }

    [Fact]
    public async Task Callers_queued_for_a_slow_projector_are_not_counted_as_unreachable()
    {
        var slow = new TcpListener(IPAddress.Loopback, 0); // healthy, but takes 400 ms to answer
        slow.Start();
        _ = Task.Run(async () =>
        {
            // Serves one connection at a time: it greets, reads one command, waits 400 ms, then
            // answers power off. Six concurrent callers are therefore answered one after another.
            while (true)
            {
                using var tcp = await slow.AcceptTcpClientAsync();
                var stream = tcp.GetStream();
                await stream.WriteAsync("PJLINK 0\r"u8.ToArray());
                await stream.ReadAsync(new byte[64]);
                await Task.Delay(400);
                await stream.WriteAsync("%1POWR=0\r"u8.ToArray());
            }
        });
        try
        {
            // The last of six queued callers waits about 6 × 400 = 2400 ms, far past the 500 ms
            // connect timeout. Yet every result must succeed and the breaker must stay closed, so
            // time spent queued must not count as unreachability.
            using var client = new PjLinkClient(new PjLinkClientOptions { Host = "127.0.0.1", Port = ((IPEndPoint)slow.LocalEndpoint).Port, ConnectTimeoutMs = 500, CommandTimeoutMs = 1000 });
            var results = await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => client.SendAsync(PjLinkCommand.QueryPower())));
            Assert.All(results, result => Assert.True(result.Success, result.Message));
            Assert.False(client.IsCircuitOpen);
        }
        finally
        {
            // Stopping the listener ends the accept loop, whose pending AcceptTcpClientAsync then
            // throws inside the discarded task.
            slow.Stop();
        }
    }

    [Fact]
    public async Task A_projector_that_never_answers_reads_as_unknown_and_off()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0); // accepts the connection, never greets
        silent.Start();
        try
        {
            var controller = Controller(((IPEndPoint)silent.LocalEndpoint).Port, timeoutSeconds: "0");
            // A null power state means unknown; both TurnOnAsync and IsOnAsync answer false when
            // no greeting arrives.
            Assert.Null(await controller.GetPowerStateAsync());
            Assert.False(await controller.TurnOnAsync());
            Assert.False(await controller.IsOnAsync());
        }
        finally
        {
            silent.Stop();
        }
    }
}
