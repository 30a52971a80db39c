using Newtonsoft.Json;

namespace Jalvorio.Net.Service.Model
{
    /// <summary>
    ///     An M2M trigger: how many cycles within which period trigger it.
    /// </summary>
    public class Trigger
    {
        /// <summary>
        /// PascalCaseName upper-cases only the first character. An empty Name stays empty, and
        /// "obd" and "Obd" give the same key.
        /// </summary>
        [JsonProperty("name")]          public string   Name            { get; set; } = string.Empty;
        [JsonProperty("cycles")]        public int      Cycles          { get; set; }
        [JsonProperty("period")]        public int      Period          { get; set; }

        /// <summary>
        ///     The name as the resource keys spell it, e.g. "obd" gives "Obd" (TriggerNameObd).
        /// </summary>
        [JsonIgnore]                    public string   PascalCaseName  => Name.Length > 0 ? char.ToUpperInvariant(Name[0]) + Name[1..] : Name;
    }
}
