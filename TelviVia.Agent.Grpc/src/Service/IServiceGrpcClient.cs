/*
 * Lists the calls the tray UI can make to the service. Each call has one request type, one
 * response type and a timeout the caller chooses. Every method has a matching Configure...Callback
 * on IServiceGrpcServer that takes the same request and returns the same response, so a new call
 * has to be added on both sides.
 */
using System;
using System.Threading.Tasks;

namespace TelviVia.Agent.Grpc.Service
{
    /// <summary>
    /// The tray UI's client of the service's gRPC server (ServiceGrpcClient).
    /// </summary>
    public interface IServiceGrpcClient : IGrpcClient
    {
        /// <summary>
        /// Each call takes its own timeout, so different calls can use different limits.
        /// </summary>
        Task<ConnectVpnResponse> ConnectVpnAsync(ConnectVpnRequest request, TimeSpan timeout);
        Task<GetVpnConfigurationsResponse> GetVpnConfigurationsAsync(GetVpnConfigurationsRequest request, TimeSpan timeout);
        Task<GetVpnStateResponse> GetVpnStateAsync(GetVpnStateRequest request, TimeSpan timeout);
        Task<GetTelrevoStateResponse> GetTelrevoStateAsync(GetTelrevoStateRequest request, TimeSpan timeout);
        /// <summary>
        /// The only call with a catchExceptions switch, which defaults to true;
        /// IsUiGrpcServerActive on IUiGrpcClient has the same shape for the other direction.
        /// </summary>
        Task<IsServiceGrpcServerActiveResponse> IsServiceGrpcServerActiveAsync(IsServiceGrpcServerActiveRequest request, TimeSpan timeout, bool catchExceptions = true);
        Task<SaveTelrevoServerResponse> SaveTelrevoServerAsync(SaveTelrevoServerRequest request, TimeSpan timeout);
        Task<GetVpnPortalResponse> GetVpnPortalAsync(GetVpnPortalRequest request, TimeSpan timeout);
        Task<TelreVoFileResponse> TelreVoFileAsync(TelreVoFileRequest request, TimeSpan timeout);
        Task<SendOAuthDataResponse> SendOAuthDataAsync(SendOAuthDataRequest request, TimeSpan timeout);
        Task<StopVpnConnectionResponse> StopVpnConnectionAsync(StopVpnConnectionRequest request, TimeSpan timeout);
        /// <summary>
        /// The names on the two sides differ: this call pairs with ConfigureManualGatheringCallback
        /// through the shared GatheringRequest and GatheringResponse types.
        /// </summary>
        Task<GatheringResponse> ManualGatherAsync(GatheringRequest request, TimeSpan timeout);
        Task<DisconnectVpnResponse> DisconnectVpnAsync(DisconnectVpnRequest request, TimeSpan timeout);
        Task<AuthenticateUserResponse> AuthenticateUserAsync(AuthenticateUserRequest request, TimeSpan timeout);
        Task<TermsOfUseResponse> TermsOfUseAsync(TermsOfUseRequest request, TimeSpan timeout);
        Task<GetAuthenticationStatusResponse> GetAuthenticationStatusAsync(GetAuthenticationStatusRequest request, TimeSpan timeout);
        Task<GetPayloadInfoResponse> GetPayloadInfoAsync(GetPayloadInfoRequest request, TimeSpan timeout);
        Task<ChangeUILoggerFromLocalAppDataToUserProfileResponse> ChangeUILoggerFromLocalAppDataToUserProfileAsync(ChangeUILoggerFromLocalAppDataToUserProfileRequest request, TimeSpan timeout);
        Task<GetTermsAndConditionsResponse> GetTermsAndConditionsAsync(GetTermsAndConditionsRequest request, TimeSpan timeout);
        Task<SendFullPayloadResponse> SendFullPayloadAsync(SendFullPayloadRequest request, TimeSpan timeout);
        /// <summary>
        /// The last of twenty calls; IServiceGrpcServer declares twenty Configure methods, one for
        /// each.
        /// </summary>
        Task<SendAgentInstalledResponse> SendAgentInstalledAsync(SendAgentInstalledRequest request, TimeSpan timeout);
    }
}
