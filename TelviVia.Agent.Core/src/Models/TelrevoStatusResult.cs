/*
 * Status reply with an integer db value and the job Queue counts.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models
{
    public class TelrevoStatusResult
    {
        [JsonProperty("db")]
        public int Db { get; set; }

        [JsonProperty("queue")]
        public Queue Queue { get; set; }
    }
}
