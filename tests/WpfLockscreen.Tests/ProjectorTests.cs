/*
 * Wires the projector classes together against FakeProjector: PJLinkProjectorController,
 * ProjectorStateResolver over a real BookingService, ProjectorAutomationService with a transition
 * journal, and ProjectorAgentService with a registration store. Bay builds one such set in its own
 * temporary directory. ConnectedBay adds a TestBackend, a real SignalRService and a started agent,
 * then waits until the backend's configuration has switched automation to Enabled. Tests either
 * post commands to the backend and read the hub messages it records, or drive the automation
 * directly with lock changes and bookings. Sharing the bookings.json collection makes xUnit run
 * these tests one after another with the other classes in it.
 */
using System.Reflection;
using System.Text.Json;
using Brinero.PjLink;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Stubs.Projector;
using WpfLockscreen.Services;
using WpfLockscreen.Services.Interfaces;
using WpfLockscreen.Services.Projector;
using WpfLockscreen.Services.Projector.Local;

namespace WpfLockscreen.Tests;

/// <summary>The projector classes as the start joins them, against the stand-in projector (and the
/// stand-in backend with the real SignalRService for the agent). BookingService keeps bookings.json.</summary>
[Collection("bookings.json")]
public class ProjectorTests
{
    private const string ProjectorId = "8fbab21e-d960-4850-8d2f-dbcc1e12ea3b"; // the seed's

    /// <summary>One bay's projector classes: the automation, its resolver over the real BookingService, the controller on PJLink:*.</summary>
    private sealed class Bay : IDisposable
    {
        /// <summary>
        /// A fresh directory per bay keeps the journal and registration files of other bays and
        /// earlier runs apart; Dispose deletes it recursively.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "projector-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Not readonly: one test replaces it with a new FakeProjector listening on the same port.
        /// </summary>
        public FakeProjector Projector;
        public readonly IConfiguration Config;
        /// <summary>
        /// Set only by LocalAsync, whose tests change the fake's handlers later; null for every
        /// other bay.
        /// </summary>
        public Fake<IApiService>? Api;
        public readonly BookingService Bookings;
        public readonly ProjectorAutomationService Automation;

        /// <summary>
        /// config turns the key/value pairs into configuration, so a bay can run on plain memory
        /// settings or on the backend's configuration plus these keys. floorSeconds feeds
        /// PJLink:MinStateChangeSeconds, the least time between two lamp changes, and defaults to 0
        /// so that no test is held back by it.
        /// </summary>
        public Bay(IApiService api, ISignalRService hub, Func<(string, string?)[], IConfiguration> config, string? password = null, string floorSeconds = "0")
        {
            Projector = FakeProjector.Start(0, password, TimeSpan.Zero);
            Config = config([("PJLink:Host", "127.0.0.1"), ("PJLink:Port", Projector.Port.ToString()), ("PJLink:Password", password),
                ("PJLink:MinStateChangeSeconds", floorSeconds)]);
            // One settings instance is shared by the resolver and the automation, so both read the
            // same PJLink values.
            var settings = new ProjectorControlSettings(Config);
            Bookings = new BookingService(NullLogger<BookingService>.Instance, api, new DataService(NullLogger<DataService>.Instance), hub);
            Automation = new ProjectorAutomationService(new PJLinkProjectorController(NullLogger<PJLinkProjectorController>.Instance, Config),
                new ProjectorStateResolver(Bookings, settings, NullLogger<ProjectorStateResolver>.Instance), settings,
                new ProjectorTransitionJournal(Path.Combine(Dir, "projector-journal.json"), NullLogger.Instance), NullLogger<ProjectorAutomationService>.Instance);
        }

        /// <summary>A bay with no backend: bookings come from a fake API (a confirmed fetch), the hub is a fake.</summary>
        public static async Task<Bay> LocalAsync(string floorSeconds = "0", params JObject[] bookings)
        {
            // IsInternetAvailable returning true makes the fetched list a confirmed one; the
            // unconfirmed case switches it to false and fetches again.
            var (api, fake) = Fake<IApiService>.Create();
            fake.On["IsInternetAvailable"] = _ => true;
            fake.On["FetchBookingsAsync"] = _ => Task.FromResult<JArray?>(new JArray(bookings));
            var bay = new Bay(api, Fake<ISignalRService>.Create().Object, Memory, floorSeconds: floorSeconds) { Api = fake };
            // The bookings are fetched once before the bay is returned, so the resolver already
            // has them at the first lock change.
            await bay.Bookings.UpdateBookingsAsync();
            return bay;
        }

        public ProjectorRegistrationStore Registrations() => new(Path.Combine(Dir, "projector-registration.json"), NullLogger.Instance);

