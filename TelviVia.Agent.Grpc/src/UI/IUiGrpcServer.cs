/*
 * Declares the hooks through which the tray UI supplies handlers for the thirteen calls of
 * IUiGrpcClient, in the same order as that interface. Each handler is an asynchronous function
 * from the request type to the response type the service expects.
 */
using System;
using System.Threading.Tasks;

namespace TelviVia.Agent.Grpc.UI;

/// <summary>
/// The tray UI's gRPC server: each RPC is answered by the callback configured for it.
/// </summary>
public interface IUiGrpcServer : IGrpcServer
{
    /// <summary>
    /// The handler returns a Task, so the UI can await its own work before it answers.
    /// </summary>
    void ConfigureVpnConfigurationChangedCallback(Func<VpnConfigurationChangedRequest, Task<VpnConfigurationChangedResponse>> callback);
    void ConfigurePolicyChangedCallback(Func<PolicyChangedRequest, Task<PolicyChangedResponse>> callback);
    void ConfigureLastPayloadTimeChangedCallback(Func<LastPayloadTimeChangedRequest, Task<LastPayloadTimeChangedResponse>> callback);
    void ConfigureServerConfigurationChangedCallback(Func<ServerConfigurationChangedRequest, Task<ServerConfigurationChangedResponse>> callback);
    void ConfigureServerStatusChangedCallback(Func<ServerStatusChangedRequest, Task<ServerStatusChangedResponse>> callback);
    void ConfigureUiConfigurationChangedCallback(Func<UiConfigurationChangedRequest, Task<UiConfigurationChangedResponse>> callback);
    void ConfigureExecuteUserAlertCallback(Func<ExecuteUserAlertRequest, Task<ExecuteUserAlertResponse>> callback);
    void ConfigureVpnAutoConnectCallback(Func<VpnAutoConnectRequest, Task<VpnAutoConnectResponse>> callback);
    void ConfigureAuthenticationStatusChangedCallback(Func<AuthenticationStatusChangedRequest, Task<AuthenticationStatusChangedResponse>> callback);
    /// <summary>
    /// Answers IsUiGrpcServerActive; its response type has a CreateInstance factory like every
    /// other response here.
    /// </summary>
    void ConfigureIsUiGrpcServerActiveCallback(Func<IsUiGrpcServerActiveRequest, Task<IsUiGrpcServerActiveResponse>> callback);
    void ConfigureUiLoggerChangedCallback(Func<UiLoggerChangedRequest, Task<UiLoggerChangedResponse>> callback);
    void ConfigureVpnAuthenticationPerformedCallback(Func<VpnAuthenticationPerformedRequest, Task<VpnAuthenticationPerformedResponse>> callback);
    /// <summary>
    /// A new UI call needs a hook here, a matching method on IUiGrpcClient, and a CreateInstance in
    /// the UI ResponsePartials.
    /// </summary>
    void ConfigureVpnServerChosenCallback(Func<VpnServerChosenRequest, Task<VpnServerChosenResponse>> callback);
}
