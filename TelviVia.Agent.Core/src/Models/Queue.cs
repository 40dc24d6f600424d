/*
 * Job queue counts mapped to JSON: pending jobs, running jobs and available workers, under
 * snake_case keys.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models
{
    public class Queue
    {
        [JsonProperty("pending_jobs")]
        public int PendingJobs { get; set; }

        [JsonProperty("running_jobs")]
        public int RunningJobs { get; set; }

        [JsonProperty("available_workers")]
        public int AvailableWorkers { get; set; }
    }
}
