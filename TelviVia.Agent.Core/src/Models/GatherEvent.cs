/*
 * Records one gather run's id, start and end times, CPU percentage and memory use as JSON. Every
 * property uses DefaultValueHandling.Ignore, so a value left at its type default (a default Guid,
 * DateTime.MinValue, 0) is left out of the output instead of being written.
 */
using System;
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models
{
    public class GatherEvent
    {
        [JsonProperty("GATHER_EVENT_ID", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Guid GatherEventId { get; set; }

        [JsonProperty("GATHER_START_DATE_TIME", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime GatherStartDateTime { get; set; }

        [JsonProperty("GATHER_END_DATE_TIME", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime GatherEndDateTime { get; set; }

        [JsonProperty("GATHER_CPU_PERCENTAGE", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double GatherCpuPercentage { get; set; }

        [JsonProperty("GATHER_MEMORY_CONSUMPTION", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long GatherMemoryConsumption { get; set; }
    }
}
