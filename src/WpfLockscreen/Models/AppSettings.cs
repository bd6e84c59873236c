/*
 * Holds the lock screen's configurable behaviour as a JSON-mapped settings object. It covers
 * booking windows, pause and settings codes, display text, theme, language, ad rotation, polling
 * intervals and time-based warnings. Newtonsoft.Json builds it with the parameterless constructor
 * and overwrites only the properties present in the payload, so every absent key keeps its
 * initializer value. CreateDefault returns a fresh instance with those same values set explicitly.
 */
using Newtonsoft.Json;

namespace WpfLockscreen.Models
{
    /// <summary>
    /// Application settings fetched from the API - configurable behavior without rebuilding
    /// </summary>
    public class AppSettings
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("clientId")]
        public int ClientId { get; set; }

        /// <summary>
        /// Plain string rather than Guid, so either identifier kind described below deserializes
        /// without conversion.
        /// </summary>
        [JsonProperty("spaceId")]
        public string? SpaceId { get; set; }
        // Can be space UUID (more specific) or course UUID/Facility ID (applies to all simulators)

        [JsonProperty("simulatorName")]
        public string? SimulatorName { get; set; }

        [JsonProperty("overrideFields")]
        public List<string>? OverrideFields { get; set; }

        /// <summary>
        /// No bounds check here; a payload value of 0 or a negative number is stored as-is.
        /// </summary>
        [JsonProperty("bookingFetchLimit")]
        public int BookingFetchLimit { get; set; } = 2000;

        /// <summary>
        /// Same 5-minute default as Booking's static unlock window. Booking's copy changes only
        /// when Booking.SetUnlockMinutesBeforeBooking is called, and that method rejects negatives.
        /// </summary>
        [JsonProperty("unlockBeforeBookingMinutes")]
        public int UnlockBeforeBookingMinutes { get; set; } = 5;

        [JsonProperty("unlockAfterBookingMinutes")]
        public int UnlockAfterBookingMinutes { get; set; } = 0;

        [JsonProperty("thanksWindowMinutes")]
        public int ThanksWindowMinutes { get; set; } = 5;

        /// <summary>
        /// Starts as an empty, non-null list, so it can be enumerated even when the payload omits
        /// the key.
        /// </summary>
        [JsonProperty("thanksWindowText")]
        public List<string> ThanksWindowText { get; set; } = new();

        /// <summary>
        /// Matches Booking's default timer window of 5. Booking.SetTimerWindowMinutes throws on a
        /// negative value, so a negative here would fail if passed on to it.
        /// </summary>
        [JsonProperty("timerWindowMinutes")]
        public int TimerWindowMinutes { get; set; } = 5;

        [JsonProperty("scheduleChangeWarningSeconds")]
        public int ScheduleChangeWarningSeconds { get; set; } = 60;

        [JsonProperty("bookingUrl")]
        public string? BookingUrl { get; set; } = "lordator.io";

        [JsonProperty("showBookingNames")]
        public bool ShowBookingNames { get; set; } = true;

        [JsonProperty("pjLinkEnabled")]
        public bool PjLinkEnabled { get; set; } = true;

        /// <summary>
        /// Codes are kept as strings, so leading zeros survive; each of the three codes has its own
        /// default.
        /// </summary>
        [JsonProperty("pauseCode")]
        public string? PauseCode { get; set; } = "1234";

        [JsonProperty("settingsCode")]
        public string? SettingsCode { get; set; } = "9999";

        [JsonProperty("longPauseCode")]
        public string? LongPauseCode { get; set; } = "5555";

        /// <summary>
        /// Opening and closing times are raw strings; no format is parsed or checked in this class.
        /// </summary>
        [JsonProperty("openingTime")]
        public string? OpeningTime { get; set; }

        [JsonProperty("closingTime")]
        public string? ClosingTime { get; set; }

        [JsonProperty("themeColor")]
        public string? ThemeColor { get; set; } = null;

        [JsonProperty("language")]
        public string? Language { get; set; } = "en-US";

        [JsonProperty("use24HourClock")]
        public bool Use24HourClock { get; set; } = false;

        [JsonProperty("helpPromptText")]
        public string? HelpPromptText { get; set; } = "Need help?";

        [JsonProperty("phoneNumber")]
        public string? PhoneNumber { get; set; } = "123-12 34 56";

        [JsonProperty("showPhoneIcon")]
        public bool ShowPhoneIcon { get; set; } = true;

        [JsonProperty("unlockInfoText")]
        public string? UnlockInfoText { get; set; } = null;

        [JsonProperty("enableAdvertisements")]
        public bool EnableAdvertisements { get; set; } = true;

        [JsonProperty("adRotationIntervalSeconds")]
        public int AdRotationIntervalSeconds { get; set; } = 60;

        [JsonProperty("apiRefreshIntervalSeconds")]
        public int ApiRefreshIntervalSeconds { get; set; } = 30;

        [JsonProperty("apiTimeoutSeconds")]
        public int ApiTimeoutSeconds { get; set; } = 30;

        [JsonProperty("enableDebugLogging")]
        public bool EnableDebugLogging { get; set; } = false;

        [JsonProperty("customSettingsJson")]
        public string? CustomSettingsJson { get; set; } = null;

        /// <summary>
        /// Deserialized through TimeBasedWarningsConverter instead of default list handling; the
        /// empty-list initializer remains only when the key is absent.
        /// </summary>
        [JsonProperty("timeBasedWarnings")]
        [JsonConverter(typeof(TimeBasedWarningsConverter))]
        public List<TimeBasedWarning> TimeBasedWarnings { get; set; } = new();

        /// <summary>
        /// Non-nullable, so a payload without this timestamp leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; }

        [JsonProperty("updatedBy")]
        public string? UpdatedBy { get; set; }

        /// <summary>
        /// Sets only the tunable fields. Id and ClientId stay 0, SpaceId, SimulatorName,
        /// OverrideFields, opening and closing times and UpdatedBy stay null, both timestamps stay
        /// DateTime.MinValue, and both lists stay empty.
        /// </summary>
        public static AppSettings CreateDefault()
        {
            return new AppSettings
            {
                BookingFetchLimit = 2000,
                UnlockBeforeBookingMinutes = 5,
                UnlockAfterBookingMinutes = 0,
                ThanksWindowMinutes = 5,
                TimerWindowMinutes = 5,
                ScheduleChangeWarningSeconds = 60,
                BookingUrl = "lordator.io",
                ShowBookingNames = true,
                PjLinkEnabled = true,
                PauseCode = "1234",
                SettingsCode = "9999",
                LongPauseCode = "5555",
                ThemeColor = null,
                Language = "en-US",
                Use24HourClock = false,
                HelpPromptText = "Need help?",
                PhoneNumber = "123-12 34 56",
                ShowPhoneIcon = true,
                UnlockInfoText = null,
                EnableAdvertisements = true,
                AdRotationIntervalSeconds = 60,
                ApiRefreshIntervalSeconds = 30,
                ApiTimeoutSeconds = 30,
                EnableDebugLogging = false,
                CustomSettingsJson = null
            };
        }
    }

}
