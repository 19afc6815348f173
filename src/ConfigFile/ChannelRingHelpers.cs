/*
 * Newtonsoft.Json data shapes for channel ring settings: ChannelRingInfo holds one entry's Id plus
 * three string lists, and ChannelRingMaster holds a string-to-string map under ZoneInformation.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenvoLin.ConfigFile
{
    public class ChannelRingInfo
    {
        /// <summary>
        /// Each JsonProperty fixes the JSON key, so renaming a property keeps the key it reads and
        /// writes.
        /// </summary>
        [JsonProperty("Id")]
        public string Id { get; set; }

        [JsonProperty("AffectedAreas")]
        public List<string> AffectedAreas { get; set; }

        [JsonProperty("AvailableSources")]
        public List<string> AvailableSources { get; set; }

        [JsonProperty("ChannelRing")]
        public List<string> ChannelRing { get; set; }
    }

    public class ChannelRingMaster
    {
        [JsonProperty("ZoneInformation")]
        public Dictionary<string, string> ZoneInformation { get; set; }
    }
}
