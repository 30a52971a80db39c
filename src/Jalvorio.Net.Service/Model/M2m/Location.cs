using Newtonsoft.Json;

namespace Jalvorio.Net.Service.Model
{
    /// <summary>
    ///     The site of the M2M location trigger: address and GPS position.
    /// </summary>
    public class Location
    {
        /// <summary>
        /// JSON names are camelCase as given. Absent fields keep these initial values: empty
        /// strings and a zero waypoint.
        /// </summary>
        [JsonProperty("country")]       public string   Country         { get; set; } = string.Empty;
        [JsonProperty("countryCode")]   public string   CountryCode     { get; set; } = string.Empty;
        [JsonProperty("languageCode")]  public string   LanguageCode    { get; set; } = string.Empty;
        [JsonProperty("company")]       public string   Company         { get; set; } = string.Empty;
        [JsonProperty("zip")]           public string   Zip             { get; set; } = string.Empty;
        [JsonProperty("street")]        public string   Street          { get; set; } = string.Empty;
        [JsonProperty("city")]          public string   City            { get; set; } = string.Empty;
        [JsonProperty("stateProvince")] public string   StateProvince   { get; set; } = string.Empty;
        [JsonProperty("wpt")]           public Wpt      Wpt             { get; set; } = new Wpt();
    }
}
