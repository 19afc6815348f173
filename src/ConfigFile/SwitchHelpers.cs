/*
 * Newtonsoft.Json shapes for switch entries, where each SwitchInfo carries an Id, Name and
 * FilePath, and ExtremeSwitch wraps them in one list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenvoLin.ConfigFile
{
    public class SwitchInfo
    {
        [JsonProperty("Id")]
        public string Id { get; set; }

        [JsonProperty("FilePath")]
        public string FilePath { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }
    }
    public class ExtremeSwitch
    {
        public List<SwitchInfo> SwitchInfo { get; set; }
    }
}
