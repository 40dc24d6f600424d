/*
 * Declares the hooks through which the service supplies a handler for each of the twenty calls of
 * IServiceGrpcClient. Each hook takes an asynchronous function from the request type to the
 * response type the client expects. The order here differs from the client's, so calls are matched
 * by their request and response types, not by position.
 */
using System;
using System.Threading.Tasks;

namespace TelviVia.Agent.Grpc.Service;

/// <summary>
/// The service's gRPC server: each RPC is answered by the callback configured for it.
/// </summary>
public interface IServiceGrpcServer : IGrpcServer
{
    /// <summary>
    /// The handler returns a Task, so it can await its own work before the reply is sent.
    /// </summary>
    void ConfigureConnectVpnCallback(Func<ConnectVpnRequest, Task<ConnectVpnResponse>> callback);
    void ConfigureGetVpnConfigurationsCallback(Func<GetVpnConfigurationsRequest, Task<GetVpnConfigurationsResponse>> callback);
    void ConfigureDisconnectVpnCallback(Func<DisconnectVpnRequest, Task<DisconnectVpnResponse>> callback);
    void ConfigureGetVpnStateCallback(Func<GetVpnStateRequest, Task<GetVpnStateResponse>> callback);
    void ConfigureGetTelrevoStateCallback(Func<GetTelrevoStateRequest, Task<GetTelrevoStateResponse>> callback);
    void ConfigureIsServiceGrpcServerActiveCallback(Func<IsServiceGrpcServerActiveRequest, Task<IsServiceGrpcServerActiveResponse>> callback);
    void ConfigureSaveTelrevoServerCallback(Func<SaveTelrevoServerRequest, Task<SaveTelrevoServerResponse>> callback);
    void ConfigureGetVpnPortalCallback(Func<GetVpnPortalRequest, Task<GetVpnPortalResponse>> callback);
    void ConfigureTelreVoFileCallback(Func<TelreVoFileRequest, Task<TelreVoFileResponse>> callback);
    void ConfigureSendOAuthDataCallback(Func<SendOAuthDataRequest, Task<SendOAuthDataResponse>> callback);
    void ConfigureStopVpnConnectionCallback(Func<StopVpnConnectionRequest, Task<StopVpnConnectionResponse>> callback);
    /// <summary>
    /// Serves the client's ManualGatherAsync; the names differ, but the GatheringRequest and
    /// GatheringResponse types link the two.
    /// </summary>
    void ConfigureManualGatheringCallback(Func<GatheringRequest, Task<GatheringResponse>> callback);
    void ConfigureAuthenticateUserCallback(Func<AuthenticateUserRequest, Task<AuthenticateUserResponse>> callback);
    void ConfigureTermsOfUseCallback(Func<TermsOfUseRequest, Task<TermsOfUseResponse>> callback);
    void ConfigureGetAuthenticationStatusCallback(Func<GetAuthenticationStatusRequest, Task<GetAuthenticationStatusResponse>> callback);
    void ConfigureGetPayloadInfoCallback(Func<GetPayloadInfoRequest, Task<GetPayloadInfoResponse>> callback);
    void ConfigureChangeUILoggerFromLocalAppDataToUserProfileCallback(Func<ChangeUILoggerFromLocalAppDataToUserProfileRequest, Task<ChangeUILoggerFromLocalAppDataToUserProfileResponse>> callback);
    void ConfigureGetTermsAndConditionsCallback(Func<GetTermsAndConditionsRequest, Task<GetTermsAndConditionsResponse>> callback);
    void ConfigureSendFullPayloadCallback(Func<SendFullPayloadRequest, Task<SendFullPayloadResponse>> callback);
    /// <summary>
    /// A new call needs a hook here, a method on IServiceGrpcClient, and its response type marked
    /// IGrpcResponseCommon in the service ResponsePartials.
    /// </summary>
    void ConfigureSendAgentInstalledCallback(Func<SendAgentInstalledRequest, Task<SendAgentInstalledResponse>> callback);
}
