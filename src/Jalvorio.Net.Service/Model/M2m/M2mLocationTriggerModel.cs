/*
 * Represents a location with one waypoint and a list of named triggers, filled from JSON through
 * FromJson. The constructor presets a zero waypoint and seven triggers.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Jalvorio.Net.Service.Model
{
    public class M2mLocationTriggerModel
    {
        public M2mLocationTriggerModel()
        {
            Location            = new Location();
            Location.Wpt        = new Wpt { Lat = 0, Lon = 0 };
            Triggers            = new List<Trigger>();
            foreach (var name in new[] { "brake", "gas", "lift", "obd", "particle", "smoke", "suspension" })
                Triggers.Add(new Trigger { Name = name });
        }
        
        [JsonProperty("location")]      public Location         Location        { get; set; }
        /// <summary>
        /// Replace makes a JSON "triggers" array swap out the seven preset triggers. Without it,
        /// the parsed triggers would be appended after them.
        /// </summary>
        [JsonProperty("triggers", ObjectCreationHandling = ObjectCreationHandling.Replace)] public List<Trigger>    Triggers        { get; set; }
        
        public static M2mLocationTriggerModel FromJson(string json) => JsonConvert.DeserializeObject<M2mLocationTriggerModel>(json, Converter.Settings);
    }
}
