/*
 * Gathers information into a FullPayload for a given trigger, optionally guided by osquery
 * queries, and reports which processor ran last.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Gather
{
    public interface IGatherProcessor
    {
        /// <summary>
        /// The payload comes back paired with a success flag, and osQueries defaults to null when
        /// omitted.
        /// </summary>
        Task<(bool success, FullPayload fullPayload)> GatherInfoAsync(AvailableProcessorEnum gatherTrigger, List<OsQueryQuery> osQueries = null);
        AvailableProcessorEnum GetLastProcessorName();
    }
}
