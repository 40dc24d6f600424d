/*
 * Neither type declares named members; [JsonExtensionData] collects every JSON property into
 * AdditionalData and writes them back on serialization.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class AgentVpnConfig
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData;
    }

    public class AgentVpnFarm
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData;
    }
}
