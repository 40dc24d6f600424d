/*
 * Reads the routing table by running the configured routes osquery through the interactive osquery
 * service, then turns each result row into a Route from its destination, gateway and interface
 * columns. A null Results gives an empty list, but any exception is logged and gives a null
 * return, so callers must handle both cases.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.OsQuery;

namespace TelviVia.Agent.Core.Services;


public class RouteService : IRouteService
{
    private const string DestinationColumnName = "destination";
    private const string GatewayColumnName = "gateway";
    private const string InterfaceColumnName = "interface";
    private readonly IInteractiveOsQueryService _osQueryService;
    private readonly ILogger<RouteService> _logger;
    private readonly ServiceConfiguration _serviceConfiguration;

    public RouteService(IInteractiveOsQueryService osQueryService, ILogger<RouteService> logger, Configuration.IServiceConfigurationManager serviceConfigurationManager)
    {
        _osQueryService = osQueryService;
        _logger = logger;
        _serviceConfiguration = serviceConfigurationManager.Get<ServiceConfiguration>();
    }

    public async Task<List<Route>> GetRoutesAsync()
    {
        var routes = new List<Route>();

        try
        {
            // Guid.Empty is passed as the first argument of the query call. The query text comes
            // from the RouteResolution section, read in the constructor.
            var queryResult = await _osQueryService.GatherOsQueryAsync(Guid.Empty, _serviceConfiguration.RouteResolution.RoutesOsQuery);

            if (queryResult.Results != null)
            {
                foreach (var row in queryResult.Results)
                {
                    // A row missing a column leaves that variable at its default, so the Route is
                    // still added with that property unset rather than skipped.
                    row.TryGetValue(DestinationColumnName, out var destination);
                    row.TryGetValue(GatewayColumnName, out var gateway);
                    row.TryGetValue(InterfaceColumnName, out var iFace);

                    var route = new Route
                    {
                        Destination = destination,
                        Gateway = gateway,
                        Interface = iFace
                    };

                    routes.Add(route);
                }
            }
        }
        catch (Exception e)
        {
            // nameof yields the literal member name RoutesOsQuery, not the query text, so the log
            // does not show which query ran.
            _logger.LogException(e, $"calling query: {nameof(_serviceConfiguration.RouteResolution.RoutesOsQuery)}");
            return null;
        }

        return routes;
    }
}
