/*
 * Declares the thirteen calls the service makes to a tray UI. Each has its own request type,
 * response type and timeout, and each matches a Configure...Callback on IUiGrpcServer with the
 * same types. Unlike IServiceGrpcClient, these names have no Async suffix.
 */
using System;
using System.Threading.Tasks;

namespace TelviVia.Agent.Grpc.UI;

/// <summary>
/// The service's client of one tray UI's gRPC server (UiGrpcClient). UiGrpcClientManager finds the
/// broadcast methods by name on this interface, so they must stay declared here.
/// </summary>
public interface IUiGrpcClient : IGrpcClient
{
    Task<VpnConfigurationChangedResponse> VpnConfigurationChanged(VpnConfigurationChangedRequest request, TimeSpan timeout);
    Task<PolicyChangedResponse> PolicyChanged(PolicyChangedRequest request, TimeSpan timeout);
    Task<LastPayloadTimeChangedResponse> LastPayloadTimeChanged(LastPayloadTimeChangedRequest request, TimeSpan timeout);
    Task<ServerConfigurationChangedResponse> ServerConfigurationChanged(ServerConfigurationChangedRequest request, TimeSpan timeout);
    Task<ServerStatusChangedResponse> ServerStatusChanged(ServerStatusChangedRequest request, TimeSpan timeout);
    Task<UiConfigurationChangedResponse> UiConfigurationChanged(UiConfigurationChangedRequest request, TimeSpan timeout);
    Task<ExecuteUserAlertResponse> ExecuteUserAlert(ExecuteUserAlertRequest request, TimeSpan timeout);
    Task<VpnAutoConnectResponse> VpnAutoConnect(VpnAutoConnectRequest request, TimeSpan timeout);
    Task<AuthenticationStatusChangedResponse> AuthenticationStatusChanged(AuthenticationStatusChangedRequest request, TimeSpan timeout);
    /// <summary>
    /// The only call with catchExceptions, which defaults to true, like
    /// IsServiceGrpcServerActiveAsync in the other direction.
    /// </summary>
    Task<IsUiGrpcServerActiveResponse> IsUiGrpcServerActive(IsUiGrpcServerActiveRequest request, TimeSpan timeout, bool catchExceptions = true);
    Task<UiLoggerChangedResponse> UiLoggerChanged(UiLoggerChangedRequest request, TimeSpan timeout);
    Task<VpnAuthenticationPerformedResponse> VpnAuthenticationPerformed(VpnAuthenticationPerformedRequest request, TimeSpan timeout);
    /// <summary>
    /// Every response type in this list has a CreateInstance factory in the UI ResponsePartials.
    /// </summary>
    Task<VpnServerChosenResponse> VpnServerChosen(VpnServerChosenRequest request, TimeSpan timeout);
}
