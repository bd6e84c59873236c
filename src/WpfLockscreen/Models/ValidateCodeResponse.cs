/*
 * Result of a code validation request: validity, the matched code's id, name and type, a duration
 * and a message.
 */
using Newtonsoft.Json;

namespace WpfLockscreen.Models
{
    /// <summary>
    /// Response model from code validation endpoint
    /// </summary>
    public class ValidateCodeResponse
    {
        [JsonProperty("isValid")]
        public bool IsValid { get; set; }

        [JsonProperty("codeId")]
        public int? CodeId { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("codeType")]
        public string? CodeType { get; set; }

        /// <summary>
        /// Non-nullable, so a response without durationMinutes reads as 0.
        /// </summary>
        [JsonProperty("durationMinutes")]
        public int DurationMinutes { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }
    }
}
