/*
 * Maps a client's simulator listing: summary counts, source, timestamp and user, then simulators
 * keyed by string, each with its spaces. The spaces map goes through SpacesDictionaryConverter,
 * which accepts both string and object values.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WpfLockscreen.Models.ApiResponses
{
    public class SimulatorsResponse
    {
        [JsonProperty("clientId")]
        public int ClientId { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; } = string.Empty;

        [JsonProperty("simulatorCount")]
        public int SimulatorCount { get; set; }

        [JsonProperty("totalSpaces")]
        public int TotalSpaces { get; set; }

        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty("user")]
        public string User { get; set; } = string.Empty;

        /// <summary>
        /// Keys come straight from the JSON property names; an absent key leaves the empty
        /// dictionary.
        /// </summary>
        [JsonProperty("simulators")]
        public Dictionary<string, SimulatorInfo> Simulators { get; set; } = new();
    }

    public class SimulatorInfo
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; } = string.Empty;

        [JsonProperty("facilityName")]
        public string FacilityName { get; set; } = string.Empty;

        [JsonProperty("displayId")]
        public string DisplayId { get; set; } = string.Empty;

        /// <summary>
        /// SpacesDictionaryConverter returns an empty dictionary rather than null when it is handed
        /// a JSON null.
        /// </summary>
        [JsonProperty("spaces")]
        [JsonConverter(typeof(SpacesDictionaryConverter))]
        public Dictionary<string, SpaceInfo> Spaces { get; set; } = new();
    }

    public class SpaceInfo
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;
    }
}
