using Newtonsoft.Json;
using System.Collections.Generic;

namespace RenvoLin.ConfigFile
{
    /// <summary>
    /// Audio and Video carry no fields, so any content under these keys is dropped on
    /// deserialization.
    /// </summary>
    public class Audio
    {
    }

    public class Video
    {
    }

    public class Load
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class Lights
    {
        public List<Load> loads { get; set; }
        public List<string> presets { get; set; }
    }

    /// <summary>
    /// ShadeLoad has the same shape as Load. Shades keeps it as a separate type so its JSON can
    /// diverge from Lights.
    /// </summary>
    public class ShadeLoad
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class Shades
    {
        public List<ShadeLoad> loads { get; set; }
        public List<string> presets { get; set; }
    }

    public class Mixer
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class Zone
    {
        public Audio audio { get; set; }
        public string id { get; set; }
        public Lights lights { get; set; }
        public List<Mixer> mixers { get; set; }
        public string name { get; set; }
        public Shades shades { get; set; }
        public Video video { get; set; }
    }

    /// <summary>
    /// SubArea is a child area nested inside Area.areas, and parentId refers to an area id as a
    /// string.
    /// </summary>
    public class SubArea
    {
        public bool allowAdjacent { get; set; }
        public string floorPlan { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string pageType { get; set; }
        public string parentId { get; set; }
        public List<Zone> zones { get; set; }
    }

    public class Area
    {
        public bool allowAdjacent { get; set; }
        public List<SubArea> areas { get; set; }
        public string floorPlan { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string pageType { get; set; }
    }

    /// <summary>
    /// Root of the areas file. Each field is null when its key is absent, so callers must check
    /// before walking the lists.
    /// </summary>
    public class ConfigFileJson
    {
        public List<Area> areas { get; set; }
    }
}