        public ProjectorAgentService Agent(ISignalRService hub) => new(hub, Config, Automation, Registrations(), NullLogger<ProjectorAgentService>.Instance);

        public void Dispose()
        {
            Automation.Dispose();
            Projector.Dispose();
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
    }

    /// <summary>A bay whose agent is connected to a fresh stand-in backend (the seed's projector pointed at this bay's stand-in projector) and configured by it.</summary>
    private sealed record ConnectedBay(TestBackend Backend, SignalRService Hub, Bay Bay, ProjectorAgentService Agent) : IAsyncDisposable
    {
        /// <summary>
        /// projectorPassword is the one the bay's FakeProjector demands, while seedPassword is the
        /// one the backend hands the agent. Giving them different values makes authentication fail.
        /// </summary>
        public static async Task<ConnectedBay> StartAsync(string? projectorPassword = null, string seedPassword = "")
        {
            var backend = await TestBackend.StartAsync();
            var api = await backend.LoggedInApiAsync();
            var hub = new SignalRService(api, backend.Config(), NullLogger<SignalRService>.Instance, NullLogger<SignalRStatusClient>.Instance);
            var bay = new Bay(api, hub, extra => backend.Config(null, extra), projectorPassword);
            // Points the seeded projector at this bay's port before the agent starts, so the
            // configuration the backend sends reaches this FakeProjector.
            backend.Server.Store.Seed["projector"]!["port"] = bay.Projector.Port;
            backend.Server.Store.Seed["projector"]!["password"] = seedPassword;
            var agent = bay.Agent(hub);
            // The agent is started before the hub connects. StartAsync returns only after
            // automation reports Enabled, which shows the backend's configuration has arrived.
            await agent.StartAsync();
            await hub.InitializeAsync();
            await Wait.Until(() => bay.Automation.ControlMode == BookingControlMode.Enabled);
            return new ConnectedBay(backend, hub, bay, agent);
        }

        public Task PostAsync(string name, object data) => Backend.ControlAsync("/control/command", new { name, data });

        /// <summary>
        /// Polls the messages the backend recorded until one matches, then returns its payload. The
        /// match runs again to pick the result, so it should have no side effects.
        /// </summary>
        public async Task<JsonElement> HubMessageAsync(string method, Func<JsonElement, bool> match)
        {
            await Wait.Until(() => Backend.Server.Store.HubMessages.Any(m => m.Method == method && match(m.Payload)));
            return Backend.Server.Store.HubMessages.First(m => m.Method == method && match(m.Payload)).Payload;
        }

        /// <summary>
        /// Teardown runs in the reverse order of setup: agent, hub connection, the bay's projector
        /// and files, then the backend.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Agent.DisposeAsync();
            await Hub.DisconnectAsync();
            Bay.Dispose();
            await Backend.DisposeAsync();
        }
    }

    private static IConfiguration Memory((string, string?)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.ToDictionary(v => v.Item1, v => v.Item2)).Build();

    /// <summary>
    /// Returns an empty string for any value that is not a string, such as null, so a comparison
    /// simply fails; GetProperty still throws when the property is absent.
    /// </summary>
    private static string S(JsonElement e, string name) => e.GetProperty(name).ValueKind == JsonValueKind.String ? e.GetProperty(name).GetString()! : "";

    /// <summary>
    /// A booked entry one hour long, starting startsInMinutes from now. For example, -30 started
    /// half an hour ago and ends in 30 minutes, so it is running.
    /// </summary>
    private static JObject Booking(int startsInMinutes) => new()
    {
        ["uuid"] = Guid.NewGuid().ToString(), ["state"] = "booked",
        ["startTime"] = DateTime.UtcNow.AddMinutes(startsInMinutes).ToString("o"),
        ["endTime"] = DateTime.UtcNow.AddMinutes(startsInMinutes + 60).ToString("o"),
    };

    [Fact]
    public async Task A_power_command_posted_to_the_backend_switches_the_projector_through_the_agent()
    {
        await using var bay = await ConnectedBay.StartAsync();

        await bay.PostAsync("Projector.Power", new { commandId = "c1", projectorId = ProjectorId, on = true });

        await Wait.Until(() => bay.Bay.Projector.Power == 1);
        var result = await bay.HubMessageAsync("ProjectorCommandResult", r => S(r, "commandId") == "c1");
        // The result pairs the Accepted outcome with the power state read back after the command.
        Assert.Equal(("Accepted", "On"), (S(result, "outcome"), S(result, "observedPowerState")));
        await bay.HubMessageAsync("ProjectorStatus", s => S(s, "projectorId") == ProjectorId && S(s, "powerState") == "On");
    }

