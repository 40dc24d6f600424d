/*
 * Declares an asynchronous osquery gather keyed by a Guid event id and SQL text, plus a validity
 * check.
 */
using TelviVia.Agent.Core.Models.OsQuery;

namespace TelviVia.Agent.Core.Services.OsQuery
{
    public interface IOsQueryService
    {
        Task<OsQueryResult> GatherOsQueryAsync(Guid gatherEventId, string sqlQuery);       
        bool IsOsQueryValid();
    }
}
