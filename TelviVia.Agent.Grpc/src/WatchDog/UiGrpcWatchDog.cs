/*
 * Watches both sides of the link between the interface process and the service. The inherited
 * Start loop pings this process's own interface gRPC server and restarts it when needed.
 * CheckServiceGrpcServerStatus pings the service's gRPC server and then waits for a call arriving
 * at the interface server. If no such call arrives in time, or an error occurs, it restarts the
 * interface process through UiProcessHelper.Restart. The two loops share state through _ownPingId
 * and _serviceGrpcMessageReceived, which IsUiGrpcServerActiveCallback reads and sets.
 * ServiceAvailable follows the latest ping result and the service client's status callback.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Grpc.Service;
using TelviVia.Agent.Grpc.UI;
using ReactiveUI;
using SystemWrapper.IO;

namespace TelviVia.Agent.Grpc.WatchDog;

public class UiGrpcWatchDog : BaseGrpcWatchDog, IUiGrpcWatchDog
{
    /// <summary>
    /// Poll step, in seconds, used while waiting for a call-back to set
    /// _serviceGrpcMessageReceived.
    /// </summary>
    private const int GrpcServerNotificationCheckSleepInSeconds =
        1;

    private readonly IUiGrpcClient _uiGrpcClient;
    private readonly IServiceGrpcClient _serviceGrpcClient;
    private readonly IPlatformManager _platformManager;
    private readonly IUiGrpcServer _uiGrpcServer;
    private readonly IFileWrap _fileWrap;
    private readonly IProcessExecutor _processExecutor;
    private readonly ITaskDelayer _taskDelayer;
    private readonly ILogger<UiGrpcWatchDog> _logger;
    private readonly GrpcClientConfiguration _grpcClientConfiguration;
    private readonly UiConfiguration _uiConfiguration;

    /// <summary>
    /// Set by IsUiGrpcServerActiveCallback and cleared at the start of each service check, so only
    /// calls received during the current cycle count.
    /// </summary>
    private bool _serviceGrpcMessageReceived;

    /// <summary>
    /// Id of the base loop's own ping of this interface server; that ping is not the service's
    /// call-back.
    /// </summary>
    private string _ownPingId;

    private bool _serviceAvailable;

    public bool ServiceAvailable
    {
        get => _serviceAvailable;
        // RaiseAndSetIfChanged raises a property-change notification only when the value actually
        // changes.
        set => this.RaiseAndSetIfChanged(ref _serviceAvailable, value);
    }

    public UiGrpcWatchDog(ILogger<UiGrpcWatchDog> logger,
        IUiGrpcClient uiGrpcClient, IServiceGrpcClient serviceGrpcClient,
        IUiGrpcServer uiGrpcServer, IBaseConfigurationManager uiConfigurationManager,
        IPlatformManager platformManager, IFileWrap fileWrap, IProcessExecutor processExecutor,
        ITaskDelayer taskDelayer) : base(
        logger, uiGrpcClient, uiGrpcServer, uiConfigurationManager)
    {
        _uiGrpcClient = uiGrpcClient;
        _serviceGrpcClient = serviceGrpcClient;
        _grpcClientConfiguration = uiConfigurationManager.Get<GrpcClientConfiguration>();
        _uiConfiguration = uiConfigurationManager.Get<UiConfiguration>();
        _platformManager = platformManager;
        _uiGrpcServer = uiGrpcServer;
        _processExecutor = processExecutor;
        _fileWrap = fileWrap;
        _taskDelayer = taskDelayer;
        _logger = logger;
        _serviceGrpcMessageReceived = false;
        _serviceAvailable = true;
        // Registered here so that every incoming is-active request on the interface server goes
        // through IsUiGrpcServerActiveCallback.
        uiGrpcServer.ConfigureIsUiGrpcServerActiveCallback(IsUiGrpcServerActiveCallback);
        // The service client can also update ServiceAvailable on its own, outside the check loop.
        serviceGrpcClient.ConfigureCallbacks(serviceStatus => { ServiceAvailable = serviceStatus; });
    }

    protected override async Task<IGrpcResponseCommon> IsGrpcServerActiveRequestAsync()
    {
        // The Id is stored before the request is sent, so the callback can tell this ping apart
        // from a call made by the service.
        _ownPingId = Guid.NewGuid().ToString();
        return await _uiGrpcClient.IsUiGrpcServerActive(
            new IsUiGrpcServerActiveRequest { Id = _ownPingId }, TimeSpan.FromSeconds(GrpcWatchDogConfiguration.ServerResponseTimeoutInSeconds), true);
    }

    public async Task CheckServiceGrpcServerStatus(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(
                    TimeSpan.FromSeconds(GrpcWatchDogConfiguration.IntervalBetweenChecksInSeconds),
                    cancellationToken);
                
                Logger.LogDebug("Checking the status of Grpc client");
                // The service client is initialised again on every cycle, using the port from the
                // client configuration.
                _serviceGrpcClient.Initialize(IPAddress.Loopback.ToString(),
                    _grpcClientConfiguration.Port);

                // Cleared before the request is sent, so a call-back left over from an earlier
                // cycle cannot satisfy this one.
                _serviceGrpcMessageReceived = false;

                IsServiceGrpcServerActiveResponse
                    isGrpcServerActiveResponse =
                        await _serviceGrpcClient.IsServiceGrpcServerActiveAsync(
                            new IsServiceGrpcServerActiveRequest
                            {
                                Id = Guid.NewGuid().ToString(),
                                UiGrpcServerPort =
                                    _uiGrpcServer.GetPort().ToString()
                            }, TimeSpan.FromSeconds(GrpcWatchDogConfiguration.ServerResponseTimeoutInSeconds), true);
                // Unlike the base loop, this check looks only at Succeeded, not at Deadlined.
                ServiceAvailable = isGrpcServerActiveResponse.ResponseCommon.Succeeded;
                
                if(ServiceAvailable)
                {
                    // For example, with TimeoutToCheckConnectionWithGrpcServerInSeconds set to 10,
                    // the loop checks about ten times, one second apart, and stops early once a
                    // call-back arrives.
                    DateTime startDateTime = DateTime.UtcNow;

                    while (_serviceGrpcMessageReceived == false &&
                           (DateTime.UtcNow - startDateTime).TotalSeconds <
                           _uiConfiguration.TimeoutToCheckConnectionWithGrpcServerInSeconds)
                    {
                        await Task.Delay(
                            TimeSpan.FromSeconds(
                                GrpcServerNotificationCheckSleepInSeconds),
                            cancellationToken);
                    }
                }
                
                // This is also reached when the service is unavailable, because the wait is
                // skipped and the flag usually stays false, so the interface process is restarted.
                if (_serviceGrpcMessageReceived == false)
                {
                    UiProcessHelper.Restart(_platformManager, _fileWrap, _processExecutor, _logger,
                        _taskDelayer);
                }
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
                // Any other error also restarts the interface process, and the loop continues on
                // the next cycle.
                UiProcessHelper.Restart(_platformManager, _fileWrap, _processExecutor, _logger,
                    _taskDelayer);
            }
        }
    }

    /// <summary>
    /// Always answers Succeeded = true, so the interface server reports itself as alive to every
    /// caller.
    /// </summary>
    private Task<IsUiGrpcServerActiveResponse> IsUiGrpcServerActiveCallback(
        IsUiGrpcServerActiveRequest request)
    {
        Logger.LogTrace("IsUiGrcServerActiveCallback received");
        IsUiGrpcServerActiveResponse
            response = IsUiGrpcServerActiveResponse.CreateInstance();
        response.ResponseCommon.Succeeded = true;
        // Only a request whose Id differs from the latest own ping counts as a call from the
        // service.
        if (request.Id != _ownPingId)
            _serviceGrpcMessageReceived = true;

        return Task.FromResult(response);
    }
}