    [Fact]
    public async Task The_agent_holds_a_console_command_against_the_reconcile_acks_unknown_projectors_and_deconfigures()
    {
        await using var bay = await ConnectedBay.StartAsync();
        var automation = bay.Bay.Automation;

        await bay.PostAsync("Projector.Power", new { commandId = "c1", on = true }); // no id: the one projector
        await Wait.Until(() => bay.Bay.Projector.Power == 1);
        await automation.ReconcileAsync(locked: true); // locked and idle, but the console command holds the lamp
        Assert.Equal(1, bay.Bay.Projector.Power);
        await automation.ApplyLockStateAsync(true, "lock screen shown"); // a lock change hands it back
        Assert.Equal(0, bay.Bay.Projector.Power);

        // An id that matches no configured projector is answered Unsupported, and the lamp is left
        // alone.
        await bay.PostAsync("Projector.Power", new { commandId = "c2", projectorId = "elsewhere", on = true });
        Assert.Equal("Unsupported", S(await bay.HubMessageAsync("ProjectorCommandResult", r => S(r, "commandId") == "c2"), "outcome"));

        await bay.PostAsync("Projector.Deconfigure", new { projectorIds = new[] { ProjectorId }, reason = "moved" });
        // Deconfigure drops automation back to NotRegistered and empties both the agent's list and
        // the saved registrations.
        await Wait.Until(() => automation.ControlMode == BookingControlMode.NotRegistered);
        Assert.Equal(0, bay.Agent.ConfiguredProjectorCount);
        Assert.Empty(bay.Bay.Registrations().Load(null)!); // the next boot opens no connection either
    }

    [Fact]
    public async Task A_fresh_configuration_retries_a_projector_that_refused_the_password()
    {
        // The projector demands "old" but the backend supplies "s3cret", so the agent's first
        // connection fails authentication.
        await using var bay = await ConnectedBay.StartAsync("old", seedPassword: "s3cret");
        await bay.HubMessageAsync("ProjectorStatus", s => S(s, "reachability") == "AuthenticationFailed"); // the breaker latches
        var port = bay.Bay.Projector.Port;
        // The replacement binds the same port, so the agent's existing configuration reaches it
        // unchanged.
        bay.Bay.Projector.Dispose();
        bay.Bay.Projector = FakeProjector.Start(port, "s3cret", TimeSpan.Zero); // the projector is put right

        await bay.PostAsync("Projector.Power", new { commandId = "c1", on = true });
        // Even with the projector corrected, the latched breaker still answers CircuitOpen.
        Assert.Equal("CircuitOpen", S(await bay.HubMessageAsync("ProjectorCommandResult", r => S(r, "commandId") == "c1"), "failureKind"));
        var projector = bay.Backend.Server.Store.Seed["projector"]!.DeepClone();
        projector["automationEnabled"] = false; // the same connection
        // Resending the configuration with the same host, port and password clears the breaker,
        // since c2 then succeeds. The wait on Disabled confirms the configuration arrived, because
        // automationEnabled is the only value that differs.
        await bay.PostAsync("Projector.Configure", new { projectors = new[] { projector } });
        await Wait.Until(() => bay.Bay.Automation.ControlMode == BookingControlMode.Disabled);
        await bay.PostAsync("Projector.Power", new { commandId = "c2", on = true });
        await Wait.Until(() => bay.Bay.Projector.Power == 1);
    }

