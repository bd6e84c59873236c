using Newtonsoft.Json;

namespace WpfLockscreen.Models;

/// <summary>
/// SignalR message for pause/break events from the API
/// </summary>
public class ApiPauseMessage
{
    /// <summary>
    /// Whether the system is paused
    /// </summary>
    [JsonProperty("isPaused")]
    public bool IsPaused { get; set; }

    /// <summary>
    /// Pause until this time (if paused)
    /// </summary>
    [JsonProperty("pauseUntil")]
    public DateTime? PauseUntil { get; set; }

    /// <summary>
    /// Reason for pause
    /// </summary>
    [JsonProperty("reason")]
    public string? Reason { get; set; }

    /// <summary>
    /// Source of the pause
    /// </summary>
    [JsonProperty("source")]
    public string? Source { get; set; }

    /// <summary>
    /// Timestamp when the message was sent
    /// </summary>
    [JsonProperty("timestamp")]
    public DateTime Timestamp { get; set; }
}
