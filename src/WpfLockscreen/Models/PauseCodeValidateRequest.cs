using Newtonsoft.Json;

namespace WpfLockscreen.Models
{
    /// <summary>
    /// Request model for validating pause/settings/longpause codes
    /// </summary>
    public class PauseCodeValidateRequest
    {
        /// <summary>
        /// Referenced by URL. Used to look up the pause codes that apply to this request
        /// </summary>
        [JsonProperty("spaceId")]
        public string SpaceId { get; set; } = string.Empty;

        /// <summary>
        /// The pause code to validate
        /// </summary>
        [JsonProperty("codeEntered")]
        public string CodeEntered { get; set; } = string.Empty;
    }
}
