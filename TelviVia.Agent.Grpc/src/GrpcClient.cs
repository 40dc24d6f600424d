/*
 * Runs gRPC calls for derived clients over a channel it builds lazily from the host and port set
 * by Initialize. ProcessRpc reuses the existing channel when the derived client reports one was
 * created. Otherwise it opens a new channel, calls CreateClient, and makes the call. A successful
 * first call reports true through the status callback. A caught failure clears the client, drops
 * the channel and reports false.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Grpc.Common;

namespace TelviVia.Agent.Grpc;

public abstract class GrpcClient : IGrpcClient
{
    private readonly ILogger<GrpcClient> _logger;
    /// <summary>
    /// ProcessRpc assigns this before CreateClient runs, so derived classes can build their stubs
    /// on it; it is nulled after every caught exception.
    /// </summary>
    protected GrpcChannel Channel;
    private string _remoteHost;
    private int _remotePort;
    /// <summary>
    /// Stays null until ConfigureCallbacks is called; the null-conditional calls then skip
    /// notification.
    /// </summary>
    private Action<bool> _grpcConnectionStatusChangedCallback;

    protected GrpcClient(ILogger<GrpcClient> logger)
    {
        _logger = logger;
    }
        
    protected abstract void CreateClient();
    protected abstract bool ClientCreated();
    public abstract void ClearClient();

    public void ConfigureCallbacks(Action<bool> grpcConnectionStatusChangedCallback)
    {
        _grpcConnectionStatusChangedCallback = grpcConnectionStatusChangedCallback;
    }

    public void Initialize(string remoteHost, int port)
    {
        _logger.LogTrace($"remoteHost = {remoteHost}, port = {port}");
            
        _remoteHost = remoteHost;
        _remotePort = port;

        // Host and port take effect only when ProcessRpc next builds a channel; Channel itself is
        // not reset here.
        ClearClient();
    }

    public int GetPort()
    {
        return _remotePort;
    }

    /// <summary>
    /// The deadline handed to method is absolute, e.g. a 5 s timeout gives DateTime.UtcNow plus 5
    /// s.
    /// </summary>
    protected async Task<TResponse> ProcessRpc<TRequest, TResponse>(TRequest request, TimeSpan timeout, Func<TRequest, DateTime, Task<TResponse>> method, bool catchExceptions = true)
        where TRequest : class 
        where TResponse : class, IGrpcResponseCommon, new()
    {
        // Returned only from the catch block, carrying the error fields; successful calls return
        // the method's own response.
        var response = new TResponse
        {
            ResponseCommon = new RpcResponseCommon()
        };

        try
        {
            if (Channel != null && ClientCreated())
            {
                // The reuse path returns without checking success or invoking the status callback.
                return await method(request, DateTime.UtcNow.Add(timeout));
            }
                
            // Sets Proxy to a new WebProxy, so the handler uses that object rather than the
            // default system proxy.
            Channel = GrpcChannel.ForAddress($"http://{_remoteHost}:{_remotePort}", new GrpcChannelOptions
            {
                HttpHandler = new HttpClientHandler
                {
                    Proxy = new WebProxy()
                }
            });
            CreateClient();
                
            var createResponse = await method(request, DateTime.UtcNow.Add(timeout));

            if (createResponse.ResponseCommon.Succeeded)
            {
                _grpcConnectionStatusChangedCallback?.Invoke(true);
            }

            return createResponse;
        }
        catch (Exception ex)
        {
            if (!catchExceptions)
            {
                // Rethrowing skips the cleanup below, so the channel and client stay as they were
                // and no callback fires.
                throw;
            }

            var exception = ex as RpcException;
            if (exception != null)
            {
                _logger.LogError(exception.Status.DebugException != null
                    ? $"Grpc Connection {exception.Status.Detail} {exception.Status.DebugException.Message}"
                    : $"Grpc Connection {exception.Status.Detail}");
                    
                if (exception.Status.StatusCode == StatusCode.DeadlineExceeded)
                {
                    response.ResponseCommon.Deadlined = true;
                }

                response.ResponseCommon.ErrorMessage = exception.Status.Detail;
            }
            else
            {
                _logger.LogException(ex);
                response.ResponseCommon.ErrorMessage = ex.Message;
            }

            ClearClient();
            Channel = null;
            _grpcConnectionStatusChangedCallback?.Invoke(false);
            return response;
        }
    }
}
