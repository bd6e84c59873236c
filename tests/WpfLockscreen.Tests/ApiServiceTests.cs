using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using WpfLockscreen.Models;
using WpfLockscreen.Services;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Tests;

/// <summary>The HTTP client of the backend and the services on it, against the stand-in backend.</summary>
[Collection("bookings.json")]
public class ApiServiceTests
{
    /// <summary>
    /// Port 0 lets the OS pick a free port. Stopping the listener straight away leaves a loopback
    /// URL that nothing listens on, so a client gets connection errors instead of an HTTP answer.
    /// </summary>
    private static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task Login_then_fetches_carry_the_token()
    {
        await using var backend = await TestBackend.StartAsync();
        var api = TestBackend.Api(backend.Config());

        Assert.Null(await api.FetchSimulatorsAsync()); // 401 without a token
        Assert.False(await api.LoginAsync("bay@stand-in.test", "wrong"));
        Assert.True(await api.LoginAsync());

        var simulators = await api.FetchSimulatorsAsync();
        Assert.Equal(TestBackend.Space, simulators!.Simulators["Stand-in Golf"].Spaces["Bay 1"].Uuid);
        Assert.Equal(2000, (await api.FetchAppSettingsAsync(TestBackend.Space))!.BookingFetchLimit);
        Assert.Equal("/media/ad.png", (string?)(await api.FetchAdvertisementAsync())!["ads"]![0]!["downloadUrl"]);
        Assert.NotEmpty(await api.GetAuthenticatedHttpClient().GetByteArrayAsync(api.GetBaseUrl() + (string?)(await api.FetchLogoAsync())!["downloadUrl"]));
        Assert.NotEmpty((await api.FetchClientThemeAsync())!.Palette.Hash);
    }

