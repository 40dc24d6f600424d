/*
 * Declares one asynchronous query that returns a list of Route models.
 */
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Services
{
    public interface IRouteService
    {
        Task<List<Route>> GetRoutesAsync();
    }
}
