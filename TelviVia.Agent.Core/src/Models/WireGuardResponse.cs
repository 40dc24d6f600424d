/*
 * Holds a WireGuard reply: properties without JsonProperty match keys by their own names, and any
 * other keys end up in Parameters through JsonExtensionData.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelviVia.Agent.Core.Models
{
    public class WireGuardResponse
    {
        public string? Result { set; get; }

        public string? SessionId { set; get; }

        public string? Message { set; get; }

        public string? Reason { set; get; }

        public string? UserMessage { set; get; }

        public int Minutes { set; get; }

        [JsonExtensionData]
        public IDictionary<string, JToken>? Parameters;
    }
}
