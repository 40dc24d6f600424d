/*
 * Pairs an entity name with a list of OsQueryResult items for it.
 */
using System.Collections.Generic;
using TelviVia.Agent.Core.Models.OsQuery;

namespace TelviVia.Agent.Core.Models
{
    public class QueryResultModel
    {
        public string Entity { get; set; }

        public List<OsQueryResult> Results { get; set; }
    }
}
