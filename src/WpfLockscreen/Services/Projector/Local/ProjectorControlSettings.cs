/*
 * Turns the PJLink section of configuration into the timing limits used by the projector
 * automation. Each property reads its value again on every access rather than caching it, so each
 * use sees the configuration as it is at that moment.
 */
using Microsoft.Extensions.Configuration;

namespace WpfLockscreen.Services.Projector.Local;

/// <summary>
/// Every number that decides when the switch may click lives in one place.
///
/// The five minute change floor protects the lamp from being switched too often.
/// The fifteen minute lead brings the projector up before a booking begins. The
/// one hour idle window is there so that a brief gap between two bookings does
/// not cost a lamp strike.
///
/// Configuration reads from "PJLink:&lt;SettingName&gt;"; the defaults are used
/// on anything else, and a value below the minimum is raised to it.
/// </summary>
public sealed class ProjectorControlSettings
{
    private readonly IConfiguration _configuration;

    public ProjectorControlSettings(IConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>Minimum time between power transitions.</summary>
    public TimeSpan MinStateChange => TimeSpan.FromSeconds(GetInt("MinStateChangeSeconds", 300, minimum: 0));

    /// <summary>How early the projector is brought up of its own accord.</summary>
    public TimeSpan AutoOnLead => TimeSpan.FromMinutes(GetInt("AutoOnLeadMinutes", 15, minimum: 0));

    /// <summary>How long a bay may sit empty before the projector is taken with it.</summary>
    public TimeSpan AutoOffIdle => TimeSpan.FromMinutes(GetInt("AutoOffIdleMinutes", 60, minimum: 0));

    /// <summary>
    /// Longest an unconfirmed status is believed after the projector stops
    /// answering.
    /// </summary>
    public TimeSpan StatusStale => TimeSpan.FromSeconds(GetInt("StatusStaleSeconds", 180, minimum: 5));

    /// <summary>
    /// How long a manual command holds against the automation.
    /// </summary>
    public int ManualOverrideMinutes => GetInt("ManualOverrideMinutes", 120, minimum: 1);

    /// <summary>
    /// A value that is missing or not a whole number takes the default, and the result is then
    /// clamped by Math.Max. For example, "abc" for MinStateChangeSeconds gives 300 seconds, "-30"
    /// gives 0, and a StatusStaleSeconds of "2" becomes 5. No upper bound is applied, so a very
    /// large count passes through unchanged.
    /// </summary>
    private int GetInt(string key, int fallback, int minimum)
    {
        var raw = _configuration["PJLink:" + key];
        var value = int.TryParse(raw, out var parsed) ? parsed : fallback;
        return Math.Max(minimum, value);
    }
}