    [Fact]
    public async Task A_cached_registration_drives_the_projector_before_the_server_answers()
    {
        // No backend and a hub that never connects, so everything has to come from the saved
        // registration.
        var (api, _) = Fake<IApiService>.Create();
        var hub = Fake<ISignalRService>.Create().Object; // never connected
        using var bay = new Bay(api, hub, Memory, "s3cret");
        // The saved password is the projector's own; the next assertion shows the file does not
        // hold it as plain text.
        bay.Registrations().Save("space", [new ProjectorConfigDto { ProjectorId = ProjectorId, Host = "127.0.0.1", Port = bay.Projector.Port, Password = "s3cret", AutomationEnabled = true }]);
        Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(bay.Dir, "projector-registration.json")));
        await using var agent = bay.Agent(hub);

        await agent.StartAsync();
        await Wait.Until(() => bay.Automation.ControlMode == BookingControlMode.Enabled);

        await bay.Automation.ApplyLockStateAsync(false, "lock screen hidden"); // through the restored session, with the local password
        Assert.Equal(1, bay.Projector.Power);
    }

    [Fact]
    public async Task The_lamp_follows_the_lock_screen()
    {
        using var bay = await Bay.LocalAsync();
        bay.Automation.SetBookingControlMode(BookingControlMode.Enabled, "a registered projector");
        var (window, windowFake) = Fake<IWindowManager>.Create();
        // After Start, raising LockStateChanged on the fake window manager switches the lamp.
        // false (unlocked) turns it on, and true with no bookings turns it off.
        using var sync = new ProjectorLockSyncService(window, bay.Automation, NullLogger<ProjectorLockSyncService>.Instance);
        sync.Start();

        windowFake.Raise("LockStateChanged", window, false);
        await Wait.Until(() => bay.Projector.Power == 1);
        await Task.Delay(200); // the command in flight finishes (a lock change meanwhile is left to the next reconcile)
        windowFake.Raise("LockStateChanged", window, true); // locked and idle
        await Wait.Until(() => bay.Projector.Power == 0);
    }

    /// <summary>
    /// Each row gives the minutes until the booking starts, whether the list was confirmed, whether
    /// the lamp is lit before locking, and the expected power. For example, 40 is past the
    /// 15-minute lead but within the 60-minute idle window, so a lit lamp stays lit. At 120 it is
    /// switched off, unless the list was unconfirmed.
    /// </summary>
    [Theory]
    [InlineData(-30, true, false, 1)] // a booking running: on
    [InlineData(10, true, false, 1)]  // starting within the 15 min lead: on
    [InlineData(40, true, true, 1)]   // inside the 60 min idle window: held
    [InlineData(120, false, true, 1)] // the booking list could not be confirmed: held
    [InlineData(120, true, true, 0)]  // beyond the idle window: off
    public async Task Locked_the_bookings_decide_the_lamp(int startsInMinutes, bool trusted, bool lit, int power)
    {
        using var bay = await Bay.LocalAsync("0", Booking(startsInMinutes));
        if (!trusted)
        {
            // Losing connectivity and fetching again leaves the booking list unconfirmed.
            bay.Api!.On["IsInternetAvailable"] = _ => false;
            await bay.Bookings.UpdateBookingsAsync();
        }
        if (lit)
        {
            // A separate controller lights the lamp outside the automation, which then finds it
            // already on at the lock.
            await new PJLinkProjectorController(NullLogger<PJLinkProjectorController>.Instance, bay.Config).TurnOnAsync();
        }

        bay.Automation.SetBookingControlMode(BookingControlMode.Enabled, "a registered projector");
        await bay.Automation.ApplyLockStateAsync(true, "lock screen shown");
        Assert.Equal(power, bay.Projector.Power);
    }

    [Fact]
    public async Task Nothing_switches_without_a_registered_projector_and_the_floor_refuses_a_change_soon_after_the_last()
    {
        // A 300-second floor: the first switch goes through, and a second within five minutes is
        // refused.
        using var bay = await Bay.LocalAsync("300");
        await bay.Automation.ApplyLockStateAsync(false, "lock screen hidden");
        Assert.Equal(0, bay.Projector.Power); // NotRegistered

        bay.Automation.SetBookingControlMode(BookingControlMode.Enabled, "a registered projector");
        await bay.Automation.ApplyLockStateAsync(false, "lock screen hidden");
        Assert.Equal(1, bay.Projector.Power);
        await bay.Automation.ApplyLockStateAsync(true, "lock screen shown"); // the lamp just changed: refused
        Assert.Equal(1, bay.Projector.Power);
        await bay.Automation.EnsureOffAsync(); // a read-back that contradicts the need overrides the floor
        Assert.Equal(0, bay.Projector.Power);
    }

    [Fact]
    public async Task A_manual_unlock_turns_the_lamp_on_and_off_again_when_it_expires()
    {
        using var bay = await Bay.LocalAsync();
        bay.Automation.SetBookingControlMode(BookingControlMode.Enabled, "a registered projector");
        // Completed from AutoTurnedOff, so the test can wait for the timer's off path itself
        // instead of polling the power.
        var autoOff = new TaskCompletionSource<bool>();
        bay.Automation.AutoTurnedOff += (_, _) => autoOff.TrySetResult(true);

        // The argument is the length of the manual unlock, the minute that the timer would
        // otherwise wait out.
        Assert.True(await bay.Automation.HandleManualUnlockAsync(1));
        Assert.Equal(1, bay.Projector.Power);
        await bay.Automation.ApplyLockStateAsync(true, "lock screen shown"); // manual control wins
        Assert.Equal(1, bay.Projector.Power);

        // The minute is cut short: the service's own timer fires now.
        ((Timer)typeof(ProjectorAutomationService).GetField("_autoOffTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(bay.Automation)!)
            .Change(0, Timeout.Infinite);
        // Waits, within the helper's time limit, for the event the service raises after the timer
        // has switched the lamp off.
        await TestBackend.WithinAsync(autoOff);
        Assert.Equal(0, bay.Projector.Power);
        // Expiry ends manual control as well as switching the lamp off.
        Assert.False(bay.Automation.IsManualControlActive);
    }
}
