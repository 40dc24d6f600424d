/*
 * Wraps the calls of a generated gRPC service client so the rest of the agent can invoke them with
 * a request and a timeout. Each public RPC method logs a trace line and stamps the current process
 * owner's name onto the request. It then hands the request, the timeout, a delegate that performs
 * the actual stub call, and an exception flag to the inherited ProcessRpc. The stub lives in
 * _client, which the base class manages through the CreateClient, ClientCreated and ClearClient
 * overrides, built over the inherited Channel.
 */
using TelviVia.Agent.Core.Services.SessionData;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace TelviVia.Agent.Grpc.Service
{
    /// <summary>
    /// The attribute only removes this class from code-coverage reports; it has no runtime effect.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ServiceGrpcClient : GrpcClient, IServiceGrpcClient, IGrpcClient
    {
        /// <summary>
        /// The same logger instance is also handed to the base class in the constructor, so base
        /// and derived messages share this category.
        /// </summary>
        private readonly ILogger<ServiceGrpcClient> _logger;
        /// <summary>
        /// Source of the user name written into every outgoing request's RequestUserName field.
        /// </summary>
        private readonly ISessionDataManager _sessionDataManager;
        /// <summary>
        /// Starts null and is set only by CreateClient; every RPC delegate below dereferences it,
        /// so CreateClient must have run, and ClearClient must not have run since, before a
        /// delegate executes.
        /// </summary>
        private ValriVikAgentRemoteService.ValriVikAgentRemoteServiceClient _client;
        
        /// <summary>
        /// Takes no channel or address; the connection comes from the base class's Channel when
        /// CreateClient is invoked.
        /// </summary>
        public ServiceGrpcClient(ILogger<ServiceGrpcClient> logger, ISessionDataManager sessionDataManager) : base(logger)
        {
            _logger = logger;
            _sessionDataManager = sessionDataManager;
        }

        /// <summary>
        /// Returns whatever ProcessRpc yields for this call, so results and failure handling depend
        /// on ProcessRpc and the flag passed last.
        /// </summary>
        public async Task<ConnectVpnResponse> ConnectVpnAsync(ConnectVpnRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient making connection to VPN");

            // Overwrites any name the caller put in the request, and mutates the caller's own
            // object, so a reused request keeps this value afterwards.
            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            // The final true is ProcessRpc's exception-handling argument;
            // IsServiceGrpcServerActiveAsync is the only method here that lets the caller choose
            // it instead.
            return await ProcessRpc<ConnectVpnRequest, ConnectVpnResponse>(request, timeout, async (vpnRequest, time) =>
            {
                // The delegate's second argument goes straight to the generated stub as the gRPC
                // deadline, so the value ProcessRpc supplies there is what bounds the remote call.
                return await _client.ConnectVpnAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Follows the same stamp-then-delegate sequence as ConnectVpnAsync, calling the
        /// GetVpnConfigurations RPC.
        /// </summary>
        public async Task<GetVpnConfigurationsResponse> GetVpnConfigurationsAsync(GetVpnConfigurationsRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient getting vpn configurations");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<GetVpnConfigurationsRequest, GetVpnConfigurationsResponse>(request, timeout, async (vpnRequest, time) =>
            {
                return await _client.GetVpnConfigurationsAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Queries the GetVpnState RPC using the same user-name stamping and the constant exception
        /// flag.
        /// </summary>
        public async Task<GetVpnStateResponse> GetVpnStateAsync(GetVpnStateRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient getting VPN status");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<GetVpnStateRequest, GetVpnStateResponse>(request, timeout, async (vpnRequest, time) =>
            {
                return await _client.GetVpnStateAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the GetTelrevoState RPC; the trace message describes it as a server status
        /// request.
        /// </summary>
        public async Task<GetTelrevoStateResponse> GetTelrevoStateAsync(GetTelrevoStateRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient getting server status");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<GetTelrevoStateRequest, GetTelrevoStateResponse>(request, timeout, async (telrevoRequest, time) =>
            {
                return await _client.GetTelrevoStateAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// catchExceptions defaults to true, matching every other method, but a caller can pass
        /// false so ProcessRpc receives false for this probe.
        /// </summary>
        public async Task<IsServiceGrpcServerActiveResponse> IsServiceGrpcServerActiveAsync(IsServiceGrpcServerActiveRequest request, TimeSpan timeout, bool catchExceptions = true)
        {
            _logger.LogTrace("GrpcClient getting if service grpc server is active");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            // Unlike the other methods, the caller's catchExceptions value is forwarded here
            // rather than a constant.
            return await ProcessRpc<IsServiceGrpcServerActiveRequest, IsServiceGrpcServerActiveResponse>(request, timeout, async (isServiceGrpcServerActiveRequest, time) =>
            {
                return await _client.IsServiceGrpcServerActiveAsync(request, deadline: time);
            }, catchExceptions);
        }

        /// <summary>
        /// Sends the SaveTelrevoServer RPC with the owner name stamped on the request first.
        /// </summary>
        public async Task<SaveTelrevoServerResponse> SaveTelrevoServerAsync(SaveTelrevoServerRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient saving server");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<SaveTelrevoServerRequest, SaveTelrevoServerResponse>(request, timeout, async (telrevoRequest, time) =>
            {
                return await _client.SaveTelrevoServerAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the GetVpnPortal RPC; the trace text speaks of a browser command to open a URL,
        /// which describes the expected response.
        /// </summary>
        public async Task<GetVpnPortalResponse> GetVpnPortalAsync(GetVpnPortalRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient getting browser command to open URL");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<GetVpnPortalRequest, GetVpnPortalResponse>(request, timeout, async (vpnRequest, time) =>
            {
                return await _client.GetVpnPortalAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Forwards the request to the TelreVoFile RPC; the trace message ties it to opening a .nac
        /// file.
        /// </summary>
        public async Task<TelreVoFileResponse> TelreVoFileAsync(TelreVoFileRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient sending information of .nac file open");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<TelreVoFileRequest, TelreVoFileResponse>(request, timeout, async (fileRequest, time) =>
            {
                return await _client.TelreVoFileAsync(request, deadline: time);
            }, true);
        }
       
        /// <summary>
        /// Calls the SendOAuthData RPC after stamping the owner name.
        /// </summary>
        public async Task<SendOAuthDataResponse> SendOAuthDataAsync(SendOAuthDataRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient sending OAuth information");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<SendOAuthDataRequest, SendOAuthDataResponse>(request, timeout, async (sendOAuthDataRequest, time) =>
            {
                return await _client.SendOAuthDataAsync(request, deadline: time);
            }, true);
        }
        
        /// <summary>
        /// Calls the StopVpnConnection RPC; the trace text refers to saml/oauth connections.
        /// </summary>
        public async Task<StopVpnConnectionResponse> StopVpnConnectionAsync(StopVpnConnectionRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient stopping saml/oauth connection");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<StopVpnConnectionRequest, StopVpnConnectionResponse>(request, timeout, async (stopVpnConnectionRequest, time) =>
            {
                return await _client.StopVpnConnectionAsync(request, deadline: time);
            }, true);
        }
       
        /// <summary>
        /// The public name differs from the RPC it invokes: the delegate calls
        /// DoManualGatheringAsync on the stub.
        /// </summary>
        public async Task<GatheringResponse> ManualGatherAsync(GatheringRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient apply for a refresh status");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<GatheringRequest, GatheringResponse>(request, timeout, async (doManualGatherRequest, time) =>
            {
                return await _client.DoManualGatheringAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the DisconnectVpn RPC with the stamped owner name.
        /// </summary>
        public async Task<DisconnectVpnResponse> DisconnectVpnAsync(DisconnectVpnRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient send VPN disconnection");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<DisconnectVpnRequest, DisconnectVpnResponse>(request, timeout, async (vpnRequest, time) =>
            {
                return await _client.DisconnectVpnAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the AuthenticateUser RPC with the same stamping and exception flag.
        /// </summary>
        public async Task<AuthenticateUserResponse> AuthenticateUserAsync(AuthenticateUserRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient send user authentication");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<AuthenticateUserRequest, AuthenticateUserResponse>(request, timeout, async (authenticateUserRequest, time) =>
            {
                return await _client.AuthenticateUserAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the TermsOfUse RPC; the trace text says it sends the user's terms-of-use response.
        /// </summary>
        public async Task<TermsOfUseResponse> TermsOfUseAsync(TermsOfUseRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient send terms of use response");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<TermsOfUseRequest, TermsOfUseResponse>(request, timeout, async (termsOfUseRequest, time) =>
            {
                return await _client.TermsOfUseAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the GetAuthenticationStatus RPC.
        /// </summary>
        public async Task<GetAuthenticationStatusResponse> GetAuthenticationStatusAsync(GetAuthenticationStatusRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient get authentication status");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<GetAuthenticationStatusRequest, GetAuthenticationStatusResponse>(request, timeout, async (getAuthenticationStatusRequest, time) =>
            {
                return await _client.GetAuthenticationStatusAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the GetPayloadInfo RPC.
        /// </summary>
        public async Task<GetPayloadInfoResponse> GetPayloadInfoAsync(GetPayloadInfoRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient get payload info");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<GetPayloadInfoRequest, GetPayloadInfoResponse>(request, timeout, async (getPayloadInfoRequest, time) =>
            {
                return await _client.GetPayloadInfoAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the ChangeUILoggerFromLocalAppDataToUserProfile RPC; the method only forwards the
        /// request, and the work happens on the remote side.
        /// </summary>
        public async Task<ChangeUILoggerFromLocalAppDataToUserProfileResponse> ChangeUILoggerFromLocalAppDataToUserProfileAsync(ChangeUILoggerFromLocalAppDataToUserProfileRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient change UI logger from local app data to user profile");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<ChangeUILoggerFromLocalAppDataToUserProfileRequest, ChangeUILoggerFromLocalAppDataToUserProfileResponse>(request, timeout, async (changeUiLoggerRequest, time) =>
            {
                return await _client.ChangeUILoggerFromLocalAppDataToUserProfileAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the GetTermsAndConditions RPC; the trace text says it fetches their title and
        /// text.
        /// </summary>
        public async Task<GetTermsAndConditionsResponse> GetTermsAndConditionsAsync(GetTermsAndConditionsRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient get terms and conditions title and text");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<GetTermsAndConditionsRequest, GetTermsAndConditionsResponse>(request, timeout, async (getTermsAndConditionsRequest, time) =>
            {
                return await _client.GetTermsAndConditionsAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the SendFullPayload RPC.
        /// </summary>
        public async Task<SendFullPayloadResponse> SendFullPayloadAsync(SendFullPayloadRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient send request to send full payload");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<SendFullPayloadRequest, SendFullPayloadResponse>(request, timeout, async (sendFullPayloadRequest, time) =>
            {
                return await _client.SendFullPayloadAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Calls the SendAgentInstalled RPC, the last of the forwarded calls, with the same
        /// stamping and constant flag.
        /// </summary>
        public async Task<SendAgentInstalledResponse> SendAgentInstalledAsync(SendAgentInstalledRequest request, TimeSpan timeout)
        {
            _logger.LogTrace("GrpcClient send request to send agent installed");

            request.RequestUserName = _sessionDataManager.GetProcessOwnerName();

            return await ProcessRpc<SendAgentInstalledRequest, SendAgentInstalledResponse>(request, timeout, async (sendAgentInstalledRequest, time) =>
            {
                return await _client.SendAgentInstalledAsync(request, deadline: time);
            }, true);
        }

        /// <summary>
        /// Builds a new stub over the inherited Channel and replaces any existing one; the stub
        /// uses whatever Channel holds at that moment.
        /// </summary>
        protected override void CreateClient()
        {
            _client = new ValriVikAgentRemoteService.ValriVikAgentRemoteServiceClient(Channel);
        }

        /// <summary>
        /// Reports only whether the field is non-null; it says nothing about whether the underlying
        /// channel is still usable.
        /// </summary>
        protected override bool ClientCreated()
        {
            return _client != null;
        }

        /// <summary>
        /// Public, so outside code can drop the stub; until CreateClient runs again, any RPC
        /// delegate that executes would dereference null.
        /// </summary>
        public override void ClearClient()
        {
            _client = null;
        }
    }
}
