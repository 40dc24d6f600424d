/*
 * Lateral-visibility scan settings read from camel-case JSON keys. Port lists are int arrays,
 * given separately for TCP and UDP scans and for banner searches.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class AgentLateralVisibility
    {
        [JsonProperty("scan")]
        public string Scan { get; set; }

        [JsonProperty("openPortsScan")]
        public OpenPortsScan OpenPortsScan { get; set; }

        [JsonProperty("openPortsBannerSearch")]
        public OpenPortsBannerSearch OpenPortsBannerSearch { get; set; }
        /// <summary>
        /// This is kept as a raw JObject, so its shape is not checked when read and callers must
        /// look values up by key.
        /// </summary>
        [JsonProperty("bannerSearch")]
        public JObject BannerSearch { get; set; }
    }

    public class OpenPortsBannerSearch
    {
        /// <summary>
        /// Bound to the "tcp" key despite the Http name; Https reads "tcpssl".
        /// </summary>
        [JsonProperty("tcp")]
        public int[] Http { get; set; }
        [JsonProperty("tcpssl")]
        public int[] Https { get; set; }
    }
    public class OpenPortsScan
    {
        [JsonProperty("tcp")]
        public int[] Tcp { get; set; }

        [JsonProperty("udp")]
        public int[] Udp { get; set; }

    }
}
