/*
 * Reads a JSON object whose user and sessionid keys fill the two properties; through
 * JsonExtensionData, every other key lands in Parameters with its raw JToken value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelviVia.Agent.Core.Models
{
    public class TelrevoFileContent
    {
        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("sessionid")]
        public string SessionId { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken>? Parameters;

        public override string ToString()
        {
            StringBuilder result = new StringBuilder("Received parameters: ");
            // Lists only the keys, never the values: keys a and b give "Received parameters: a,
            // b", and a null or empty Parameters gives just the prefix.
            string keysInLine = string.Join(", ", (Parameters ?? new Dictionary<string, JToken>()).Select(kv => kv.Key).ToArray<string>());
            result.Append(keysInLine);
            return result.ToString();
        }
    }
}
