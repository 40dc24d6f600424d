/*
 * One query or script request: type, key, impersonation, processors, regular expression and script
 * text, each a string under an upper-case JSON key.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class AgentQuery
    {
        [JsonProperty("TYPE")]
        public string Type { get; set; }

        [JsonProperty("KEY")]
        public string Key { get; set; }

        [JsonProperty("IMPERSONATE")]
        public string Impersonate { get; set; }

        [JsonProperty("PROCESSORS")]
        public string Processors { get; set; }

        [JsonProperty("REGEXP")]
        public string Regexp { get; set; }

        [JsonProperty("SCRIPT")]
        public string Script { get; set; }
    }    
}
