/*
 * Keeps a local gRPC server running by pinging it at a fixed interval and starting it again when
 * the ping fails. A derived class supplies the ping through IsGrpcServerActiveRequestAsync, and
 * callers run Start with a cancellation token. Each cycle waits the configured interval, points
 * the client at the loopback address and the configured server port, and then pings. A failed or
 * deadlined response, or any exception other than cancellation, restarts the server on the same
 * port.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Logging;
using ReactiveUI;

namespace TelviVia.Agent.Grpc.WatchDog;

public abstract class BaseGrpcWatchDog : ReactiveObject
{
    protected readonly ILogger<BaseGrpcWatchDog> Logger;
    protected readonly GrpcWatchDogConfiguration GrpcWatchDogConfiguration;
    private readonly IGrpcClient _grpcClient;
    private readonly IGrpcServer _grpcServer;
    private readonly GrpcServerConfiguration _grpcServerConfiguration;

    protected BaseGrpcWatchDog(ILogger<BaseGrpcWatchDog> logger, IGrpcClient grpcClient,
        IGrpcServer grpcServer, IBaseConfigurationManager configurationManager)
    {
        Logger = logger;
        _grpcClient = grpcClient;
        _grpcServer = grpcServer;
        _grpcServerConfiguration = configurationManager.Get<GrpcServerConfiguration>();
        GrpcWatchDogConfiguration = configurationManager.Get<GrpcWatchDogConfiguration>();
    }

    public async Task Start(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The wait comes first, so the first check happens one full interval after Start;
                // cancelling the token during the wait throws TaskCanceledException, which ends
                // the loop.
                await Task.Delay(
                    TimeSpan.FromSeconds(GrpcWatchDogConfiguration.IntervalBetweenChecksInSeconds),
                    cancellationToken);

                Logger.LogDebug("Checking the status of Grpc server");
                // The client is initialised again on every cycle, before the derived ping uses it.
                _grpcClient.Initialize(IPAddress.Loopback.ToString(),
                    _grpcServerConfiguration.Port);
                IGrpcResponseCommon isGrpcServerActiveResponse =
                    await IsGrpcServerActiveRequestAsync();
                // A timed-out call counts as a failure in the same way as an unsuccessful one.
                if (isGrpcServerActiveResponse.ResponseCommon.Succeeded == false ||
                    isGrpcServerActiveResponse.ResponseCommon.Deadlined)
                {
                    Logger.LogInformation("Restarting Grpc server");
                    _grpcServer.Start(_grpcServerConfiguration.Port);
                }
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                // Any other error, including one thrown by the ping, is logged and restarts the
                // server, and the loop keeps running.
                Logger.LogException(exception);
                Logger.LogInformation("Restarting Grpc server");
                _grpcServer.Start(_grpcServerConfiguration.Port);
            }
        }
    }

    protected abstract Task<IGrpcResponseCommon> IsGrpcServerActiveRequestAsync();
}
