/*
 * A connection instruction made of an IP, an action, a ping action and a tag, all strings under
 * upper-case JSON keys.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class AgentConnection
    {
        [JsonProperty("IP")]
        public string Ip { get; set; }

        [JsonProperty("ACTION")]
        public string Action { get; set; }

        [JsonProperty("PING_ACTION")]
        public string PingAction { get; set; }

        // Tag Identification

        [JsonProperty("TAG")]
        public string Tag { get; set; }
    }
}