    [Fact]
    public async Task Bookings_feed_BookingService_and_a_regular_fetch_reaches_back_to_a_running_local_booking()
    {
        await using var backend = await TestBackend.StartAsync();
        var api = await backend.LoggedInApiAsync();
        var midnight = DateTime.UtcNow.Date;
        // This booking began an hour before today's UTC midnight and ends an hour from now. The
        // next one lies three to four hours ahead.
        var running = JObject.Parse(await backend.ControlAsync("/control/bookings",
            new { startTime = midnight.AddHours(-1).ToString("o"), endTime = DateTime.UtcNow.AddHours(1).ToString("o") }));
        await backend.ControlAsync("/control/bookings", new { startTime = DateTime.UtcNow.AddHours(3).ToString("o"), endTime = DateTime.UtcNow.AddHours(4).ToString("o") });

        // The initialization fetch gives a single booking. After bookings.json is seeded with the
        // running booking, the update below must end with both bookings, as the final assertion
        // checks.
        Assert.Single((await api.FetchBookingsAsync(isInitializationFetch: true))!);

        var file = Path.Combine(AppContext.BaseDirectory, "bookings", "bookings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllTextAsync(file, new JArray(running).ToString());
        // NoSignalR gives the service a hub that never delivers anything, so bookings reach it
        // only over HTTP.
        var bookings = new BookingService(NullLogger<BookingService>.Instance, api, new DataService(NullLogger<DataService>.Instance), NoSignalR());
        await bookings.UpdateBookingsAsync();

        var current = await bookings.GetCurrentBookingAsync();
        Assert.Equal((string?)running["uuid"], current!.Id);
        Assert.Equal(DateTimeKind.Utc, current.StartTime.Kind);
        Assert.Equal(2, (await bookings.GetBookingsAsync()).Count);
    }

    [Fact]
    public async Task Status_reports_are_acknowledged_per_session_and_sequence()
    {
        await using var backend = await TestBackend.StartAsync();
        var api = await backend.LoggedInApiAsync();
        ScreenStatusRequest Report(string session, long sequence, int startedMinutesAgo) => new()
        {
            SpaceId = TestBackend.Space, CourseId = TestBackend.Facility, IsLocked = true, ReportSessionId = session,
            ReportSequence = sequence, SessionStartedUtc = DateTime.UtcNow.AddMinutes(-startedMinutesAgo)
        };

        var ack = await api.PostStatusReportAsync(Report("new", 2, 1));
        Assert.True(ack!.Accepted);
        Assert.Equal(2, ack.Sequence);
        // In the same session, sequence 1 after an accepted sequence 2 is refused as "stale".
        Assert.Equal("stale", (await api.PostStatusReportAsync(Report("new", 1, 1)))!.Reason);
        // Session "old" started 60 minutes ago, before "new" (started 1 minute ago). Its report is
        // refused as not the owner even though sequence 9 is higher.
        Assert.Equal("session_not_owner", (await api.PostStatusReportAsync(Report("old", 9, 60)))!.Reason);
        Assert.True(await api.PostScreenStatusAsync(Report("new", 3, 1)));
    }

    [Fact]
    public async Task Pauses_are_read_and_end_by_themselves()
    {
        await using var backend = await TestBackend.StartAsync();
        var pauses = new ScreenPauseService(await backend.LoggedInApiAsync(), NullLogger<ScreenPauseService>.Instance);
        var scheduledEnded = new TaskCompletionSource<ScreenPauseEvent>();
        var apiEnded = new TaskCompletionSource<ApiPauseMessage>();
        pauses.PauseStateChanged += (_, e) => scheduledEnded.TrySetResult(e);
        // Reports with IsPaused true are skipped, so apiEnded completes only on the event that
        // ends the API pause.
        pauses.ApiPauseStateChanged += (_, e) => { if (!e.IsPaused) apiEnded.TrySetResult(e); };
        await backend.ControlAsync("/control/pause", new { isPaused = true, scheduleName = "Lunch", pauseEndsAt = DateTime.UtcNow.AddSeconds(1).ToString("o") });

        var status = await pauses.CheckPauseStatusAsync(Guid.Parse(TestBackend.Space));
        Assert.True(status!.IsPaused);
        Assert.True(pauses.IsScheduledPauseActive);
        Assert.Equal("Lunch", pauses.ActiveScheduleName);
        pauses.HandleApiPauseEvent(new ApiPauseMessage { IsPaused = true, Reason = "Maintenance", PauseUntil = DateTime.UtcNow.AddSeconds(1) });
        Assert.True(pauses.IsApiPauseActive);

        // Both pauses end one second out. The service must raise both end events by itself,
        // without another call from the test.
        Assert.False((await TestBackend.WithinAsync(scheduledEnded)).IsPaused);
        Assert.Equal("Maintenance", (await TestBackend.WithinAsync(apiEnded)).Reason);
        Assert.False(pauses.IsScheduledPauseActive || pauses.IsApiPauseActive);
        Assert.False((await pauses.CheckPauseStatusAsync(Guid.Parse(TestBackend.Space)))!.IsPaused);
    }

    [Fact]
    public async Task Pause_codes_are_validated_by_the_backend()
    {
        await using var backend = await TestBackend.StartAsync();
        var codes = new PauseCodeValidationService(await backend.LoggedInApiAsync(), backend.Config(), NullLogger<PauseCodeValidationService>.Instance);

        var valid = await codes.ValidateCodeAsync("4321");
        Assert.True(valid.IsValid);
        Assert.Equal(("Pause", 15), (valid.CodeType, valid.DurationMinutes));
        var invalid = await codes.ValidateCodeAsync("0000");
        Assert.False(invalid.IsValid);
        Assert.False(string.IsNullOrEmpty(invalid.Message));
    }

    [Fact]
    public async Task A_refusing_primary_fails_over_to_the_fallback_host()
    {
        await using var backend = await TestBackend.StartAsync();
        var api = TestBackend.Api(backend.Config(ClosedPortUrl()));

        Assert.True(await api.LoginAsync());
        Assert.Equal(backend.Url, api.GetBaseUrl());
        Assert.NotNull(await api.FetchSimulatorsAsync());
    }

    [Fact]
    public async Task Failures_answer_null_false_or_an_invalid_code_and_login_throws_when_unreachable()
    {
        await using var backend = await TestBackend.StartAsync();
        var down = ClosedPortUrl();
        // The primary and the first fallback both point at the refused port, so no request reaches
        // a server.
        var api = TestBackend.Api(backend.Config(down, ("API_FALLBACK_URLS:0", down)));

        Assert.False(await api.LoginAsync());
        // With the same unreachable hosts, the overload that takes explicit credentials throws
        // HttpRequestException, unlike the parameterless one.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync("bay@stand-in.test", "stand-in"));
        Assert.Null(await api.FetchSimulatorsAsync());
        Assert.Null(await api.FetchBookingsAsync(default, false));
        Assert.Null(await api.FetchAppSettingsAsync(TestBackend.Space));
        Assert.Null(await api.PostStatusReportAsync(new ScreenStatusRequest { SpaceId = TestBackend.Space }));
        var code = await new PauseCodeValidationService(api, backend.Config(), NullLogger<PauseCodeValidationService>.Instance).ValidateCodeAsync("4321");
        Assert.False(code.IsValid);
        Assert.NotNull(code.Message);
    }

    [Fact]
    public async Task Log_archive_is_zipped_and_uploaded()
    {
        await using var backend = await TestBackend.StartAsync();
        var api = await backend.LoggedInApiAsync();
        var logs = Directory.CreateTempSubdirectory().FullName;
        await File.WriteAllTextAsync(Path.Combine(logs, "app.log"), "log line");
        // The archive path is in the parent of the log folder, outside the folder being zipped.
        var archive = Path.Combine(logs, "..", Guid.NewGuid() + ".zip");
        var requestId = Guid.NewGuid();

        await LogCollectionService.CreateArchiveAsync(logs, archive, new { SpaceId = TestBackend.Space }, default);
        await LogCollectionService.UploadAsync(new HttpClient(), new Uri(api.GetBaseUrl()), api.GetBearerToken(), requestId, TestBackend.Space, archive, default);

        var (spaceId, bytes) = backend.Server.Store.LogUploads[requestId];
        Assert.Equal(TestBackend.Space, spaceId);
        using var zip = new ZipArchive(new MemoryStream(bytes));
        Assert.Equal("log line", new StreamReader(zip.GetEntry("app.log")!.Open()).ReadToEnd());
        // The diagnostics entry carries the space id from the object given to CreateArchiveAsync.
        Assert.Contains(TestBackend.Space, new StreamReader(zip.GetEntry(LogCollectionService.DiagnosticsEntryName)!.Open()).ReadToEnd());
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            LogCollectionService.UploadAsync(new HttpClient(), new Uri(api.GetBaseUrl()), null, requestId, TestBackend.Space, archive, default));
    }

