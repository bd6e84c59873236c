/*
 * Defines the status report a screen sends and the acknowledgement it receives back.
 * ScreenStatusRequest carries identity, lock and usage state, uptime, boot time and version. It
 * also has optional session, sequence, reason, capture-time and transport fields that identify a
 * single report. StatusReportAck.Parse turns a response body into an ack. An empty, non-object or
 * malformed body becomes a legacy ack, and IsLegacy is true whenever no sequence came back. The
 * request properties carry no JsonProperty attributes, so their JSON names follow the serializer's
 * naming settings.
 */
using System;
using Newtonsoft.Json;

namespace WpfLockscreen.Models
{
    /// <summary>
    /// Model for screen status reporting to Fundamentals Click.
    /// Sent to POST /api/simulator/status.
    ///
    /// The full diagnostic shape is available via /api/screens/status/diagnostic
    /// (DiagnosticStatusRequest), which has all the same base fields plus booking details.
    /// </summary>
    public class ScreenStatusRequest
    {
        /// <summary>
        /// System course UUID - references the physical course/facility (one per client server)
        /// Set by LordaTorToken registry entry. May differ from spaceId if course has multiple simulators.
        /// </summary>
        public string CourseId { get; set; } = string.Empty;

        /// <summary>
        /// Space UUID of the screen returning its status
        /// </summary>
        public string SpaceId { get; set; } = string.Empty;

        /// <summary>
        /// Space/screen name as configured in the booking system
        /// </summary>
        public string SpaceName { get; set; } = string.Empty;

        /// <summary>
        /// Course/facility name
        /// </summary>
        public string CourseName { get; set; } = string.Empty;

        /// <summary>
        /// True when screen is on, false when screen is off.
        /// </summary>
        public bool IsOnline { get; set; }

        /// <summary>
        /// True when lock screen is actively displayed over content
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// True when a player is using the simulator (state == "playing" from BayStatusChanged).
        /// </summary>
        public bool IsInUse { get; set; }

        /// <summary>
        /// System uptime — how long Windows has been running.
        /// Serialized by Fundamentals as "HH:mm:ss". Used to detect reboots and
        /// distinguish deliberate operator restarts from crashes.
        /// </summary>
        public TimeSpan SystemUptime { get; set; }

        /// <summary>
        /// Exact UTC boot time derived from Environment.TickCount64.
        /// Sub-second accurate. Fundamentals server uses this to detect reboots —
        /// if boot time drifts between reports, the machine was restarted.
        /// This is the PRIMARY reboot detection mechanism on the server side.
        /// </summary>
        public DateTime LastBootTimeUtc { get; set; }

        /// <summary>
        /// Application version (e.g., "3.1.4.0+build.123").
        /// Reported as part of the no-apply-without-relaunch doctrine — by the
        /// time /api/app/version sees this value, the app has actually been relaunched.
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// UTC timestamp when this report was captured
        /// </summary>
        public DateTime Timestamp { get; set; }

        // Status-ack contract. Each lifecycle event generates a fresh session_id,
        // monotonic_seq, and capture timestamp. The server stamps its receive time and
        // echoes the envelope back; if the echo doesn't match, the client treats the
        // report as un-acked and retries through the durable outbox.
        public string? ReportSessionId { get; set; }
        public DateTime? SessionStartedUtc { get; set; }
        /// <summary>
        /// Nullable long; StatusReportAck.IsLegacy depends on the echoed Sequence, not on this
        /// field.
        /// </summary>
        public long? ReportSequence { get; set; }
        public string? Reason { get; set; }           // trigger name, e.g. "LockScreenShown"
        public DateTime? CapturedAtUtc { get; set; }
        public string? Transport { get; set; }        // "signalr" or "http"
    }

    /// <summary>
    /// Response body from POST /api/simulator/status. The client reads
    /// this back so it can mark a report as cleanly delivered rather than
    /// treating any 200 with an empty body as equally successful.
    ///
    /// Legacy servers do not send a body — <see cref="IsLegacy"/> is true when
    /// the echo fields are absent and the client falls back to echo-free
    /// success semantics for a bounded window.
    /// </summary>
    public sealed class StatusReportAck
    {
        /// <summary>
        /// Defaults to true, so both Legacy() and a body without an accepted key read as accepted.
        /// </summary>
        [JsonProperty("accepted")]
        public bool Accepted { get; set; } = true;

        [JsonProperty("reason")]
        public string? Reason { get; set; }

        [JsonProperty("sessionId")]
        public string? SessionId { get; set; }

        [JsonProperty("sequence")]
        public long? Sequence { get; set; }

        [JsonProperty("isLocked")]
        public bool? IsLocked { get; set; }

        [JsonProperty("acceptedAtUtc")]
        public DateTime? AcceptedAtUtc { get; set; }

        /// <summary>
        /// Decided by Sequence alone: a body such as {"accepted": false} with no sequence still
        /// counts as legacy, and ToString then prints legacy-ok.
        /// </summary>
        [JsonIgnore]
        public bool IsLegacy => Sequence == null;

        /// <summary>
        /// Every field is left at its default: Accepted is true and the rest are null, so IsLegacy
        /// is true.
        /// </summary>
        public static StatusReportAck Legacy() => new StatusReportAck();

        public static StatusReportAck Parse(string? json)
        {
            // A null, empty or whitespace body returns a legacy ack instead of being parsed.
            if (string.IsNullOrWhiteSpace(json)) return Legacy();
            try
            {
                // The as-cast turns valid JSON that is not an object, such as an array or a bare
                // number, into null, which falls back to Legacy on the next line.
                var jObject = Newtonsoft.Json.Linq.JToken.Parse(json) as Newtonsoft.Json.Linq.JObject;
                if (jObject == null) return Legacy();
                // ToObject sets only the keys present, so missing fields keep the class defaults;
                // a null result also falls back to Legacy.
                return jObject.ToObject<StatusReportAck>() ?? Legacy();
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // Malformed text (JsonReaderException) and type mismatches in ToObject
                // (JsonSerializationException) both derive from JsonException and end here; other
                // exception types propagate.
                return Legacy();
            }
        }

        /// <summary>
        /// Example: Accepted false, Reason "stale", SessionId "s1", Sequence 7 and IsLocked true
        /// print "rejected:stale session=s1 seq=7 locked=True".
        /// </summary>
        public override string ToString() =>
            IsLegacy
                ? "legacy-ok"
                : $"{(Accepted ? "accepted" : "rejected:" + Reason)} session={SessionId} seq={Sequence} locked={IsLocked}";
    }
}
