/*
 * Tests the booking rules in three parts. BookingService fetches, saves and receives pushed
 * bookings through faked API, hub and, in one test, data services; the fakes are configured
 * through On by member name and pushes are sent with Raise. BookingSessions.Merge joins
 * back-to-back bookings of one player. ActiveSessionTracker decides what happens when the active
 * booking is gone. Merge and tracker tests use minute offsets from the fixed T0 for exact times.
 * Service tests build times from the current clock, since the current and next booking depend on
 * when the service is asked.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using WpfLockscreen.Models;
using WpfLockscreen.Services;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Tests;

/// <summary>The booking rules the lock decision rests on. BookingService keeps bookings/bookings.json
/// beside the test assembly, so every test that uses it is in the bookings.json collection.</summary>
[Collection("bookings.json")]
public class BookingTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a booking as the API sends it: times as strings with a +02:00 offset, the player
    /// split into first and last name, and a space list. For example, with UtcNow at 10:00, a start
    /// of -30 minutes becomes 09:30 UTC and is written as "…T11:30:00+02:00".
    /// </summary>
    private static JObject Wire(string id, TimeSpan start, TimeSpan end, string player, string state = "booked")
    {
        var offset = TimeSpan.FromHours(2); // the API may send local times with an offset
        return new JObject
        {
            ["uuid"] = id,
            ["state"] = state,
            ["startTime"] = (DateTimeOffset.UtcNow + start).ToOffset(offset).ToString("yyyy-MM-ddTHH:mm:sszzz"),
            ["endTime"] = (DateTimeOffset.UtcNow + end).ToOffset(offset).ToString("yyyy-MM-ddTHH:mm:sszzz"),
            ["spaces"] = new JArray(new JObject { ["name"] = "Bay 1" }),
            ["player"] = new JObject { ["firstName"] = player, ["lastName"] = "Doe", ["email"] = player + "@example.org" },
        };
    }

    /// <summary>
    /// Builds a Booking in minutes from T0. A null player gives an empty FullName and Email, which
    /// Merge treats as nobody named.
    /// </summary>
    private static Booking B(string id, int startMin, int endMin, string? player = "Ann", string state = "booked") => new()
    {
        Id = id, StartTime = T0.AddMinutes(startMin), EndTime = T0.AddMinutes(endMin), State = state,
        FullName = player ?? string.Empty, Email = player == null ? string.Empty : player + "@example.org",
    };

    /// <summary>
    /// IsInternetAvailable answers true, so UpdateBookingsAsync goes on to FetchBookingsAsync.
    /// Without a data service argument the real DataService is used, so bookings/bookings.json is
    /// written.
    /// </summary>
    private static (BookingService Service, Fake<IApiService> Api, Fake<ISignalRService> Hub) Service(IDataService? data = null)
    {
        var (api, fake) = Fake<IApiService>.Create();
        fake.On["IsInternetAvailable"] = _ => true;
        var (signalR, hub) = Fake<ISignalRService>.Create();
        var service = new BookingService(NullLogger<BookingService>.Instance, api,
            data ?? new DataService(NullLogger<DataService>.Instance), signalR);
        return (service, fake, hub);
    }

    /// <summary>
    /// Replaces the fetch answer. With no bookings it returns an empty array, which counts as a
    /// confirmed empty list.
    /// </summary>
    private static void Serve(Fake<IApiService> api, params JObject[] bookings) =>
        api.On["FetchBookingsAsync"] = _ => Task.FromResult<JArray?>(new JArray(bookings));

    [Fact]
    public async Task Fetched_bookings_are_saved_and_give_current_next_and_ending_soon()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "bookings", "bookings.json");
        var (service, api, _) = Service();
        Serve(api,
            Wire("now", TimeSpan.FromMinutes(-30), TimeSpan.FromMinutes(3), "Ann"),
            Wire("later", TimeSpan.FromHours(1), TimeSpan.FromHours(2), "Bob"),
            Wire("gone", TimeSpan.FromMinutes(-10), TimeSpan.FromMinutes(50), "Cid", "canceled"));
        var changed = 0;
        service.BookingChanged += (_, _) => changed++;

        await service.UpdateBookingsAsync();

        // All three bookings are saved, the canceled "gone" one too. Yet "gone" is never picked as
        // current, though its times cover now.
        Assert.Equal(3, JArray.Parse(File.ReadAllText(file)).Count);
        Assert.Equal("now", (await service.GetCurrentBookingAsync())?.Id);
        Assert.Equal("later", (await service.GetNextBookingAsync())?.Id);
        // "now" ends in 3 minutes and counts as ending soon, while "later" starts an hour out.
        Assert.Equal("now", (await service.GetBookingEndingSoonAsync())?.Id);
        Assert.True(service.BookingDataIsTrusted);
        // One update with new data raises BookingChanged exactly once.
        Assert.Equal(1, changed);
    }

    [Fact]
    public async Task A_failed_fetch_keeps_the_bookings_and_a_confirmed_empty_list_clears_them()
    {
        var (service, api, _) = Service();
        Serve(api, Wire("now", TimeSpan.FromMinutes(-5), TimeSpan.FromMinutes(55), "Ann"));
        await service.UpdateBookingsAsync();

        // Offline, the update leaves the data untrusted but keeps the last booking as current. A
        // fetch that throws does the same.
        api.On["IsInternetAvailable"] = _ => false;
        await service.UpdateBookingsAsync();
        Assert.False(service.BookingDataIsTrusted);
        Assert.Equal("now", (await service.GetCurrentBookingAsync())?.Id);

        api.On["IsInternetAvailable"] = _ => true;
        api.On["FetchBookingsAsync"] = _ => Task.FromException<JArray?>(new HttpRequestException("down"));
        await service.UpdateBookingsAsync();
        Assert.False(service.BookingDataIsTrusted);
        Assert.Equal("now", (await service.GetCurrentBookingAsync())?.Id);

        // An empty list served by the API is trusted, and it clears the current booking.
        Serve(api);
        await service.UpdateBookingsAsync();
        Assert.True(service.BookingDataIsTrusted);
        Assert.Null(await service.GetCurrentBookingAsync());
    }

    /// <summary>
    /// Sorts the uuids from the file so the comparison ignores the order in which they were saved.
    /// </summary>
    private static string[] Ids(string file) =>
        JArray.Parse(File.ReadAllText(file)).Select(t => (string)t["uuid"]!).OrderBy(id => id).ToArray();

    [Fact]
    public async Task A_pushed_booking_on_a_half_written_file_keeps_the_other_bookings()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "bookings", "bookings.json");
        var (service, apiFake, hub) = Service();
        Serve(apiFake, Wire("a", TimeSpan.FromHours(1), TimeSpan.FromHours(2), "Ann"),
            Wire("b", TimeSpan.FromHours(3), TimeSpan.FromHours(4), "Bob"));
        await service.UpdateBookingsAsync();
        var text = File.ReadAllText(file);
        File.WriteAllText(file, text[..(text.Length / 2)]); // caught mid-write
        var changed = 0;
        service.BookingChanged += (_, _) => changed++;

        // The pushed booking must be saved together with "a" and "b", even though the file cut in
        // half no longer holds them in readable form.
        hub.Raise("OnNewBookingReceived", B("c", 0, 60));

        await Wait.Until(() => changed == 1);
        Assert.Equal(new[] { "a", "b", "c" }, Ids(file));
    }

    [Fact]
    public async Task A_booking_pushed_while_an_api_update_saves_is_not_lost()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "bookings", "bookings.json");
        var (data, dataFake) = Fake<IDataService>.Create();
        var real = new DataService(NullLogger<DataService>.Instance);
        var saving = new TaskCompletionSource();
        // Holds every save until saving completes, so the update's save is still pending when the
        // push arrives.
        dataFake.On["SaveBookingsAsync"] = a => Task.Run(async () =>
        {
            await saving.Task;
            await real.SaveBookingsAsync((JArray)a[0]!, (string)a[1]!, (bool)a[2]!);
        });
        var (service, apiFake, hub) = Service(data);
        Serve(apiFake, Wire("a", TimeSpan.FromHours(1), TimeSpan.FromHours(2), "Ann"));
        var changed = 0;
        service.BookingChanged += (_, _) => Interlocked.Increment(ref changed);

        var update = service.UpdateBookingsAsync(); // fetched before "n" was booked, now saving
        hub.Raise("OnNewBookingReceived", B("n", 0, 60));
        // Gives the push time to be handled while the update's save is held.
        await Task.Delay(200);
        saving.SetResult();
        await update;

        // One change comes from the push and one from the update. The file must still hold "n", so
        // the update's save must not write over the pushed booking.
        await Wait.Until(() => Volatile.Read(ref changed) == 2);
        Assert.Equal(new[] { "a", "n" }, Ids(file));
    }

    [Fact]
    public void Merge_joins_back_to_back_bookings_of_one_player_only()
    {
        var upper = B("a2", 61, 120);
        upper.FullName = " ANN "; // the player key ignores case and padding
        var bookings = new List<Booking>
        {
            B("a1", 0, 60), upper, B("a3", 123, 180), // a3 starts 3 min after: a new session
            B("b", 180, 240, "Bob"), B("x", 240, 300, state: "canceled"),
            B("n1", 300, 360, null), B("n2", 360, 420, null), // nobody named: never merged
        };

        // At minute 30, a1 is running. a2 starts 1 minute after a1 ends and joins it into one
        // session from 0 to 120. a3 starts 3 minutes after that session ends and stays apart.
        // Bob's booking stays apart, x is dropped as canceled, and n1 and n2 have no name.
        var during = BookingSessions.Merge(bookings, T0.AddMinutes(30));
        Assert.Equal(new[] { "a1", "a3", "b", "n1", "n2" }, during.Select(b => b.Id));
        Assert.Equal((T0, T0.AddMinutes(120)), (during[0].StartTime, during[0].EndTime));
        // A booking that is not merged comes back as the same object.
        Assert.Same(bookings[2], during[1]);

        // At minute 90 the running member is a2, so the merged session takes its id.
        Assert.Equal("a2", BookingSessions.Merge(bookings, T0.AddMinutes(90))[0].Id); // details from the running member
    }

    [Fact]
    public void Tracker_waits_for_a_confirmed_list_then_runs_the_warning_for_a_vanished_booking()
    {
        var tracker = new ActiveSessionTracker();
        var warning = TimeSpan.FromMinutes(2);
        tracker.Observe(B("a", 0, 60));

        // An unconfirmed list (false) gives DataUnavailable instead of starting a warning.
        Assert.Equal(SessionGapKind.DataUnavailable, tracker.EvaluateNoActiveBooking([], false, T0.AddMinutes(10), warning).Kind);
        var gap = tracker.EvaluateNoActiveBooking([], true, T0.AddMinutes(10), warning);
        // A confirmed empty list at minute 10 starts the warning with the full 2 minutes left, and
        // the reason is Removed.
        Assert.Equal((SessionGapKind.WarningStarted, SessionWithdrawalReason.Removed, warning), (gap.Kind, gap.Reason, gap.WarningRemaining));
        Assert.Equal(SessionGapKind.WarningRunning, tracker.EvaluateNoActiveBooking([], true, T0.AddMinutes(11), warning).Kind);
        // The warning runs from minute 10 to minute 12. At minute 60, the booking's own end, the
        // gap reads Ended.
        Assert.Equal(SessionGapKind.WarningElapsed, tracker.EvaluateNoActiveBooking([], true, T0.AddMinutes(12), warning).Kind);
        Assert.Equal(SessionGapKind.Ended, tracker.EvaluateNoActiveBooking([], true, T0.AddMinutes(60), warning).Kind);

        tracker.Observe(B("a", 0, 60)); // seen again: the warning is over
        Assert.False(tracker.IsWarningActive);
    }

    [Fact]
    public void Tracker_names_why_the_booking_went_and_an_explicit_withdrawal_needs_no_confirmed_list()
    {
        var tracker = new ActiveSessionTracker();
        tracker.Observe(B("a", 0, 60));
        tracker.MarkExplicitWithdrawal("a");
        // After an explicit withdrawal, a canceled copy is enough even in an unconfirmed list. It
        // gives the reason Cancelled, and a zero warning elapses at once.
        var gap = tracker.EvaluateNoActiveBooking([B("a", 0, 60, state: "canceled")], false, T0.AddMinutes(10), TimeSpan.Zero);
        Assert.Equal((SessionGapKind.WarningElapsed, SessionWithdrawalReason.Cancelled), (gap.Kind, gap.Reason));

        tracker.Reset();
        tracker.Observe(B("a", 0, 60));
        var moved = B("a", 90, 150);
        // The same id at later times gives Rescheduled, with the moved booking as the replacement.
        gap = tracker.EvaluateNoActiveBooking([moved], true, T0.AddMinutes(10), TimeSpan.FromMinutes(1));
        Assert.Equal((SessionWithdrawalReason.Rescheduled, moved), (gap.Reason, gap.Replacement));
    }
}
