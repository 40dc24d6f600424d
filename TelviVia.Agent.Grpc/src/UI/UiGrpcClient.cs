/*
 * Sends notifications and requests from the agent to one UI gRPC endpoint through a generated
 * ValriVikAgentRemoteUi stub. Every public call first writes the logged-in user name from the
 * session data manager into the request. It then hands the request, its timeout and a lambda that
 * calls the matching stub method to the inherited ProcessRpc. The stub lives in _client and is
 * built from the base class's Channel by CreateClient, while ClientCreated and ClearClient let the
 * base class check for it and drop it. Failures are logged and turned into a response that carries
 * the exception message, so callers get a result object instead of an exception;
 * IsUiGrpcServerActive is the only method that can rethrow.
 */
using System;
using System.Threading.Tasks;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.SessionData;

namespace TelviVia.Agent.Grpc.UI;

public class UiGrpcClient : GrpcClient, IUiGrpcClient
{
    private readonly ILogger<GrpcClient> _logger;
    private readonly ISessionDataManager _sessionDataManager;
    /// <summary>
    /// Generated stub, null until CreateClient runs and null again after ClearClient; ClientCreated
    /// reports which of these states holds.
    /// </summary>
    private ValriVikAgentRemoteUi.ValriVikAgentRemoteUiClient? _client; 
   
    
    /// <summary>
    /// The same logger goes to the base class and is kept here for the per-call trace and exception
    /// logging.
    /// </summary>
    public UiGrpcClient(ILogger<GrpcClient> logger, ISessionDataManager sessionDataManager) : base(logger)
    {
        _logger = logger;
        _sessionDataManager = sessionDataManager;
    }

    public async Task<VpnConfigurationChangedResponse> VpnConfigurationChanged(VpnConfigurationChangedRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient notifying about vpn configuration changed");

        try
        {
            // The user name is written into the caller's own request object, so the caller sees it
            // set after the call; it is set before ProcessRpc so that it travels with the RPC.
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            // The lambda receives the deadline from ProcessRpc and passes it to the stub. The
            // trailing true is the same flag that IsUiGrpcServerActive exposes as catchExceptions.
            // The `!` relies on the stub existing by the time the lambda runs.
            return await ProcessRpc(request, timeout, 
                async (vpnConfigurationChangedRequest, time) => 
                    await _client!.VpnConfigurationChangedAsync(request, deadline: time), 
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            // Any exception ends up here, including one from the user-name lookup, and becomes a
            // response built from its message instead of propagating to the caller.
            return VpnConfigurationChangedResponse.CreateInstance(e.Message);
        }
    }

    public async Task<PolicyChangedResponse> PolicyChanged(PolicyChangedRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient notifying about policy changed");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (policyChangedRequest, time) => 
                    await _client!.PolicyChangedAsync(request, deadline: time), 
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return PolicyChangedResponse.CreateInstance(e.Message);
        }
    }

