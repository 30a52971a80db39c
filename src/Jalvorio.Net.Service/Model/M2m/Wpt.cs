using Newtonsoft.Json;

namespace Jalvorio.Net.Service.Model
{
    /// <summary>
    ///     A GPS waypoint.
    /// </summary>
    public class Wpt
    {
        /// <summary>
        /// Both default to 0 when absent from the JSON.
        /// </summary>
        [JsonProperty("lat")]           public double   Lat             { get; set; }
        [JsonProperty("lon")]           public double   Lon             { get; set; }
    }
}
