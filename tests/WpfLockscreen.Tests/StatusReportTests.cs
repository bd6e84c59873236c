/*
 * Tests ScreenStatusService end to end through a Rig, which wires fake SignalR, API and window
 * services and captures every request the fake hub is given. The Rig also hands back queued acks
 * to the hub calls in order. Each test learns that a report has settled by polling the LogSink for
 * the line "(reason): Outcome via Channel", because delivery runs in the background. The startup
 * report is sent before anything else, so a later lock transition carries sequence 2. The last
 * test drives LockStateReporter directly, with a send delegate that blocks sequence 1 until it is
 * cancelled.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using WpfLockscreen.Configuration;
using WpfLockscreen.Models;
using WpfLockscreen.Services;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Tests;

/// <summary>ScreenStatusService delivering lock reports through LockStateReporter.</summary>
public class StatusReportTests
{
    /// <summary>
    /// Owns the service under test and its fakes, and disposes the service when a test ends.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        /// <summary>
        /// Every request passed to SendStatusReportAsync, in send order, so tests can inspect the
        /// last one or count them.
        /// </summary>
        public readonly ConcurrentQueue<ScreenStatusRequest> Sent = new();
        public readonly LogSink<ScreenStatusService> Log = new();
        public readonly Fake<ISignalRService> SignalR;
        public readonly Fake<IApiService> Api;
        public readonly Fake<IWindowManager> Window;
        public readonly ScreenStatusService Service;

        /// <summary>
        /// Each SendStatusReportAsync call dequeues the next ack from acks, and a fresh default
        /// StatusReportAck is used once the queue runs dry. The setup callback can replace any
        /// handler installed here.
        /// </summary>
        public Rig(Action<Rig>? setup = null, params StatusReportAck[] acks)
        {
            var queue = new ConcurrentQueue<StatusReportAck>(acks);
            var (signalR, signalRFake) = Fake<ISignalRService>.Create();
            var (api, apiFake) = Fake<IApiService>.Create();
            var (window, windowFake) = Fake<IWindowManager>.Create();
            (SignalR, Api, Window) = (signalRFake, apiFake, windowFake);
            // Handlers are keyed by accessor name, so the IsConnected property is answered through
            // "get_IsConnected".
            SignalR.On["get_IsConnected"] = _ => true;
            SignalR.On["SendStatusReportAsync"] = a =>
            {
                Sent.Enqueue((ScreenStatusRequest)a[0]!);
                return Task.FromResult(queue.TryDequeue(out var ack) ? ack : new StatusReportAck());
            };
            Window.On["get_IsLocked"] = _ => true;
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["SimulatorId"] = "sim-1", ["FacilityId"] = "fac-1",
            }).Build();
            // Setup runs after the default handlers are set, so its entries overwrite them. It
            // also runs before the service is built, so even the startup report sees the
            // overrides.
            setup?.Invoke(this);
            var configService = new ConfigurationService(config, NullLogger<ConfigurationService>.Instance, api, null!, new AppPaths());
            Service = new ScreenStatusService(api, signalR, configService, Fake<IBookingService>.Create().Object,
                Fake<IProjectorController>.Create().Object, window, Log);
        }

        public void Dispose() => Service.Dispose();
    }

    [Fact]
    public async Task A_lock_transition_is_reported_with_the_session_and_a_newer_sequence()
    {
        using var rig = new Rig();
        // The service reports once on construction with reason "startup", which takes sequence 1.
        // The test waits for that report to settle before causing a transition.
        await Wait.Until(() => rig.Log.Has("(startup): Accepted via SignalR"));

        // Raising the window manager's LockTransitioned event with IsLocked false produces a
        // second report, which is given sequence 2.
        rig.Window.Raise("LockTransitioned", null, new LockTransition(false, "booking started", DateTime.UtcNow));
        await Wait.Until(() => rig.Log.Has("(booking started): Accepted via SignalR"));

        var report = rig.Sent.Last();
        // SimulatorId and FacilityId from the configuration arrive in the report as SpaceId and
        // CourseId.
        Assert.Equal((false, "booking started", "sim-1", "fac-1"), (report.IsLocked, report.Reason, report.SpaceId, report.CourseId));
        Assert.Equal((rig.Service.ReportSessionId, 2L), (report.ReportSessionId, report.ReportSequence));
    }

    [Theory]
    [InlineData(true, null, "Accepted")]
    [InlineData(false, "stale", "Superseded")]
    [InlineData(false, "session_not_owner", "SessionNotOwner")]
    public async Task The_servers_verdict_settles_the_report(bool accepted, string? reason, string outcome)
    {
        // The single ack carries Sequence 1, matching the startup report, and each server verdict
        // maps to its own logged outcome.
        using var rig = new Rig(null, new StatusReportAck { Accepted = accepted, Reason = reason, Sequence = 1 });
        await Wait.Until(() => rig.Log.Has($"(startup): {outcome} via SignalR"));
        // Once the verdict is logged, only the one request has gone out, with no resend.
        Assert.Single(rig.Sent);
    }

    [Fact]
    public async Task A_failed_report_is_retried_at_once_when_the_connection_comes_back()
    {
        // A "db_error" rejection makes the service schedule a delayed retry, which is announced by
        // the "retrying in" log line.
        using var rig = new Rig(null, new StatusReportAck { Accepted = false, Reason = "db_error", Sequence = 1 });
        await Wait.Until(() => rig.Log.Has("retrying in"));

        // A "Connected" status change starts the pending retry at once instead of waiting out the
        // delay.
        rig.SignalR.Raise("OnConnectionStatusChanged", "Connected");
        await Wait.Until(() => rig.Log.Has("(startup): Accepted via SignalR"));
        // The resend on reconnect may add one more copy once the retry is already through.
        Assert.Equal(new long?[] { 1, 1 }, rig.Sent.Take(2).Select(r => r.ReportSequence));
    }

    [Fact]
    public async Task A_report_SignalR_cannot_carry_goes_over_HTTP()
    {
        using var rig = new Rig(r =>
        {
            // The hub send faults, so the report has to take the HTTP path. That path is given an
            // available internet connection and an ack that echoes the request's sequence.
            r.SignalR.On["SendStatusReportAsync"] = _ => Task.FromException<StatusReportAck>(new InvalidOperationException("hub gone"));
            r.Api.On["IsInternetAvailable"] = _ => true;
            r.Api.On["PostStatusReportAsync"] = a => Task.FromResult(new StatusReportAck { Accepted = true, Sequence = ((ScreenStatusRequest)a[0]!).ReportSequence });
        });
        await Wait.Until(() => rig.Log.Has("(startup): Accepted via HTTP"));
    }

    [Fact]
    public async Task A_newer_report_cancels_the_older_one_in_flight_and_an_older_one_is_dropped()
    {
        // Completes once sequence 1 has reached the send delegate, so the newer report is
        // submitted while the older one is still in flight.
        var firstInFlight = new TaskCompletionSource();
        using var reporter = new LockStateReporter(async (report, ct) =>
        {
            if (report.Sequence == 1)
            {
                firstInFlight.SetResult();
                // Blocks until the token is cancelled, which is how a newer Submit takes over.
                await Task.Delay(Timeout.Infinite, ct);
            }

            return new ReportResult(ReportOutcome.Accepted, "test");
        }, NullLogger.Instance);

        var older = reporter.Submit(reporter.Create(reporter.ReserveSequence(), true, false, "lock"));
        await firstInFlight.Task;
        var newer = reporter.Submit(reporter.Create(reporter.ReserveSequence(), false, true, "unlock"));

        // The cancelled older report completes with false. WaitAsync keeps a hang from stalling
        // the test run.
        Assert.False(await older.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(await newer);
        // Sequence 1 is older than the accepted sequence 2, so this report is rejected and Submit
        // returns false.
        Assert.False(await reporter.Submit(reporter.Create(1, true, false, "late")));
    }
}
