/*
 * The outcome of a version change: source version, destination version and a result, all free-form
 * strings under upper-case keys.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class PayloadUpdateResult
    {
        [JsonProperty("SOURCE_VERSION")]
        public string SourceVersion { get; set; }

        [JsonProperty("DESTINATION_VERSION")]
        public string DestinationVersion { get; set; }

        [JsonProperty("RESULT")]
        public string Result { get; set; }
    }
}
