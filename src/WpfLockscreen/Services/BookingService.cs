/*
 * Keeps a JSON file of bookings under the application's bookings folder in step with a backend. It
 * is fed by SignalR pushes (full sync, add, update, delete) and by an API fetch in
 * UpdateBookingsAsync. Each SignalR handler and UpdateBookingsAsync take the one-slot semaphore
 * around their file work. A handler that changes the list saves it, replaces the in-memory cache
 * and raises BookingChanged with the new list. Readers go through GetBookingsAsync, which serves
 * the cache and falls back to the file when the cache is empty. The current, next and ending-soon
 * queries pass that list through BookingSessions.Merge before filtering.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;
using System.Globalization;
using System.IO;
using System.Threading;
using WpfLockscreen.Models.Events;

namespace WpfLockscreen.Services
{
    public partial class BookingService : IBookingService
    {
        private readonly ILogger<BookingService> _logger;
        private readonly IApiService _apiService;
        private readonly IDataService _dataService;
        private readonly ISignalRService _signalRService;
        private readonly string _bookingFilePath;
        private readonly string _bookingFilePathTest;
        /// <summary>
        /// Set true when a SignalR full sync arrives or an API fetch returns, and false when there
        /// is no internet or the API update throws. It is volatile because event handlers write it
        /// and BookingDataIsTrusted reads it without the lock.
        /// </summary>
        private volatile bool _bookingDataIsTrusted;

        public event EventHandler<BookingChangedEventArgs> BookingChanged;
        /// <summary>
        /// In-memory copy of the bookings. Handlers and loads assign a new list to it rather than
        /// editing it in place. ReadBookingsFromFileAsync returns a copy of it when the file cannot
        /// be read or parsed.
        /// </summary>
        private List<Booking> _cachedBookings = new List<Booking>();
        /// <summary>
        /// One-slot semaphore that serializes each read-modify-write of the booking file among the
        /// SignalR handlers and UpdateBookingsAsync. SaveBookingsToFileAsync does not take it
        /// itself, so its callers hold it and release it in a finally block.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _fileLock = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Last write time seen by LoadBookingsFromFileAsync; DateTime.MinValue forces the next
        /// load to re-read the file.
        /// </summary>
        private DateTime _lastFileWriteTimeUtc = DateTime.MinValue;

        /// <summary>
        /// Parses the API's start/end time strings into a <see cref="DateTimeKind.Utc"/>
        /// pair. Strings carrying an explicit UTC marker (a trailing "Z" or a "+HH:MM" /
        /// "-HH:MM" zone offset) are parsed via <see cref="DateTimeOffset"/>.
        /// Strings without a marker are treated as UTC.
        /// </summary>
        internal static (DateTime startUtc, DateTime endUtc) ParseTimesToUtc(string startTimeString, string endTimeString)
        {
            // ParseBooking only rejects null or empty strings. A whitespace-only time therefore
            // throws here and ends in ParseBooking's catch, which also yields null.
            if (string.IsNullOrWhiteSpace(startTimeString) || string.IsNullOrWhiteSpace(endTimeString))
                throw new ArgumentException("StartTime and EndTime must be provided.");

            DateTime startUtc;
            DateTime endUtc;

            // The branch is chosen from the start string alone and applied to both strings. The
            // hyphen test relies on the date layout: in yyyy-MM-ddTHH:mm:ss the hyphens sit at
            // indexes 4 and 7. A last hyphen past index 10, such as the one at index 19 in
            // yyyy-MM-ddTHH:mm:ss-05:00, can only be a negative offset.
            bool hasExplicitOffset = startTimeString.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
                || startTimeString.Contains("+")
                || (startTimeString.Contains("-") && startTimeString.LastIndexOf('-') > 10);

            if (hasExplicitOffset)
            {
                // UtcDateTime converts by the offset, so a clock time of 12:00 with +02:00 yields
                // 10:00 with Kind Utc.
                startUtc = DateTimeOffset.Parse(startTimeString, CultureInfo.InvariantCulture).UtcDateTime;
                endUtc = DateTimeOffset.Parse(endTimeString, CultureInfo.InvariantCulture).UtcDateTime;
            }
            else
            {
                // AssumeUniversal reads the unmarked clock time as UTC, and AdjustToUniversal
                // keeps it in UTC instead of converting it to local time. So 12:00 stays 12:00
                // with Kind Utc.
                startUtc = DateTime.Parse(startTimeString, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                endUtc = DateTime.Parse(endTimeString, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }

            // These checks guarantee that both returned values carry Kind Utc; a value already
            // marked UTC passes through unchanged.
            if (startUtc.Kind != DateTimeKind.Utc)
                startUtc = DateTime.SpecifyKind(startUtc, DateTimeKind.Utc);
            if (endUtc.Kind != DateTimeKind.Utc)
                endUtc = DateTime.SpecifyKind(endUtc, DateTimeKind.Utc);

            return (startUtc, endUtc);
        }

        /// <summary>
        /// Both file paths resolve under a bookings subfolder of the application's base directory.
        /// The constructor also wires the SignalR handlers, so pushed events can reach this
        /// instance once it is built.
        /// </summary>
        public BookingService(ILogger<BookingService> logger, IApiService apiService, IDataService dataService, ISignalRService signalRService)
        {
            _logger = logger;
            _apiService = apiService;
            _dataService = dataService;
            _signalRService = signalRService;
            // Get the path to the bookings.json file in the application directory
            _bookingFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bookings", "bookings.json");

            _bookingFilePathTest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bookings", "bookings2.json");

            // Subscribe to SignalR real-time booking events
            SubscribeToSignalREvents();
        }

        /// <summary>
        /// Attaches the four handlers; no code in this class removes them.
        /// </summary>
        private void SubscribeToSignalREvents()
        {
            _signalRService.OnAllBookingsSync += HandleAllBookingsSyncFromSignalR;
            _signalRService.OnNewBookingReceived += HandleNewBookingFromSignalR;
            _signalRService.OnBookingUpdated += HandleBookingUpdateFromSignalR;
            _signalRService.OnBookingDeleted += HandleBookingDeletedFromSignalR;
            _logger.LogInformation("📡 BookingService subscribed to SignalR real-time booking events (sync, add, update, delete)");
        }

        /// <summary>
        /// Replaces the whole list with the server's copy sorted by start time. The outer catch
        /// keeps exceptions inside this async void method, where no caller could observe them.
        /// </summary>
        private async void HandleAllBookingsSyncFromSignalR(List<Booking> syncedBookings)
        {
            try
            {
                _logger.LogInformation("📥 [SIGNALR-SYNC] Processing full booking sync from SignalR: {Count} bookings", syncedBookings.Count);

                // Trust is set before taking the lock and before saving, so it stays true even
                // when the save below throws.
                _bookingDataIsTrusted = true;

                await _fileLock.WaitAsync();
                try
                {
                    // ── Detect and log active bookings that the sync would silently remove ───
                    // The server is authoritative and always wins; dropped active bookings
                    // are only logged.
                    var removedBookings = _cachedBookings.Where(b => b.IsActive &&
                        !syncedBookings.Any(s => s.Id == b.Id)).ToList();
                    foreach (var removed in removedBookings)
                    {
                        _logger.LogWarning("⚠️ Active booking {BookingId} (ends at {EndTime}) is not in the SignalR sync - accepting the server's list",
                            removed.Id, removed.EndTime.ToLocalTime());
                    }

                    var sortedBookings = syncedBookings.OrderBy(b => b.StartTime).ToList();
                    // The file is saved before the cache is touched. Because
                    // SaveBookingsToFileAsync rethrows, a failed write leaves the cache and the
                    // subscribers on the old list.
                    await SaveBookingsToFileAsync(sortedBookings);

                    _logger.LogInformation("✅ Full booking sync complete. Total bookings saved: {Count}", sortedBookings.Count);

                    _cachedBookings = sortedBookings;
                    BookingChanged?.Invoke(this, new BookingChangedEventArgs(sortedBookings));
                }
                finally
                {
                    _fileLock.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Error handling full booking sync from SignalR");
            }
        }

        /// <summary>
        /// Reads the file under the lock, so a booking written by an earlier event is seen. The
        /// early returns for a duplicate Id or a canceled state still release the semaphore through
        /// finally and raise no event.
        /// </summary>
        private async void HandleNewBookingFromSignalR(Booking newBooking)
        {
            try
            {
                _logger.LogInformation("📥 [SIGNALR-NEW] Processing new booking from SignalR: {BookingId} | {StartTime} - {EndTime} | Player: {PlayerName}",
                    newBooking.Id, newBooking.StartTime, newBooking.EndTime, newBooking.FullName);

                await _fileLock.WaitAsync();
                try
                {
                    var currentBookings = await ReadBookingsFromFileAsync();

                    // Idempotent: skip if this booking is already in the local array
                    if (currentBookings.Any(b => b.Id == newBooking.Id))
                    {
                        _logger.LogDebug("Booking {BookingId} already exists in file - skipping duplicate", newBooking.Id);
                        return;
                    }

                    // Never persist a booking the backend reports as canceled
                    if (newBooking.IsCanceled)
                    {
                        _logger.LogInformation("⏭️ [SIGNALR-NEW] Skipping canceled booking {BookingId}", newBooking.Id);
                        return;
                    }

                    currentBookings.Add(newBooking);
                    // Re-sorting by StartTime places the new booking among the existing ones
                    // instead of at the end of the file.
                    currentBookings = currentBookings.OrderBy(b => b.StartTime).ToList();
                    await SaveBookingsToFileAsync(currentBookings);

                    _logger.LogInformation("✅ New booking saved to file: {BookingId}. Total bookings: {Count}",
                        newBooking.Id, currentBookings.Count);

                    _cachedBookings = currentBookings;
                    BookingChanged?.Invoke(this, new BookingChangedEventArgs(currentBookings));
                }
                finally
                {
                    _fileLock.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Error handling new booking from SignalR");
            }
        }

        /// <summary>
        /// Handles a booking update pushed from the backend.
        /// Matches the existing booking by Id and replaces it.
        /// If the booking is not in the file, adds it (defensive fallback).
        /// </summary>
        private async void HandleBookingUpdateFromSignalR(Booking updatedBooking)
        {
            try
            {
                _logger.LogInformation("🔄 [SIGNALR-UPDATE] Processing booking update from SignalR: {BookingId} | {StartTime} - {EndTime}",
                    updatedBooking.Id, updatedBooking.StartTime, updatedBooking.EndTime);

                await _fileLock.WaitAsync();
                try
                {
                    var currentBookings = await ReadBookingsFromFileAsync();
                    int existingIndex = currentBookings.FindIndex(b => b.Id == updatedBooking.Id);

                    // Cancellation is checked before the index. A canceled update removes the
                    // entry, and when that entry is absent the unchanged list is still sorted,
                    // saved and announced.
                    if (updatedBooking.IsCanceled)
                    {
                        // Backend canceled the booking — remove it entirely
                        if (existingIndex >= 0)
                        {
                            currentBookings.RemoveAt(existingIndex);
                            _logger.LogInformation("🗑️ [SIGNALR-UPDATE] Removed canceled booking {BookingId} | Player: {PlayerName}",
                                updatedBooking.Id, updatedBooking.FullName);
                        }
                        else
                        {
                            _logger.LogInformation("⏭️ [SIGNALR-UPDATE] Canceled booking {BookingId} not found in file - nothing to remove", updatedBooking.Id);
                        }
                    }
                    else if (existingIndex >= 0)
                    {
                        // The replaced entry keeps its slot only until the re-sort below moves it
                        // by its new StartTime.
                        currentBookings[existingIndex] = updatedBooking;
                    }
                    else
                    {
                        _logger.LogWarning("⚠️ Booking {BookingId} not found in file for update - adding as new booking", updatedBooking.Id);
                        currentBookings.Add(updatedBooking);
                    }
                    currentBookings = currentBookings.OrderBy(b => b.StartTime).ToList();
                    await SaveBookingsToFileAsync(currentBookings);

                    _logger.LogInformation("✅ Booking updated in file: {BookingId}", updatedBooking.Id);

                    _cachedBookings = currentBookings;
                    BookingChanged?.Invoke(this, new BookingChangedEventArgs(currentBookings));
                }
                finally
                {
                    _fileLock.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Error handling booking update from SignalR");
            }
        }

        /// <summary>
        /// Handles a booking deletion notification from the backend.
        /// Removes the booking from the file if it exists.
        /// </summary>
        private async void HandleBookingDeletedFromSignalR(Guid bookingId)
        {
            try
            {
                _logger.LogInformation("🗑️ [SIGNALR-DELETE] Processing booking deletion from SignalR: {BookingId}", bookingId);

                await _fileLock.WaitAsync();
                try
                {
                    var currentBookings = await ReadBookingsFromFileAsync();
                    // The Guid becomes its lowercase hyphenated string and is compared ordinally,
                    // so only an Id stored in exactly that form matches.
                    var bookingToRemove = currentBookings.FirstOrDefault(b => b.Id == bookingId.ToString());

                    if (bookingToRemove != null)
                    {
                        currentBookings.Remove(bookingToRemove);
                        await SaveBookingsToFileAsync(currentBookings);

                        _logger.LogInformation("✅ Booking deleted from file: {BookingId} | Player: {PlayerName}. Total bookings: {Count}",
                            bookingId, bookingToRemove.FullName, currentBookings.Count);

                        _cachedBookings = currentBookings;
                        BookingChanged?.Invoke(this, new BookingChangedEventArgs(currentBookings));
                    }
                    else
                    {
                        // With no match, the file is not rewritten, the cache is kept and no event
                        // is raised.
                        _logger.LogWarning("⚠️ Booking {BookingId} not found in file for deletion - may have already been removed", bookingId);
                    }
                }
                finally
                {
                    _fileLock.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Error handling booking deletion from SignalR");
            }
        }

        #region File I/O Methods

        /// <summary>
        /// Opens the file with FileShare.ReadWrite so that another open handle does not block the
        /// read. A missing or blank file gives an empty list.
        /// </summary>
        private async Task<List<Booking>> ReadBookingsFromFileAsync()
        {
            if (!File.Exists(_bookingFilePath))
            {
                _logger.LogDebug("Booking file not found, returning empty list");
                return [];
            }

            try
            {
                using var fileStream = new FileStream(_bookingFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fileStream);
                var json = await reader.ReadToEndAsync();

                if (string.IsNullOrWhiteSpace(json))
                {
                    return [];
                }

                // Entries that fail to parse, lack times or are canceled come back null from
                // ParseBooking and are filtered out, so one bad entry does not discard the rest.
                return BookingJson.ParseArray(json)
                    .Select(ParseBooking)
                    .Where(b => b != null)
                    .ToList();
            }
            catch (Exception ex)
            {
                // An unreadable or half-written file is not an empty list: keep the last known bookings
                _logger.LogError(ex, "Error reading bookings from file - using the cached bookings");
                return _cachedBookings.ToList();
            }
        }

        /// <summary>
        /// Re-reads the booking file when its last write time has changed and
        /// refreshes the cache; otherwise returns the cached list.
        /// </summary>
        private async Task<List<Booking>> LoadBookingsFromFileAsync()
        {
            // A missing file maps to MinValue, which the second test treats as always stale, so
            // every call re-reads and yields an empty list. With an existing file, the read
            // happens only when the timestamp has moved.
            var writeTimeUtc = File.Exists(_bookingFilePath) ? File.GetLastWriteTimeUtc(_bookingFilePath) : DateTime.MinValue;
            if (writeTimeUtc != _lastFileWriteTimeUtc || writeTimeUtc == DateTime.MinValue)
            {
                _cachedBookings = await ReadBookingsFromFileAsync();
                _lastFileWriteTimeUtc = writeTimeUtc;
            }

            return _cachedBookings;
        }

        /// <summary>
        /// Rebuilds the JSON from the Booking objects and overwrites the whole file. Errors are
        /// logged and rethrown, so callers skip updating the cache and raising BookingChanged.
        /// </summary>
        private async Task SaveBookingsToFileAsync(List<Booking> bookings)
        {
            try
            {
                // Convert bookings to the expected JSON format
                var bookingsArray = new JArray();
                foreach (var booking in bookings)
                {
                    // Ensure times are explicitly UTC (Kind=Utc) before serialization.
                    // Without this, times may be serialized without a Z suffix and misinterpreted.
                    var startUtc = booking.StartTime.Kind == DateTimeKind.Utc
                        ? booking.StartTime
                        : DateTime.SpecifyKind(booking.StartTime, DateTimeKind.Utc);
                    var endUtc = booking.EndTime.Kind == DateTimeKind.Utc
                        ? booking.EndTime
                        : DateTime.SpecifyKind(booking.EndTime, DateTimeKind.Utc);

                    // The warning looks only at StartTime. In both fields SpecifyKind relabels
                    // without converting, so a Local 12:00 is written as 12:00:00.0000000Z.
                    if (booking.StartTime.Kind != DateTimeKind.Utc)
                    {
                        _logger.LogWarning("Booking {BookingId} has StartTime with Kind={Kind}, expected Utc. Forcing UTC Kind.",
                            booking.Id, booking.StartTime.Kind);
                    }

                    // Uses the field names ParseBooking reads back (uuid, startTime, endTime,
                    // state, spaces, player). The single spaces entry carries SpaceName, which may
                    // already be several names joined by commas. The trailing Z sends these times
                    // through the offset branch of ParseTimesToUtc on reload.
                    var bookingObject = new JObject
                    {
                        ["uuid"] = booking.Id,
                        ["startTime"] = startUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture),
                        ["endTime"] = endUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture),
                        ["state"] = booking.State,
                        ["spaces"] = new JArray(new JObject { ["name"] = booking.SpaceName }),
                        ["player"] = BookingJson.WritePlayer(booking.FirstName, booking.FullName, booking.Email)
                    };
                    _logger.LogDebug("Saving booking {BookingId}: StartTime UTC={StartTimeUtc}, Kind={Kind}, JSON={JsonTime}",
                        booking.Id, startUtc.ToString("yyyy-MM-dd HH:mm:ss"), startUtc.Kind, bookingObject["startTime"]);
                    bookingsArray.Add(bookingObject);
                }

                // Ensure directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(_bookingFilePath));

                // Write to file with UTF-8 (no BOM) to prevent JSON parsing errors on read
                using var fileStream = new FileStream(_bookingFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                using var writer = new StreamWriter(fileStream);
                await writer.WriteAsync(bookingsArray.ToString(Formatting.Indented));
                await writer.FlushAsync();
                // FileMode.Create truncated the old file when it was opened. A reader that catches
                // it half-written fails to parse it and falls back to the cache in
                // ReadBookingsFromFileAsync.
                await fileStream.FlushAsync();

                _logger.LogInformation("💾 Saved {Count} bookings to file with UTC times (Z suffix)", bookings.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save bookings to file");
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Reads the volatile flag without taking the lock.
        /// </summary>
        public bool BookingDataIsTrusted => _bookingDataIsTrusted;

        /// <summary>
        /// Serves the cache whenever it has entries, without checking the file, so only an empty
        /// cache reaches LoadBookingsFromFileAsync. The list returned is the cache instance itself.
        /// </summary>
        public async Task<List<Booking>> GetBookingsAsync()
        {
            if (_cachedBookings.Count > 0)
            {
                return _cachedBookings;
            }

            return await LoadBookingsFromFileAsync();
        }

        /// <summary>
        /// Gets the currently active booking
        /// </summary>
        public async Task<Booking?> GetCurrentBookingAsync()
        {
            // Merge receives the current UTC time. The first entry in the merged order with
            // IsActive set is returned, or null when none is active.
            var bookings = BookingSessions.Merge(await GetBookingsAsync(), DateTime.UtcNow);
            var activeBooking = bookings.FirstOrDefault(b => b.IsActive);

            _logger.LogDebug("Current booking check: {BookingId} (Found: {Found})",
                activeBooking?.Id ?? "None",
                activeBooking != null);

            return activeBooking;
        }

        /// <summary>
        /// Gets the next upcoming booking (not currently active)
        /// </summary>
        public async Task<Booking?> GetNextBookingAsync()
        {
            var now = DateTime.UtcNow;
            var bookings = BookingSessions.Merge(await GetBookingsAsync(), now);

            // The comparison is strict, so a booking starting at exactly this tick is not counted
            // as upcoming.
            var futureBookings = bookings.Where(b => b.StartTime > now).ToList();

            _logger.LogDebug("GetNextBookingAsync: Current UTC time: {UtcNow}, Total bookings: {TotalCount}, Future bookings: {FutureCount}",
                now.ToString("yyyy-MM-dd HH:mm:ss"), bookings.Count, futureBookings.Count);

            if (futureBookings.Any())
            {
                foreach (var b in futureBookings.Take(3))
                {
                    _logger.LogDebug("  Future booking: {Id} | Start: {StartTime} (UTC) | {MinutesUntilStart:F2} minutes from now",
                        b.Id,
                        b.StartTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        (b.StartTime - now).TotalMinutes);
                }
            }

            // Ordering by StartTime picks the earliest start regardless of the order Merge
            // returned.
            var nextBooking = futureBookings.OrderBy(b => b.StartTime).FirstOrDefault();

            _logger.LogDebug("GetNextBookingAsync: Next booking: {NextBooking}", nextBooking?.Id ?? "None");

            return nextBooking;
        }
        public async Task<Booking?> GetBookingEndingSoonAsync()
        {
            // Follows the same pattern as the current-booking query: the first merged entry with
            // IsEndingSoon set, or null.
            var endingSoonBooking = BookingSessions.Merge(await GetBookingsAsync(), DateTime.UtcNow)
                .FirstOrDefault(b => b.IsEndingSoon);

            _logger.LogDebug("GetBookingEndingSoonAsync: Ending soon booking: {EndingSoonBooking}", endingSoonBooking?.Id ?? "None");

            return endingSoonBooking;
        }
        #region API and Data Management

        /// <summary>
        /// Refreshes bookings from the API. No internet marks the data untrusted and keeps the
        /// cache. A successful fetch marks the data trusted, writes it through IDataService under
        /// the lock and reloads it from the file. It then raises BookingChanged only when Id or
        /// times differ from the previous cache. Any exception is logged and clears the trust flag.
        /// </summary>
        public async Task UpdateBookingsAsync()
        {
            try
            {
                _logger.LogDebug("Updating bookings from API...");

                // Store old bookings for comparison
                var oldBookings = _cachedBookings.ToList();

                // Skip the fetch when the device has no internet; cached bookings are preserved.
                if (!_apiService.IsInternetAvailable())
                {
                    _bookingDataIsTrusted = false;
                    _logger.LogWarning("Internet is not available - skipping booking update to preserve {CachedCount} cached bookings", oldBookings.Count);
                    return;
                }

                // Fetch from API
                var bookings = await _apiService.FetchBookingsAsync(default, false);
                _bookingDataIsTrusted = true;

                _logger.LogDebug("Fetched {RawCount} raw bookings", bookings.Count);

                // An empty result still replaces a non-empty cache; this branch only logs that it
                // happens.
                if (bookings.Count == 0 && oldBookings.Count > 0)
                {
                    _logger.LogInformation("API confirmed 0 bookings - replacing {OldCount} cached bookings",
                        oldBookings.Count);
                }

                // Save to file with UTC time, under the lock the SignalR handlers hold for the same file
                List<Booking> newBookings;
                await _fileLock.WaitAsync();
                try
                {
                    await _dataService.SaveBookingsAsync(bookings, _bookingFilePath, true);

                    // Force reload from file by invalidating the last write time
                    _lastFileWriteTimeUtc = DateTime.MinValue;

                    // Because the stored time was reset, this load always re-reads the file. It
                    // also assigns the result to _cachedBookings, so the cache holds the API data
                    // even when no change is reported below.
                    newBookings = await LoadBookingsFromFileAsync();
                }
                finally
                {
                    _fileLock.Release();
                }

                // Check if bookings have changed
                if (!BookingsEqual(oldBookings, newBookings))
                {
                    _logger.LogInformation("Bookings have changed. Old count: {OldCount}, New count: {NewCount}",
                        oldBookings.Count, newBookings.Count);

                    // Log details about active bookings
                    var now = DateTime.UtcNow;
                    // IsActive is read from the raw list here, not from the merged list the query
                    // methods use.
                    var activeBookings = newBookings.Where(b => b.IsActive).ToList();
                    _logger.LogInformation("Current time (UTC): {CurrentTime}, Active bookings: {ActiveCount}",
                        now.ToString("o"), activeBookings.Count);

                    foreach (var booking in activeBookings)
                    {
                        _logger.LogInformation("Active booking found: {Id} | {StartTime} - {EndTime}",
                            booking.Id, booking.StartTime, booking.EndTime);
                    }

                    // Notify subscribers
                    BookingChanged?.Invoke(this, new BookingChangedEventArgs(newBookings));
                }
                else
                {
                    _logger.LogDebug("No changes detected in bookings");
                }
            }
            catch (Exception ex)
            {
                _bookingDataIsTrusted = false;
                _logger.LogError(ex, "Failed to update bookings from API");
                // Continue using existing bookings rather than failing completely
                _logger.LogWarning("Continuing with existing cached bookings due to update failure");
            }
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Builds a Booking from one JSON entry. Space names are joined with commas; a missing or
        /// empty spaces array gives N/A, and a space without a name gives Unknown. Missing times or
        /// a canceled state yield null, and any exception is logged and yields null, so the
        /// caller's filter drops the entry.
        /// </summary>
        private Booking? ParseBooking(JToken? bookingToken)
        {
            try
            {
                // Get all spaces
                string spaceName = "N/A";
                if (bookingToken["spaces"] is JArray spacesArray && spacesArray.Any())
                {
                    spaceName = string.Join(", ", spacesArray.Select(s => (string)s["name"] ?? "Unknown"));
                }

                var (firstName, fullName, email) = BookingJson.ReadPlayer(bookingToken["player"]);

                // Parse UTC times
                var startTimeString = (string)bookingToken["startTime"];
                var endTimeString = (string)bookingToken["endTime"];

                if (string.IsNullOrEmpty(startTimeString) || string.IsNullOrEmpty(endTimeString))
                {
                    _logger.LogWarning("Booking {Id} has missing time fields", (string)bookingToken["uuid"] ?? "Unknown");
                    return null;
                }

                // Skip canceled bookings — the backend sets State to "Canceled" when a player cancels
                if (string.Equals((string)bookingToken["state"] ?? string.Empty, "canceled", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("⏭️ Skipping canceled booking {Id}", (string)bookingToken["uuid"] ?? "Unknown");
                    return null;
                }

                _logger.LogDebug("Parsing booking {BookingId}: Raw startTime='{StartTimeString}'",
                    (string)bookingToken["uuid"] ?? "Unknown",
                    startTimeString);

                // Both strings are non-empty by this point, which is what the null-forgiving
                // operator on the end string asserts.
                var (startTimeUtc, endTimeUtc) = ParseTimesToUtc(startTimeString, endTimeString!);

                _logger.LogDebug("Parsed booking {BookingId}: UTC startTime={UtcStart}, Kind={Kind}",
                    (string)bookingToken["uuid"] ?? "Unknown",
                    startTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"),
                    startTimeUtc.Kind);

                // Id and State fall back to empty strings rather than null when uuid or state is
                // absent.
                return new Booking
                {
                    Id = (string)bookingToken["uuid"] ?? string.Empty,
                    StartTime = startTimeUtc,
                    EndTime = endTimeUtc,
                    SpaceName = spaceName,
                    FirstName = firstName,
                    FullName = fullName,
                    Email = email,
                    State = (string)bookingToken["state"] ?? string.Empty
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse booking: {BookingData}", bookingToken.ToString());
                return null;
            }
        }

        /// <summary>
        /// Treats the lists as equal when the counts match and each old entry has a new entry with
        /// the same Id, StartTime and EndTime. Names, state and space are not compared, so a change
        /// only in those fields raises no BookingChanged from UpdateBookingsAsync.
        /// </summary>
        private bool BookingsEqual(List<Booking> old, List<Booking> @new)
        {
            return old.Count == @new.Count &&
                   old.All(o => @new.Any(n =>
                       n.Id == o.Id &&
                       n.StartTime == o.StartTime &&
                       n.EndTime == o.EndTime));
        }

        #endregion
    }
}
