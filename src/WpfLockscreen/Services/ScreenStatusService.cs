using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WpfLockscreen.Models;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen.Services
{
    public class ScreenStatusService : IDisposable
    {
        private readonly IApiService _apiService;
        private readonly ISignalRService _signalRService;
        private readonly IConfigurationService _configService;
        private readonly IBookingService _bookingService;
        private readonly IProjectorController _projectorController;
        private readonly IWindowManager _windowManager;
        private readonly ILogger<ScreenStatusService> _logger;

        private readonly System.Threading.Timer _statusTimer;
        private readonly System.Threading.Timer _heartbeatTimer;
        private readonly LockStateReporter _reporter;
        private readonly TimeSpan _updateInterval = TimeSpan.FromMinutes(5);

        // How often a status report is proven to be delivered even when the lock state
        // never changes, so a dropped report does not go unnoticed for a whole 5-minute cycle.
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan DeliveryWait = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ImmediateSendMinInterval = TimeSpan.FromSeconds(60);

        private DateTime _lastImmediateSendUtc = DateTime.MinValue;

        public ScreenStatusService(
            IApiService apiService,
            ISignalRService signalRService,
            IConfigurationService configService,
            IBookingService bookingService,
            IProjectorController projectorController,
            IWindowManager windowManager,
            ILogger<ScreenStatusService> logger)
        {
            _apiService = apiService;
            _signalRService = signalRService;
            _configService = configService;
            _bookingService = bookingService;
            _projectorController = projectorController;
            _windowManager = windowManager;
            _logger = logger;

            _reporter = new LockStateReporter(SendReportAsync, logger);

            _windowManager.LockTransitioned += OnLockTransitioned;
            _signalRService.OnConnectionStatusChanged += OnSignalRConnectionStatusChanged;

            _statusTimer = new System.Threading.Timer(OnTimerElapsed, null, _updateInterval, _updateInterval);
            _heartbeatTimer = new System.Threading.Timer(_ => Heartbeat(), null, HeartbeatInterval, HeartbeatInterval);

            _logger.LogInformation("ScreenStatusService initialized: session {Session}, full update every {Interval}, heartbeat every {Heartbeat} (IsLocked={IsLocked})",
                _reporter.SessionId, _updateInterval, HeartbeatInterval, _windowManager.IsLocked);

            // Report the current state immediately.
            _ = ReportAsync(_reporter.ReserveSequence(), _windowManager.IsLocked, null, "startup");
        }

        /// <summary>
        /// This process's report session identity.
        /// </summary>
        public string ReportSessionId => _reporter.SessionId;

        private async void OnTimerElapsed(object? state)
        {
            await SendStatusUpdateAsync("Timer elapsed");
        }

        private void OnLockTransitioned(object? sender, LockTransition transition)
        {
            var sequence = _reporter.ReserveSequence();
            // Fire-and-forget: the reporter serializes sends and any failure is owned
            // (and retried) by the reporter, not by this caller.
            _ = ReportAsync(sequence, transition.IsLocked, null, transition.Reason);
        }

        private void OnSignalRConnectionStatusChanged(string status)
        {
            if (status == "Connected")
            {
                _reporter.Wake();
                _reporter.Resend();
            }
        }

        /// <summary>
        /// Proves no report has been lost. The reported state is always the window's actual
        /// state - if they differ, something tried to report a lock state it never applied,
        /// and the window is what is really on screen.
        /// </summary>
        private void Heartbeat()
        {
            try
            {
                var isLocked = _windowManager.IsLocked;
                var reported = _reporter.Latest;

                if (reported == null || reported.IsLocked != isLocked)
                {
                    _logger.LogWarning("[STATUS-REPORT] Heartbeat found reported locked={Reported} but window is locked={Confirmed} - reporting the window",
                        reported?.IsLocked, isLocked);

                    // The state is read again after the sequence is reserved, so a lock transition
                    // in between cannot leave its older state under the newer sequence.
                    _ = ReportAsync(_reporter.ReserveSequence(), _windowManager.IsLocked, null, "heartbeat reconcile");
                    return;
                }

                _reporter.Resend();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Status heartbeat failed");
            }
        }

        /// <summary>
        /// Builds a report carrying the window's confirmed state and hands it to the
        /// reporter - the single path every status report takes.
        /// </summary>
        private async Task<bool> ReportAsync(long sequence, bool isLocked, bool? isInUse, string reason)
        {
            try
            {
                var inUse = isInUse ?? await IsInUseAsync().ConfigureAwait(false);
                return await _reporter.Submit(_reporter.Create(sequence, isLocked, inUse, reason)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to queue status report ({Reason})", reason);
                return false;
            }
        }

        private async Task<bool> IsInUseAsync()
        {
            try
            {
                var booking = await _bookingService.GetCurrentBookingAsync().ConfigureAwait(false);
                return booking != null;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not read current booking for IsInUse");
                return false;
            }
        }

        public Task NotifyLockStateChangedAsync(bool isLocked, bool isInUse, string reason)
        {
            return SendLightweightStatusUpdateAsync(isLocked, isInUse, reason);
        }

        public async Task SendStatusUpdateAsync(string trigger = "Unknown")
        {
            try
            {
                var sequence = _reporter.ReserveSequence();

                var statusRequest = await BuildDiagnosticStatusRequestAsync(trigger);
                if (statusRequest == null)
                {
                    _logger.LogWarning("Could not build status request, missing configuration");
                    return;
                }

                // Reported state is the window's actual state, not whatever the caller assumed.
                var report = _reporter.Create(sequence, statusRequest.IsLocked, statusRequest.IsInUse, trigger);

                // Bounded wait: a delivery that never completes must not stall the timer
                // thread - the report still reaches the reporter, which keeps owning
                // delivery and retries after this returns.
                if (!await LockStateReporter.WaitAsync(_reporter.Submit(report), DeliveryWait))
                {
                    _logger.LogWarning("Status update not confirmed within {Seconds}s (Trigger={Trigger}) - delivery continues in the background",
                        DeliveryWait.TotalSeconds, trigger);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending status update");
            }
        }

        /// <summary>
        /// The reporter's single send operation: one report, one transport, truthful outcome.
        /// No fallback on a definitive rejection - "accepted": false arrives only on a
        /// successful two-way exchange, so the server has definitively judged the report
        /// (stale, or not from the session owner) and retrying elsewhere cannot help.
        /// </summary>
        private async Task<ReportResult> SendReportAsync(LockReport report, CancellationToken cancellationToken)
        {
            var request = BuildStatusRequest(report);
            if (request == null)
            {
                return ReportResult.Fail("none", "SimulatorId or FacilityId not configured");
            }

            string? signalRError = null;

            if (_signalRService.IsConnected)
            {
                try
                {
                    request.Transport = "SignalR";
                    var ack = await _signalRService.SendStatusReportAsync(request, cancellationToken).ConfigureAwait(false);
                    return Interpret(ack, report, request);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    throw; // cancelled deliberately - the reporter is converging on a newer report
                }
                catch (Exception ex)
                {
                    signalRError = ex.Message;
                    _logger.LogDebug(ex, "Status report seq={Sequence} failed over SignalR - trying HTTP", report.Sequence);
                }
            }

            if (!_apiService.IsInternetAvailable())
            {
                return ReportResult.Fail("none", signalRError ?? "SignalR disconnected and no internet");
            }

            request.Transport = "HTTP";
            var httpAck = await _apiService.PostStatusReportAsync(request, cancellationToken).ConfigureAwait(false);

            return httpAck == null
                ? ReportResult.Fail("HTTP", signalRError == null ? "HTTP post failed" : $"SignalR: {signalRError}; HTTP post failed")
                : Interpret(httpAck, report, request);
        }

        /// <summary>
        /// Converts a server verdict into the reporter's outcome model. Only an explicit
        /// verdict is "delivered" - a transport error is never read as acceptance.
        /// </summary>
        private ReportResult Interpret(StatusReportAck ack, LockReport report, ScreenStatusRequest request)
        {
            var transport = request.Transport ?? "none";

            if (ack.Accepted)
            {
                // A server that understands the envelope must echo the state we sent - a
                // mismatch would mean the backend stored something other than what we meant.
                if (!ack.IsLegacy && ack.IsLocked != null && ack.IsLocked != report.IsLocked)
                {
                    _logger.LogWarning("[STATUS-REPORT] Server accepted seq={Sequence} but echoed locked={Echoed}, sent locked={Sent} (simulator {SpaceId})",
                        report.Sequence, ack.IsLocked, report.IsLocked, request.SpaceId);
                }

                return new ReportResult(ReportOutcome.Accepted, transport, $"{ack} space={request.SpaceId}");
            }

            return ack.Reason switch
            {
                "stale" => new ReportResult(ReportOutcome.Superseded, transport, ack.ToString()),
                "session_not_owner" => new ReportResult(ReportOutcome.SessionNotOwner, transport, ack.ToString()),
                _ => ReportResult.Fail(transport, ack.ToString())
            };
        }

        /// <summary>The clean envelope: uniform identity plus the confirmed lock state.</summary>
        private ScreenStatusRequest? BuildStatusRequest(LockReport report)
        {
            var simulatorId = _configService.GetConfigValue("SimulatorId");
            var courseId = _configService.GetConfigValue("FacilityId");

            if (string.IsNullOrEmpty(simulatorId) || string.IsNullOrEmpty(courseId))
            {
                return null;
            }

            var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);

            return new ScreenStatusRequest
            {
                IsOnline = true,
                CourseId = courseId,
                SpaceId = simulatorId,
                SpaceName = _configService.SimulatorName,
                CourseName = _configService.GetConfigValue("FacilityName") ?? "Unknown Facility",
                IsLocked = report.IsLocked,
                IsInUse = report.IsInUse,
                Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
                Timestamp = DateTime.UtcNow,
                SystemUptime = uptime,
                LastBootTimeUtc = DateTime.UtcNow - uptime,
                ReportSessionId = report.SessionId,
                SessionStartedUtc = report.SessionStartedUtc,
                ReportSequence = report.Sequence,
                Reason = report.Reason,
                CapturedAtUtc = report.CapturedAtUtc
            };
        }

        /// <summary>
        /// Builds the diagnostic envelope with booking and time details. Lock-state reports
        /// themselves are sent with the clean envelope (<see cref="SendReportAsync"/>).
        /// </summary>
        private async Task<DiagnosticStatusRequest?> BuildDiagnosticStatusRequestAsync(string trigger)
        {
            try
            {
                var simulatorId = _configService.GetConfigValue("SimulatorId");
                var facilityId = _configService.GetConfigValue("FacilityId");
                var simulatorName = _configService.SimulatorName;
                var facilityName = _configService.GetConfigValue("FacilityName") ?? "Unknown Facility";

                if (string.IsNullOrEmpty(simulatorId) || string.IsNullOrEmpty(facilityId))
                {
                    _logger.LogError("SimulatorId or FacilityId not configured");
                    return null;
                }

                var allBookings = await _bookingService.GetBookingsAsync();
                var currentBooking = await _bookingService.GetCurrentBookingAsync();
                var isInUse = currentBooking != null;

                var isLocked = _windowManager.IsLocked;
                var appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";

                // Detect anomalies: booking found but IsInUse is false
                var nowUtc = DateTime.UtcNow;
                var nowLocal = DateTime.Now;
                bool anomalyDetected = false;
                string? anomalyDescription = null;

                var activeBookings = allBookings.Where(b => b.IsActive).ToList();
                if (!isInUse && activeBookings.Count > 0)
                {
                    var booking = activeBookings.First();
                    anomalyDetected = true;
                    anomalyDescription = $"Booking {booking.Id} has IsActive=true but IsInUse=false. " +
                                        $"Booking times: {booking.StartTime:yyyy-MM-dd HH:mm:ss} - {booking.EndTime:yyyy-MM-dd HH:mm:ss} (Kind: {booking.StartTime.Kind})";

                    _logger.LogWarning("[ANOMALY] Booking {BookingId} IsActive=true but IsInUse=false | Start: {Start} | End: {End} | Now (UTC): {Now}",
                        booking.Id, booking.StartTime, booking.EndTime, nowUtc);
                }

                // Detect booking time kind issues
                var unspecifiedKindBookings = allBookings.Where(b => b.StartTime.Kind == DateTimeKind.Unspecified || b.EndTime.Kind == DateTimeKind.Unspecified).ToList();
                if (unspecifiedKindBookings.Count > 0)
                {
                    // Flag for backend
                    AddAnomaly($"{unspecifiedKindBookings.Count} booking(s) have Unspecified DateTimeKind (potential timezone issue)");
                }

                // Check if current booking is null but there are active bookings (another anomaly type)
                if (currentBooking == null)
                {
                    var activeNow = allBookings.Where(b => b.IsActive).ToList();
                    if (activeNow.Any())
                    {
                        AddAnomaly("GetCurrentBookingAsync returned null but allBookings contains active bookings");
                    }
                }

                void AddAnomaly(string msg)
                {
                    anomalyDetected = true;
                    anomalyDescription = string.IsNullOrEmpty(anomalyDescription) ? msg : $"{anomalyDescription}; {msg}";
                }

                var statusRequest = new DiagnosticStatusRequest
                {
                    IsOnline = true,
                    CourseId = facilityId,
                    SpaceId = simulatorId,
                    SpaceName = simulatorName,
                    CourseName = facilityName,
                    IsLocked = isLocked,
                    IsInUse = isInUse,
                    Version = appVersion,
                    Timestamp = nowUtc,
                    Trigger = trigger,
                    TotalBookings = allBookings.Count,
                    SignalRStatus = _signalRService?.IsConnected == true ? "Connected" : "Disconnected",
                    AnomalyDetected = anomalyDetected,
                    AnomalyDescription = anomalyDescription,
                    TimeInfo = new TimeContext
                    {
                        UtcNow = nowUtc,
                        LocalNow = nowLocal,
                        TimeZoneId = TimeZoneInfo.Local.Id,
                        TimeZoneDisplayName = TimeZoneInfo.Local.DisplayName,
                        UtcOffset = TimeZoneInfo.Local.GetUtcOffset(nowLocal).ToString()
                    },
                    CurrentBooking = currentBooking != null ? CreateBookingDiagnostic(currentBooking, nowUtc) : null,
                    AllBookings = allBookings.Select(b => CreateBookingDiagnostic(b, nowUtc)).ToList()
                };

                if (anomalyDetected)
                {
                    _logger.LogWarning("[ANOMALY] {Description} | Trigger: {Trigger} | IsLocked: {IsLocked} | IsInUse: {IsInUse} | Bookings: {Count}",
                        anomalyDescription, trigger, isLocked, isInUse, allBookings.Count);
                }

                return statusRequest;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error building diagnostic status request");
                return null;
            }
        }

        private static BookingDiagnostic CreateBookingDiagnostic(Booking booking, DateTime nowUtc)
        {
            return new BookingDiagnostic
            {
                Id = booking.Id,
                StartTimeUtc = booking.StartTime,
                EndTimeUtc = booking.EndTime,
                StartTimeLocal = booking.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                EndTimeLocal = booking.EndTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                StartTimeKind = booking.StartTime.Kind.ToString(),
                EndTimeKind = booking.EndTime.Kind.ToString(),
                IsActive = booking.IsActive,
                IsUpcoming = booking.IsUpcoming,
                IsEndingSoon = booking.IsEndingSoon,
                MinutesUntilEnd = (booking.EndTime - nowUtc).TotalMinutes,
                MinutesUntilStart = (booking.StartTime - nowUtc).TotalMinutes,
                PlayerName = booking.FullName
            };
        }

        public async Task SendImmediateStatusUpdateAsync(string reason = "Immediate update")
        {
            var now = DateTime.UtcNow;
            var sinceLastSend = now - _lastImmediateSendUtc;

            // Rapid lock/unlock transitions would otherwise re-POST the full diagnostic
            // snapshot on every tick. Coalesce the immediate ones within this window.
            if (sinceLastSend < ImmediateSendMinInterval)
            {
                _logger.LogDebug("Immediate status update coalesced ({Reason}) - last full send {Seconds:F0}s ago", reason, sinceLastSend.TotalSeconds);
                return;
            }

            _lastImmediateSendUtc = now;

            _logger.LogDebug("Sending immediate status update: {Reason}", reason);
            await SendStatusUpdateAsync(reason);
        }

        public async Task SendLightweightStatusUpdateAsync(bool isLocked, bool isInUse, string trigger)
        {
            var sequence = _reporter.ReserveSequence();

            // The window's actual state is authoritative. If it differs from what this call
            // claims, something tried to report a lock state that was not applied - report
            // the window, never the fiction.
            var confirmed = _windowManager.IsLocked;
            if (confirmed != isLocked)
            {
                _logger.LogWarning("[LOCK-DESYNC] '{Trigger}' reported locked={Claimed}, but the window is locked={Confirmed}. Reporting the window.",
                    trigger, isLocked, confirmed);
            }

            var delivered = await LockStateReporter.WaitAsync(ReportAsync(sequence, confirmed, isInUse, trigger), TimeSpan.FromSeconds(2));

            _logger.LogInformation("Lightweight status update ({Trigger}): IsLocked={IsLocked}, IsInUse={IsInUse}, Delivered={Delivered}",
                trigger, confirmed, isInUse, delivered);
        }

        public void Start()
        {
            _statusTimer.Change(_updateInterval, _updateInterval);
            _heartbeatTimer.Change(HeartbeatInterval, HeartbeatInterval);
            _logger.LogInformation("Screen status updates started");
        }

        public void Stop()
        {
            _statusTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _heartbeatTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _logger.LogInformation("Screen status updates stopped");
        }

        public void Dispose()
        {
            _windowManager.LockTransitioned -= OnLockTransitioned;
            _signalRService.OnConnectionStatusChanged -= OnSignalRConnectionStatusChanged;

            _statusTimer?.Dispose();
            _heartbeatTimer?.Dispose();
            _reporter.Dispose();

            _logger.LogDebug("ScreenStatusService disposed");
        }
    }
}