    public async Task<LastPayloadTimeChangedResponse> LastPayloadTimeChanged(LastPayloadTimeChangedRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient notifying about last payload time changed");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (lastPayloadTimeChangedRequest, time) => 
                    await _client!.LastPayloadTimeChangedAsync(request, deadline: time),
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return LastPayloadTimeChangedResponse.CreateInstance(e.Message);
        }
    }

    public async Task<ServerConfigurationChangedResponse> ServerConfigurationChanged(ServerConfigurationChangedRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient notifying about server configuration changed");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (serverConfigurationChangedRequest, time) => 
                    await _client!.ServerConfigurationChangedAsync(request, deadline: time),
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return ServerConfigurationChangedResponse.CreateInstance(e.Message);
        }
    }

    public async Task<ServerStatusChangedResponse> ServerStatusChanged(ServerStatusChangedRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient notifying about server status changed");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (serverStatusChangedRequest, time) => 
                    await _client!.ServerStatusChangedAsync(request, deadline: time),
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return ServerStatusChangedResponse.CreateInstance(e.Message);
        }
    }

    public async Task<UiConfigurationChangedResponse> UiConfigurationChanged(UiConfigurationChangedRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient notifying about ui configuration changed");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (uiConfigurationChangedRequest, time) => 
                    await _client!.UiConfigurationChangedAsync(request, deadline: time),
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return UiConfigurationChangedResponse.CreateInstance(e.Message);
        }
    }

    /// <summary>
    /// Follows the same stamp, ProcessRpc and catch pattern as the notification methods above; only
    /// the stub method and the response type differ.
    /// </summary>
    public async Task<ExecuteUserAlertResponse> ExecuteUserAlert(ExecuteUserAlertRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient executing user alert");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (executeUserAlertRequest, time) => 
                    await _client!.ExecuteUserAlertAsync(request, deadline: time),
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return ExecuteUserAlertResponse.CreateInstance(e.Message);
        }
    }

    public async Task<VpnAutoConnectResponse> VpnAutoConnect(VpnAutoConnectRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient requesting autoconnection");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (vpnAutoConnectRequest, time) => 
                    await _client!.VpnAutoConnectAsync(request, deadline: time),
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return VpnAutoConnectResponse.CreateInstance(e.Message);
        }
    }

    public async Task<AuthenticationStatusChangedResponse> AuthenticationStatusChanged(AuthenticationStatusChangedRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient notifying about authentication status change");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (authenticationStatusChangedRequest, time) => 
                    await _client!.AuthenticationStatusChangedAsync(request, deadline: time),
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return AuthenticationStatusChangedResponse.CreateInstance(e.Message);
        }
    }

    /// <summary>
    /// Unlike the other calls, catchExceptions lets a caller choose between a failure response and
    /// a thrown exception, for example when probing whether the UI server answers at all.
    /// </summary>
    public async Task<IsUiGrpcServerActiveResponse> IsUiGrpcServerActive(IsUiGrpcServerActiveRequest request, TimeSpan timeout, bool catchExceptions = true)
    {
        _logger.LogTrace("GrpcClient checking if is Ui grpc server active");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            // The flag is also forwarded to ProcessRpc, so both that layer and the catch below
            // honour it.
            return await ProcessRpc(request, timeout, 
                async (isUiGrpcServerActiveRequest, time) => 
                    await _client!.IsUiGrpcServerActiveAsync(request, deadline: time),
                catchExceptions
            );
        }
        catch (Exception e)
        {
            // With catchExceptions false the exception is rethrown without being logged here, and
            // the bare throw keeps its original stack trace.
            if (!catchExceptions)
                throw;

            _logger.LogException(e);

            return IsUiGrpcServerActiveResponse.CreateInstance(e.Message);
        }
    }

    public async Task<UiLoggerChangedResponse> UiLoggerChanged(UiLoggerChangedRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient notifying about logger change");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (uiLoggerChangedRequest, time) => 
                    await _client!.UiLoggerChangedAsync(request, deadline: time),
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return UiLoggerChangedResponse.CreateInstance(e.Message);
        }
    }

    public async Task<VpnAuthenticationPerformedResponse> VpnAuthenticationPerformed(VpnAuthenticationPerformedRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient notifying about vpn authentication performed");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (vpnAuthenticationPerformedRequest, time) => 
                    await _client!.VpnAuthenticationPerformedAsync(request, deadline: time),
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return VpnAuthenticationPerformedResponse.CreateInstance(e.Message);
        }
    }

    public async Task<VpnServerChosenResponse> VpnServerChosen(VpnServerChosenRequest request, TimeSpan timeout)
    {
        _logger.LogTrace("GrpcClient notifying about vpn server chosen");

        try
        {
            request.RequestUserName = _sessionDataManager.GetLoggedUserName();
            return await ProcessRpc(request, timeout, 
                async (vpnServerChosenRequest, time) => 
                    await _client!.VpnServerChosenAsync(request, deadline: time),
                true
            );
        }
        catch (Exception e)
        {
            _logger.LogException(e);

            return VpnServerChosenResponse.CreateInstance(e.Message);
        }
    }

    /// <summary>
    /// Builds the stub over the inherited Channel. A new stub is needed after ClearClient, because
    /// ClientCreated then reports false.
    /// </summary>
    protected override void CreateClient()
    {
        _client = new ValriVikAgentRemoteUi.ValriVikAgentRemoteUiClient(Channel);
    }

    protected override bool ClientCreated()
    {
        return _client != null;
    }

    /// <summary>
    /// Public so that UiGrpcClientManager can drop the stub of a client whose port no longer has a
    /// listener.
    /// </summary>
    public override void ClearClient()
    {
        _client = null;
    }
}
