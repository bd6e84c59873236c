/*
 * Tests SignalRService, the backend hub client, against TestBackend's hub. Bay.ConnectAsync starts
 * a backend, logs in an ApiService, initializes the hub twice and waits for OnSimulatorRegistered.
 * Tests then push data through the backend's /control endpoints. They check that the matching
 * SignalRService events fire, that BookingService and the theme service pick up pushes, and that
 * hub calls return acknowledgements. They also check that the connection recovers after a restart
 * and reports a rejected registration. Events are caught with TaskCompletionSource and awaited
 * through TestBackend.WithinAsync, which bounds each wait.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Stubs.Backend;
using WpfLockscreen.Models;
using WpfLockscreen.Models.Events;
using WpfLockscreen.Services;
using WpfLockscreen.Services.Theming;

namespace WpfLockscreen.Tests;

/// <summary>The hub client of the backend against the stand-in's hub.</summary>
[Collection("bookings.json")]
public class SignalRServiceTests
{
    /// <summary>A bay connected and registered at a fresh stand-in; disposing disconnects it, then stops the stand-in.</summary>
    private sealed record Bay(TestBackend Backend, ApiService Api, SignalRService Hub) : IAsyncDisposable
    {
        public static async Task<Bay> ConnectAsync()
        {
            var backend = await TestBackend.StartAsync();
            var api = await backend.LoggedInApiAsync();
            var hub = new SignalRService(api, backend.Config(), NullLogger<SignalRService>.Instance, NullLogger<SignalRStatusClient>.Instance);
            var registered = new TaskCompletionSource<bool>();
            // Subscribed before connecting, so a registration raised while the hub connects is not
            // missed.
            hub.OnSimulatorRegistered += () => registered.TrySetResult(true);
            await hub.InitializeAsync();
            // The second call checks that initializing again while already connected neither
            // throws nor stops registration from completing.
            await hub.InitializeAsync();
            await TestBackend.WithinAsync(registered);
            return new Bay(backend, api, hub);
        }

        public async ValueTask DisposeAsync()
        {
            await Hub.DisconnectAsync();
            await Backend.DisposeAsync();
        }
    }

    [Fact]
    public async Task Pushed_commands_messages_pauses_and_projector_registration_reach_the_subscribers()
    {
        await using var bay = await Bay.ConnectAsync();
        var (backend, _, hub) = bay;
        var commands = new List<(string Name, object Data)>();
        var configured = new TaskCompletionSource<bool>();
        var registered = new TaskCompletionSource<object>();
        var message = new TaskCompletionSource<DirectMessage>();
        var pause = new TaskCompletionSource<ScreenPauseEvent>();
        var apiPause = new TaskCompletionSource<ApiPauseMessage>();
        // The list is locked both here and where it is read, because hub callbacks can run on
        // other threads. Projector.Configure completes its own signal, since it is expected after
        // the hello sent below.
        hub.OnCommandReceived += (name, data) => { lock (commands) commands.Add((name, data)); if (name == "Projector.Configure") configured.TrySetResult(true); };
        hub.OnProjectorAgentRegistered += payload => registered.TrySetResult(payload);
        hub.OnDirectMessageReceived += m => message.TrySetResult(m);
        hub.OnScreenPauseReceived += p => pause.TrySetResult(p);
        hub.OnApiPauseReceived += p => apiPause.TrySetResult(p);

        // The four pushes are sent without waiting; each is awaited through its own completion
        // source below.
        await backend.ControlAsync("/control/command", new { name = "UnlockForMinutes", data = new { minutes = 30 } });
        await backend.ControlAsync("/control/message", new { title = "Closing", content = "in 10 minutes" });
        await backend.ControlAsync("/control/pause", new { isPaused = true, scheduleName = "Lunch", pauseEndsAt = DateTime.UtcNow.AddHours(1).ToString("o") });
        await backend.ControlAsync("/control/api-pause", new { isPaused = true, reason = "Maintenance" });
        Assert.Equal("in 10 minutes", (await TestBackend.WithinAsync(message)).Content);
        // The pause names the bay's space, compared as a Guid.
        Assert.Equal(Guid.Parse(TestBackend.Space), (await TestBackend.WithinAsync(pause)).SpaceId);
        Assert.Equal("Maintenance", (await TestBackend.WithinAsync(apiPause)).Reason);
        // InvokeHubAsync returns true once the hub has taken the call; the configuration and the
        // registration payload are then awaited separately.
        Assert.True(await hub.InvokeHubAsync("ProjectorAgentHello", new Brinero.PjLink.ProjectorAgentHelloDto { SpaceId = TestBackend.Space }));
        await TestBackend.WithinAsync(configured);

        // Payloads arrive as plain objects, so they are turned back into JSON text and parsed to
        // read fields.
        Assert.Equal("Registered", (string?)JObject.Parse((await TestBackend.WithinAsync(registered)).ToString()!)["outcome"]);
        lock (commands)
        {
            // The list keeps arrival order: the unlock command with its 30 minutes first, then the
            // projector configuration.
            Assert.Equal("UnlockForMinutes", commands[0].Name);
            Assert.Equal(30, (int)JObject.Parse(commands[0].Data.ToString()!)["minutes"]!);
            Assert.Equal("127.0.0.1", (string?)JObject.Parse(commands[1].Data.ToString()!)["projectors"]![0]!["host"]);
        }
    }

    [Fact]
    public async Task Pushed_bookings_reach_BookingService_and_bookings_json()
    {
        await using var bay = await Bay.ConnectAsync();
        var (backend, api, hub) = bay;
        var bookings = new BookingService(NullLogger<BookingService>.Instance, api, new DataService(NullLogger<DataService>.Instance), hub);
        var added = new TaskCompletionSource<BookingChangedEventArgs>();
        var removed = new TaskCompletionSource<BookingChangedEventArgs>();
        var start = DateTime.UtcNow.AddHours(1);
        var uuid = Guid.NewGuid().ToString();
        // The first change that contains the uuid completes added; any later change without it
        // completes removed.
        bookings.BookingChanged += (_, e) =>
        {
            if (e.Bookings.Any(b => b.Id == uuid)) added.TrySetResult(e);
            else if (added.Task.IsCompleted) removed.TrySetResult(e);
        };

        await backend.ControlAsync("/control/bookings", new { uuid, startTime = start.ToString("o"), endTime = start.AddHours(1).ToString("o") });
        var booking = (await TestBackend.WithinAsync(added)).Bookings.Single(b => b.Id == uuid);
        // StartTime comes back as the same instant with Kind Utc, not converted to local time.
        Assert.Equal((start, DateTimeKind.Utc), (booking.StartTime, booking.StartTime.Kind));
        // BookingService writes the pushed list to bookings/bookings.json beside the test
        // binaries, which is why this class shares the bookings.json collection.
        Assert.Contains(uuid, await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "bookings", "bookings.json")));

        using var http = new HttpClient();
        (await http.DeleteAsync($"{backend.Url}/control/bookings/{uuid}")).EnsureSuccessStatusCode();
        await TestBackend.WithinAsync(removed);
        Assert.DoesNotContain(uuid, await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "bookings", "bookings.json")));
    }

    /// <summary>Keeps the palettes that the theme service hands on.</summary>
    private sealed class PaletteSink : IThemeResourceSink
    {
        /// <summary>
        /// A ConcurrentQueue lets ApplyAsync run on any thread while the test reads Count.
        /// </summary>
        public ConcurrentQueue<ModePaletteDto?> Applied { get; } = new();

        public Task ApplyAsync(ModePaletteDto? palette)
        {
            Applied.Enqueue(palette);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task A_settings_refresh_and_a_RefreshTheme_push_bring_the_backend_theme_to_the_sink()
    {
        await using var bay = await Bay.ConnectAsync();
        var (backend, api, hub) = bay;
        // A new temporary directory holds the settings file and the theme cache, so no earlier
        // cache can supply a palette.
        var cache = Directory.CreateTempSubdirectory().FullName;
        var settings = new AppSettingsService(api, backend.Config(), NullLogger<AppSettingsService>.Instance, Path.Combine(cache, "settings.json"));
        var sink = new PaletteSink();
        using var theme = new LockscreenThemeService(api, settings, hub, sink, backend.Config(), NullLogger<LockscreenThemeService>.Instance, cache);
        theme.Start();
        var updated = new TaskCompletionSource<AppSettings>();
        settings.SettingsUpdated += (_, s) => updated.TrySetResult(s);

        // The refresh raises SettingsUpdated, and the theme service then applies exactly one
        // palette from the backend.
        Assert.True(await settings.RefreshSettingsAsync(TestBackend.Space));
        Assert.Equal(7, (await TestBackend.WithinAsync(updated)).ClientId);
        await Wait.Until(() => sink.Applied.Count == 1);
        Assert.Equal(("#2E8B57", "#0F1814"), (sink.Applied.Single().BrandPrimary, sink.Applied.Single().PageBackground));

        var changed = backend.Server.Store.Seed["theme"]!.DeepClone();
        // Only the dark palette's brandPrimary changes. The sink's second palette carries it,
        // which shows that the pushed refresh command made the service fetch the theme again.
        changed["palette"]!["dark"]!["brandPrimary"] = "#123456";
        await backend.ControlAsync("/control/theme", changed);
        await backend.ControlAsync("/control/command", new { name = LockscreenThemeService.RefreshCommand, data = new { } });
        await Wait.Until(() => sink.Applied.Count == 2);
        Assert.Equal("#123456", sink.Applied.Last().BrandPrimary);
    }

    [Fact]
    public async Task Status_reports_return_the_hub_ack_and_heartbeats_are_answered()
    {
        await using var bay = await Bay.ConnectAsync();
        var (backend, _, hub) = bay;
        var report = new ScreenStatusRequest { SpaceId = TestBackend.Space, IsLocked = true, ReportSessionId = "hub", ReportSequence = 5, SessionStartedUtc = DateTime.UtcNow };

        var ack = await hub.SendStatusReportAsync(report);
        Assert.True(ack.Accepted);
        Assert.Equal((5L, true), (ack.Sequence, ack.IsLocked));
        // Sending the same report again, with the same sequence number, is refused with the reason
        // "stale".
        Assert.Equal("stale", (await hub.SendStatusReportAsync(report)).Reason);

        // The heartbeat answer is checked in the backend's recorded hub messages by its requestId.
        await hub.SendHeartbeatResponse(TestBackend.Facility, TestBackend.Space, "req-1");
        Assert.Contains(backend.Server.Store.HubMessages, m => m.Method == "HeartbeatResponse" && m.Payload.GetProperty("requestId").GetString() == "req-1");
    }

    [Fact]
    public async Task Connected_again_after_the_backend_restarts()
    {
        // Not disposed through await using, because the backend is stopped by hand below and the
        // hub is disconnected at the end.
        var (backend, _, hub) = await Bay.ConnectAsync();
        var statuses = new List<string>();
        var reconnected = new TaskCompletionSource<bool>();
        hub.OnConnectionStatusChanged += status => { lock (statuses) statuses.Add(status); if (status == "Connected") reconnected.TrySetResult(true); };

        await backend.DisposeAsync();
        // A new server on the same port with the same store, so the client's reconnect reaches it
        // and still finds its space.
        await using var restarted = await StandInBackend.StartAsync(new Uri(backend.Url).Port, store: backend.Server.Store);
        await TestBackend.WithinAsync(reconnected);

        // The first status after the backend stops is Reconnecting, not Disconnected.
        Assert.Equal("Reconnecting", statuses[0]);
        Assert.True(hub.IsConnected);
        await hub.DisconnectAsync();
    }

    [Fact]
    public async Task Disconnected_calls_answer_false_and_unknown_spaces_are_rejected()
    {
        await using var backend = await TestBackend.StartAsync();
        var api = await backend.LoggedInApiAsync();
        // A random SimulatorId the backend does not know, so its registration is rejected.
        var hub = new SignalRService(api, backend.Config(null, ("SimulatorId", Guid.NewGuid().ToString())),
            NullLogger<SignalRService>.Instance, NullLogger<SignalRStatusClient>.Instance);
        var rejected = new TaskCompletionSource<string>();
        var statuses = new List<string>();
        hub.OnSimulatorRegistrationRejected += reason => rejected.TrySetResult(reason);
        hub.OnConnectionStatusChanged += statuses.Add;

        // Before InitializeAsync there is no connection, and invoking answers false rather than
        // throwing.
        Assert.False(await hub.InvokeHubAsync("ProjectorStatus", new { }));
        await hub.InitializeAsync();
        Assert.NotEmpty(await TestBackend.WithinAsync(rejected));
        await hub.DisconnectAsync();

        Assert.False(hub.IsConnected);
        Assert.False(await hub.InvokeHubAsync("ProjectorStatus", new { }));
        // After DisconnectAsync the last status reported is Disconnected.
        Assert.Equal("Disconnected", statuses[^1]);
    }
}