    [Fact]
    public async Task Daily_tasks_run_once_per_day_across_restarts()
    {
        var state = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tasks.json");
        var ran = new TaskCompletionSource<bool>();
        var first = new ScheduledTaskService(state, NullLogger<ScheduledTaskService>.Instance);

        Assert.True(await first.ShouldRunTaskTodayAsync("cleanup"));
        first.ScheduleDailyTask("cleanup", () => { ran.TrySetResult(true); return Task.CompletedTask; });
        await TestBackend.WithinAsync(ran);
        first.StopAllTasks();
        // Polls up to 50 times at 50 ms, about 2.5 s, until ShouldRunTaskTodayAsync turns false,
        // which shows the run was recorded in the state file.
        for (var i = 0; i < 50 && await first.ShouldRunTaskTodayAsync("cleanup"); i++) await Task.Delay(50);

        // A new instance on the same state file still treats "cleanup" as done today, while
        // "other", never recorded, may run.
        var restarted = new ScheduledTaskService(state, NullLogger<ScheduledTaskService>.Instance);
        Assert.False(await restarted.ShouldRunTaskTodayAsync("cleanup"));
        Assert.True(await restarted.ShouldRunTaskTodayAsync("other"));
    }

    /// <summary>A SignalR service that never connects (the booking path here is HTTP only).</summary>
    internal static ISignalRService NoSignalR() => DispatchProxy.Create<ISignalRService, Inert>();

    /// <summary>
    /// Every call on the proxy returns null, event add and remove included, so no handler is stored
    /// and none is ever raised.
    /// </summary>
    public class Inert : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => null;
    }
}
