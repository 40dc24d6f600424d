/*
 * Supplies the base watchdog's ping for the service's gRPC server. It sends an is-active request
 * through the service gRPC client, with a new Guid as Id and a timeout of
 * ServerResponseTimeoutInSeconds from the watchdog configuration.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Grpc.Service;

namespace TelviVia.Agent.Grpc.WatchDog;

public class ServiceGrpcWatchDog : BaseGrpcWatchDog, IGrpcWatchDog
{
    private readonly IServiceGrpcClient _serviceGrpcClient;

    public ServiceGrpcWatchDog(ILogger<ServiceGrpcWatchDog> logger,
        IServiceGrpcClient serviceGrpcClient,
        IServiceGrpcServer serviceGrpcServer, IServiceConfigurationManager serviceConfigurationManager) : base(
        logger, serviceGrpcClient, serviceGrpcServer, serviceConfigurationManager)
    {
        _serviceGrpcClient = serviceGrpcClient;
    }

    protected override async Task<IGrpcResponseCommon> IsGrpcServerActiveRequestAsync()
    {
        // This request sets the interface-server port to "0", whereas UiGrpcWatchDog sends its
        // server's real port.
        return await _serviceGrpcClient.IsServiceGrpcServerActiveAsync(
            new IsServiceGrpcServerActiveRequest
            {
                Id = Guid.NewGuid().ToString(),
                UiGrpcServerPort = "0"
            }, TimeSpan.FromSeconds(GrpcWatchDogConfiguration.ServerResponseTimeoutInSeconds), true);
    }
}
