/*
 * Sends UI notifications either to every known UI gRPC client or only to one current client, with
 * clients told apart by port. The constructor seeds the set with a client on the loopback address
 * at the port from GrpcServerConfiguration, and that client starts as the current one. Initialize
 * later adds clients or reselects an existing one by port. Six configuration and status
 * notifications go through ProcessAllRpc, which skips and prunes clients whose port has no active
 * TCP listener and returns only the current client's response. The remaining calls go straight to
 * the current client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Extensions;
using TelviVia.Agent.Core.Logging;

namespace TelviVia.Agent.Grpc.UI;

public class UiGrpcClientManager : IUiGrpcClientManager
{
    private readonly ILogger<UiGrpcClientManager> _logger;
    /// <summary>
    /// All registered clients, one per port as Initialize enforces; ProcessAllRpc iterates this set
    /// and ClearClient removes from it.
    /// </summary>
    private readonly HashSet<IUiGrpcClient> _clients;
    /// <summary>
    /// The current client: its response is the one broadcasts return, and it alone receives the
    /// direct calls.
    /// </summary>
    private IUiGrpcClient? _client;
    
    public UiGrpcClientManager(ILogger<UiGrpcClientManager> logger, IUiGrpcClient uiGrpcClient, IUiOnServiceConfigurationManager uiConfigurationManager)
    {
        _logger = logger;
        _client = uiGrpcClient;
        var grpc = uiConfigurationManager.Get<GrpcServerConfiguration>();
        _client.Initialize(IPAddress.Loopback.ToString(), grpc.Port);
        _clients = new HashSet<IUiGrpcClient>{_client};
    }
    
    /// <summary>
    /// Reuses the client already registered for the port, or else resolves one from Di and
    /// initializes it with remoteHost; either way that client becomes current. Example: with the
    /// seed client on 5000, Initialize(host, 5001) adds a second client, and Initialize(host, 5000)
    /// then reselects the seed. On a reused port, remoteHost is not applied.
    /// </summary>
    public void Initialize(string remoteHost, int port)
    {
        IUiGrpcClient client;
        if (!_clients.Any(x => x.GetPort() == port))
        {
            client = Di.Get<IUiGrpcClient>();
            client.Initialize(remoteHost, port);
            _clients.Add(client);
            _logger.LogDebug($"Added new ui grpc client with port {port}");
        }
        else
        {
            client = _clients
                .Where(x => x.GetPort() == port)
                .First();
            _logger.LogDebug($"Found ui grpc client with port {port}");
        }
        
        _logger.LogDebug($"Initializing default ui grpc client with port {port}");
        _client = client;
    }

    public async Task<VpnConfigurationChangedResponse> VpnConfigurationChanged(VpnConfigurationChangedRequest request, TimeSpan timeout)
    {
        // The cast passes a null result through as a null response, which happens when the current
        // client was skipped or an exception stopped the loop.
        return (VpnConfigurationChangedResponse)await ProcessAllRpc(request, timeout, nameof(VpnConfigurationChanged));
    }

    public async Task<PolicyChangedResponse> PolicyChanged(PolicyChangedRequest request, TimeSpan timeout)
    {
        return (PolicyChangedResponse)await ProcessAllRpc(request, timeout, nameof(PolicyChanged));
    }

    public async Task<LastPayloadTimeChangedResponse> LastPayloadTimeChanged(LastPayloadTimeChangedRequest request, TimeSpan timeout)
    {
        return (LastPayloadTimeChangedResponse)await ProcessAllRpc(request, timeout, nameof(LastPayloadTimeChanged));
    }

    public async Task<ServerConfigurationChangedResponse> ServerConfigurationChanged(ServerConfigurationChangedRequest request, TimeSpan timeout)
    {
        return (ServerConfigurationChangedResponse)await ProcessAllRpc(request, timeout, nameof(ServerConfigurationChanged));
    }

    public async Task<ServerStatusChangedResponse> ServerStatusChanged(ServerStatusChangedRequest request, TimeSpan timeout)
    {
        return (ServerStatusChangedResponse)await ProcessAllRpc(request, timeout, nameof(ServerStatusChanged));
    }

    public async Task<UiConfigurationChangedResponse> UiConfigurationChanged(UiConfigurationChangedRequest request, TimeSpan timeout)
    {
        return (UiConfigurationChangedResponse)await ProcessAllRpc(request, timeout, nameof(UiConfigurationChanged));
    }
    
    public async Task<ExecuteUserAlertResponse> ExecuteUserAlert(ExecuteUserAlertRequest request, TimeSpan timeout)
    {
        // The calls from here on reach only the current client, not every registered one.
        if (_client == null)
            return ExecuteUserAlertResponse.CreateInstance("Grpc client not available");
        
        return await _client.ExecuteUserAlert(request, timeout);
    }

    public async Task<VpnAutoConnectResponse> VpnAutoConnect(VpnAutoConnectRequest request, TimeSpan timeout)
    {
        if (_client == null)
            return VpnAutoConnectResponse.CreateInstance("Grpc client not available");
        
        return await _client.VpnAutoConnect(request, timeout);
    }

    public async Task<AuthenticationStatusChangedResponse> AuthenticationStatusChanged(AuthenticationStatusChangedRequest request, TimeSpan timeout)
    {
        if (_client == null)
            return AuthenticationStatusChangedResponse.CreateInstance("Grpc client not available");
        
        return await _client.AuthenticationStatusChanged(request, timeout);
    }

    public async Task<IsUiGrpcServerActiveResponse> IsUiGrpcServerActive(IsUiGrpcServerActiveRequest request, TimeSpan timeout, bool catchExceptions = true)
    {
        if (_client == null)
            return IsUiGrpcServerActiveResponse.CreateInstance("Grpc client not available");
        
        return await _client.IsUiGrpcServerActive(request, timeout, catchExceptions);
    }

    public async Task<UiLoggerChangedResponse> UiLoggerChanged(UiLoggerChangedRequest request, TimeSpan timeout)
    {
        if (_client == null)
            return UiLoggerChangedResponse.CreateInstance("Grpc client not available");
        
        return await _client.UiLoggerChanged(request, timeout);
    }

    public async Task<VpnAuthenticationPerformedResponse> VpnAuthenticationPerformed(VpnAuthenticationPerformedRequest request, TimeSpan timeout)
    {
        if (_client == null)
            return VpnAuthenticationPerformedResponse.CreateInstance("Grpc client not available");
     
        return await _client.VpnAuthenticationPerformed(request, timeout);
    }

    public async Task<VpnServerChosenResponse> VpnServerChosen(VpnServerChosenRequest request, TimeSpan timeout)
    {
        if (_client == null)
            return VpnServerChosenResponse.CreateInstance("Grpc client not available");
        
        return await _client.VpnServerChosen(request, timeout);
    }

    public int GetPort() 
    {
        // -1 stands for "no current client".
        return _client == null ? 
            -1 : 
            _client.GetPort();
    }

    public void ClearClient()
    {
        // Removes the current client from the set but leaves _client pointing at it, so direct
        // calls still reach that client.
        _clients.Remove(_client!);
    }

    private bool IsAvailableClient(int port)
    {
        // Looks only at TCP listeners on this machine, so a port counts as available whenever any
        // local process listens on it, whatever the client's remote host is.
        return IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveTcpListeners()
            .Any(x => x.Port == port);
    }

    private async Task<IGrpcResponseCommon?> ProcessAllRpc(object request, TimeSpan timeout, string methodName)
    {
        IGrpcResponseCommon? result = null;
        try
        {
            // Iterates a copy because ClearClient can remove from _clients inside the loop, and
            // changing a HashSet while enumerating it throws.
            foreach (var client in _clients.ToList())
            {
                int clientPort = client.GetPort();
                _logger.LogDebug($"Checking availability of ui grpc client with port {clientPort}");
                
                if (!IsAvailableClient(clientPort))
                {
                    _logger.LogDebug($"Client not available anymore. Port: {clientPort}");
                    client.ClearClient();
                    // When the dead port belongs to the current client, that client is also
                    // dropped from the set, so later broadcasts no longer see it.
                    if (_client!.GetPort() == clientPort)
                        ClearClient();
                    
                    continue;
                }
                
                // The method is looked up by name on IUiGrpcClient, so methodName must match a
                // public instance method there that takes (request, timeout); if no method
                // matches, methodInfo is null.
                var methodInfo = typeof(IUiGrpcClient).GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public);
                
                _logger.LogDebug($"Executing method {methodName} for client with port {clientPort}");
                var response = (IGrpcResponseCommon) await methodInfo!
                    .InvokeAsync(client, request, timeout);

                // Only the current client's response is kept; other clients' failures are only
                // logged.
                if (client == _client)
                {
                    result = response;
                }
                
                if (!response.ResponseCommon.Succeeded)
                {
                    _logger.LogWarning($"Cannot notify client with port: {clientPort}");
                }
            }
        }
        catch (Exception e)
        {
            // An exception ends the whole loop, so clients after the failing one get no
            // notification, and result keeps whatever had been set before.
            _logger.LogException(e);
        }

        return result;
    }

    public void ConfigureCallbacks(Action<bool> grpcConnectionStateChangedCallback)
    {
    }
}
