/*
 * Hosts a gRPC endpoint on the loopback address and passes each incoming call to a delegate
 * supplied by the hosting process. Start builds an ASP.NET Core web application that speaks HTTP/2
 * on localhost and maps this class as the gRPC service. The Configure methods store delegates on
 * the instance that called Start. The framework creates its own ServiceGrpcServer for each call,
 * so every handler first looks up the configured instance through Di and fails if the delegate is
 * missing. It then checks the caller's user name for some calls, awaits the delegate and stamps
 * the current logged user onto the response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Grpc.Core;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.SessionData;

namespace TelviVia.Agent.Grpc.Service;

/// <summary>
/// Plays two roles: the long-lived instance that owns the web host and the callbacks, and the
/// per-call instances that the gRPC framework creates to run the overridden handlers.
/// </summary>
public class ServiceGrpcServer : ValriVikAgentRemoteService.ValriVikAgentRemoteServiceBase, IServiceGrpcServer
{
    /// <summary>
    /// Resolved from Di in the constructor, so every instance, including those created per call,
    /// gets its own logger and session manager.
    /// </summary>
    private readonly ILogger<ServiceGrpcServer> _logger;
    /// <summary>
    /// Supplies the logged user name, which is used both to reject calls from another user and to
    /// fill ResponseUserName on every response.
    /// </summary>
    private readonly ISessionDataManager _sessionDataManager;
    /// <summary>
    /// Set only on the instance whose Start reached Build; Dispose uses it and skips the stop
    /// through the null check when it was never set.
    /// </summary>
    private WebApplication _webApplication;
    /// <summary>
    /// Cache of the configured instance, filled lazily by the handlers; it stays null if Di does
    /// not yield a ServiceGrpcServer.
    /// </summary>
    private ServiceGrpcServer _serviceGrpcServer;
    /// <summary>
    /// Set at the top of Start, before anything can fail, so GetPort returns the requested port
    /// even when startup threw and was only logged.
    /// </summary>
    private int _port;

    /// <summary>
    /// Takes no parameters, so the gRPC framework can construct instances on its own; dependencies
    /// come from the static Di container instead of constructor injection.
    /// </summary>
    public ServiceGrpcServer()
    {
        _logger = Di.Get<ILogger<ServiceGrpcServer>>();
        _sessionDataManager = Di.Get<ISessionDataManager>();
    }

    /// <summary>
    /// Blocks until Kestrel is listening, then returns while the host keeps running on its own
    /// threads. Any failure during build or startup is logged and swallowed, so the caller gets no
    /// exception and cannot assume the server is up.
    /// </summary>
    public void Start(int port)
    {
        try
        {
            _port = port;
            // Without TLS there is no protocol negotiation, so HTTP/2 must be the only endpoint
            // protocol for plain-text gRPC to work. AspNetCore framework logging is limited to
            // Warning and above.
            var inMemorySettings = new ConfigurationManager
            {
                ["AllowedHosts"] = "*",
                ["Kestrel:EndpointDefaults:Protocols"] = "Http2",
                ["Logging:LogLevel:Default"] = "Information",
                ["Logging:LogLevel:Microsoft.AspNetCore"] = "Warning"
            };

            var baseAddress = $"http://localhost:{port}";
            _logger.LogInformation("Starting Service Grpc Server: " + baseAddress);

            // Pins the content root to the executable's directory, so the host does not depend on
            // the process's current working directory.
            var webApplicationBuilder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory
            });

            // Added after the builder's default sources, so these keys take precedence over
            // same-named values from appsettings files or environment variables.
            webApplicationBuilder.Configuration.AddConfiguration(inMemorySettings);

            // Registers the gRPC server services that MapGrpcService below depends on.
            webApplicationBuilder.Services.AddGrpc();

            // Registers this instance in the web host's own container; the handlers do not read it
            // from there and resolve through Di instead.
            webApplicationBuilder.Services.AddSingleton<IServiceGrpcServer>(this);

            // Must come after every service registration, because the host's container is fixed
            // once built.
            _webApplication = webApplicationBuilder.Build();
            // ServiceGrpcServer itself is not registered in the host container, so the framework
            // constructs a fresh instance for each call through the parameterless constructor
            // instead of reusing this one.
            _webApplication.MapGrpcService<ServiceGrpcServer>();

            // The address must be added before StartAsync, because Kestrel binds its addresses
            // when it starts.
            _webApplication.Urls.Add(baseAddress);
            // Waits synchronously for startup, so bind errors such as a port already in use
            // surface here and land in the catch block.
            _webApplication.StartAsync().GetAwaiter().GetResult();
            // The returned task is not awaited, so this line does not block and Start returns
            // right after the server begins listening.
            _webApplication.WaitForShutdownAsync();
        }
        catch (Exception e)
        {
            // Startup failures end here and nothing is rethrown, so Start returns normally and the
            // failure shows only in the log.
            _logger.LogException(e);
        }
    }

    /// <summary>
    /// Returns the port passed to the last Start call, or 0 if Start never ran. It does not confirm
    /// that the server is listening.
    /// </summary>
    public int GetPort()
    {
        return _port;
    }

    /// <summary>
    /// These delegates do the real work of each RPC. Handlers read them from the configured
    /// instance found through Di, never from the per-call instance running the handler. A null
    /// field makes the matching RPC fail with a "not configured" exception.
    /// </summary>
    public Func<ConnectVpnRequest, Task<ConnectVpnResponse>> ConnectVpnCallback;
    public Func<GetVpnConfigurationsRequest, Task<GetVpnConfigurationsResponse>> GetVpnConfigurationsCallback;
    public Func<AuthenticateUserRequest, Task<AuthenticateUserResponse>> AuthenticateUserCallback;
    public Func<DisconnectVpnRequest, Task<DisconnectVpnResponse>> DisconnectVpnCallback;
    public Func<GetVpnStateRequest, Task<GetVpnStateResponse>> GetVpnStateCallback;
    public Func<GetTelrevoStateRequest, Task<GetTelrevoStateResponse>> GetTelrevoStateCallback;
    public Func<IsServiceGrpcServerActiveRequest, Task<IsServiceGrpcServerActiveResponse>> IsServiceGrpcServerActiveCallback;
    public Func<SaveTelrevoServerRequest, Task<SaveTelrevoServerResponse>> SaveTelrevoServerCallback;
    public Func<GetVpnPortalRequest, Task<GetVpnPortalResponse>> GetVpnPortalCallback;
    public Func<TelreVoFileRequest, Task<TelreVoFileResponse>> TelreVoFileCallback;
    public Func<SendOAuthDataRequest, Task<SendOAuthDataResponse>> SendOAuthDataCallback;
    public Func<StopVpnConnectionRequest, Task<StopVpnConnectionResponse>> StopVpnConnectionCallback;
    /// <summary>
    /// Serves the DoManualGathering RPC, even though its name does not match the RPC.
    /// </summary>
    public Func<GatheringRequest, Task<GatheringResponse>> ManualGatheringCallback;
    public Func<TermsOfUseRequest, Task<TermsOfUseResponse>> TermsOfUseCallback;
    public Func<GetAuthenticationStatusRequest, Task<GetAuthenticationStatusResponse>> GetAuthenticationStatusCallback;
    public Func<GetPayloadInfoRequest, Task<GetPayloadInfoResponse>> GetPayloadInfoCallback;
    /// <summary>
    /// Serves the ChangeUILoggerFromLocalAppDataToUserProfile RPC; the field name spells "Ui" in a
    /// different case from the RPC.
    /// </summary>
    public Func<ChangeUILoggerFromLocalAppDataToUserProfileRequest, Task<ChangeUILoggerFromLocalAppDataToUserProfileResponse>> ChangeUiLoggerFromLocalAppDataToUserProfileCallback;
    public Func<GetTermsAndConditionsRequest, Task<GetTermsAndConditionsResponse>> GetTermsAndConditionsCallback;
    public Func<SendFullPayloadRequest, Task<SendFullPayloadResponse>> SendFullPayloadCallback;

    /// <summary>
    /// Declared apart from the others, but SendAgentInstalled uses it in exactly the same way.
    /// </summary>
    public Func<SendAgentInstalledRequest, Task<SendAgentInstalledResponse>> SendAgentInstalledCallback;

    /// <summary>
    /// Each Configure method overwrites the previous delegate, so the last registration wins and
    /// passing null disables the RPC. A call already in progress keeps the delegate it read when it
    /// invoked it.
    /// </summary>
    public void ConfigureConnectVpnCallback(Func<ConnectVpnRequest, Task<ConnectVpnResponse>> callback)
    {
        ConnectVpnCallback = callback;
    }

    public void ConfigureGetVpnConfigurationsCallback(Func<GetVpnConfigurationsRequest, Task<GetVpnConfigurationsResponse>> callback)
    {
        GetVpnConfigurationsCallback = callback;
    }

    public void ConfigureDisconnectVpnCallback(Func<DisconnectVpnRequest, Task<DisconnectVpnResponse>> callback)
    {
        DisconnectVpnCallback = callback;
    }

    public void ConfigureGetVpnStateCallback(Func<GetVpnStateRequest, Task<GetVpnStateResponse>> callback)
    {
        GetVpnStateCallback = callback;
    }

    public void ConfigureGetTelrevoStateCallback(Func<GetTelrevoStateRequest, Task<GetTelrevoStateResponse>> callback)
    {
        GetTelrevoStateCallback = callback;
    }

    public void ConfigureIsServiceGrpcServerActiveCallback(Func<IsServiceGrpcServerActiveRequest, Task<IsServiceGrpcServerActiveResponse>> callback)
    {
        IsServiceGrpcServerActiveCallback = callback;
    }

    public void ConfigureSaveTelrevoServerCallback(Func<SaveTelrevoServerRequest, Task<SaveTelrevoServerResponse>> callback)
    {
        SaveTelrevoServerCallback = callback;
    }

    public void ConfigureGetVpnPortalCallback(Func<GetVpnPortalRequest, Task<GetVpnPortalResponse>> callback)
    {
        GetVpnPortalCallback = callback;
    }

    public void ConfigureTelreVoFileCallback(Func<TelreVoFileRequest, Task<TelreVoFileResponse>> callback)
    {
        TelreVoFileCallback = callback;
    }

    public void ConfigureSendOAuthDataCallback(Func<SendOAuthDataRequest, Task<SendOAuthDataResponse>> callback)
    {
        SendOAuthDataCallback = callback;
    }

    public void ConfigureStopVpnConnectionCallback(Func<StopVpnConnectionRequest, Task<StopVpnConnectionResponse>> callback)
    {
        StopVpnConnectionCallback = callback;
    }

    /// <summary>
    /// Stores the delegate that the DoManualGathering handler invokes.
    /// </summary>
    public void ConfigureManualGatheringCallback(Func<GatheringRequest, Task<GatheringResponse>> callback)
    {
        ManualGatheringCallback = callback;
    }

    public void ConfigureAuthenticateUserCallback(Func<AuthenticateUserRequest, Task<AuthenticateUserResponse>> callback)
    {
        AuthenticateUserCallback = callback;
    }

    public void ConfigureTermsOfUseCallback(Func<TermsOfUseRequest, Task<TermsOfUseResponse>> callback)
    {
        TermsOfUseCallback = callback;
    }

    public void ConfigureGetAuthenticationStatusCallback(Func<GetAuthenticationStatusRequest, Task<GetAuthenticationStatusResponse>> callback)
    {
        GetAuthenticationStatusCallback = callback;
    }

    public void ConfigureGetPayloadInfoCallback(Func<GetPayloadInfoRequest, Task<GetPayloadInfoResponse>> callback)
    {
        GetPayloadInfoCallback = callback;
    }

    /// <summary>
    /// Uses the "UI" casing in the method name while assigning the field spelled "Ui".
    /// </summary>
    public void ConfigureChangeUILoggerFromLocalAppDataToUserProfileCallback(Func<ChangeUILoggerFromLocalAppDataToUserProfileRequest, Task<ChangeUILoggerFromLocalAppDataToUserProfileResponse>> callback)
    {
        ChangeUiLoggerFromLocalAppDataToUserProfileCallback = callback;
    }

    public void ConfigureGetTermsAndConditionsCallback(Func<GetTermsAndConditionsRequest, Task<GetTermsAndConditionsResponse>> callback)
    {
        GetTermsAndConditionsCallback = callback;
    }

    public void ConfigureSendFullPayloadCallback(Func<SendFullPayloadRequest, Task<SendFullPayloadResponse>> callback)
    {
        SendFullPayloadCallback = callback;
    }

    public void ConfigureSendAgentInstalledCallback(Func<SendAgentInstalledRequest, Task<SendAgentInstalledResponse>> callback)
    {
        SendAgentInstalledCallback = callback;
    }

    /// <summary>
    /// Every handler follows this pattern: resolve the configured instance, require its delegate,
    /// check the requesting user for some calls, await the delegate, then set ResponseUserName. Any
    /// exception thrown here reaches the client as an RPC error status, not as a response.
    /// </summary>
    public override async Task<ConnectVpnResponse> ConnectVpn(ConnectVpnRequest request, ServerCallContext context)
    {
        // Lazy lookup per handling instance; since the framework creates a new instance for each
        // call, this lookup usually runs on every request. The as cast yields null if Di returns
        // some other IServiceGrpcServer implementation.
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        // The null-conditional covers both a failed lookup and an unset delegate, so both cases
        // are reported as "not configured".
        if (_serviceGrpcServer?.ConnectVpnCallback == null)
        {
            _logger.LogError("Grpc ConnectVpn Callback not configured");
            throw new Exception("Grpc ConnectVpn Callback not configured");
        }

        // On Windows only, the request must name the logged user exactly. string.Equals is ordinal
        // and case-sensitive, so a request for "alice" is rejected when the logged user is
        // "Alice", and it is also rejected when GetLoggedUserName returns null. On other platforms
        // ConnectVpn skips this check.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !request.RequestUserName.Equals(_sessionDataManager.GetLoggedUserName()))
        {
            // The message includes both names, so the log shows who made the request and which
            // user the service considers logged in.
            _logger.LogWarning($"Request {nameof(ConnectVpn)} with incorrect user: RequestUserName({request.RequestUserName}) ResponseUserName({_sessionDataManager.GetLoggedUserName()})");
            throw new Exception($"Request {nameof(ConnectVpn)} with incorrect user: RequestUserName({request.RequestUserName}) ResponseUserName({_sessionDataManager.GetLoggedUserName()})");
        }

        // The callback must return a non-null response, because the next line writes to it.
        var response = await _serviceGrpcServer.ConnectVpnCallback(request);
        // Overwrites any value the callback set, so the client sees the user logged in at reply
        // time, not at request time.
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    /// <summary>
    /// Same flow as ConnectVpn but with no user check, so any caller that reaches the endpoint gets
    /// a reply.
    /// </summary>
    public override async Task<GetVpnConfigurationsResponse> GetVpnConfigurations(GetVpnConfigurationsRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.GetVpnConfigurationsCallback == null)
        {
            _logger.LogError("Grpc GetVpnConfigurations Callback not configured");
            throw new Exception("Grpc GetVpnConfigurations Callback not configured");
        }

        var response = await _serviceGrpcServer.GetVpnConfigurationsCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<GetVpnStateResponse> GetVpnState(GetVpnStateRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.GetVpnStateCallback == null)
        {
            _logger.LogError("Grpc GetVpnState Callback not configured");
            throw new Exception("Grpc GetVpnState Callback not configured");
        }

        var response = await _serviceGrpcServer.GetVpnStateCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<GetTelrevoStateResponse> GetTelrevoState(GetTelrevoStateRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.GetTelrevoStateCallback == null)
        {
            _logger.LogError("Grpc GetTelrevoState Callback not configured");
            throw new Exception("Grpc GetTelrevoState Callback not configured");
        }

        var response = await _serviceGrpcServer.GetTelrevoStateCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    /// <summary>
    /// Even this liveness probe depends on a configured callback; if the callback is unset, the
    /// probe fails while the host itself is running.
    /// </summary>
    public override async Task<IsServiceGrpcServerActiveResponse> IsServiceGrpcServerActive(IsServiceGrpcServerActiveRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.IsServiceGrpcServerActiveCallback == null)
        {
            _logger.LogError("Grpc IsServiceGrpcServerActive Callback not configured");
            throw new Exception("Grpc IsServiceGrpcServerActive Callback not configured");
        }
        var response = await _serviceGrpcServer.IsServiceGrpcServerActiveCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<SaveTelrevoServerResponse> SaveTelrevoServer(SaveTelrevoServerRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.SaveTelrevoServerCallback == null)
        {
            _logger.LogError("Grpc SaveTelrevoServer Callback not configured");
            throw new Exception("Grpc SaveTelrevoServer Callback not configured");
        }

        var response = await _serviceGrpcServer.SaveTelrevoServerCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<GetVpnPortalResponse> GetVpnPortal(GetVpnPortalRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.GetVpnPortalCallback == null)
        {
            _logger.LogError("Grpc GetVpnPortal Callback not configured");
            throw new Exception("Grpc GetVpnPortal Callback not configured");
        }

        var response = await _serviceGrpcServer.GetVpnPortalCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<TelreVoFileResponse> TelreVoFile(TelreVoFileRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.TelreVoFileCallback == null)
        {
            _logger.LogError("Grpc TelreVoFile Callback not configured");
            throw new Exception("Grpc TelreVoFile Callback not configured");
        }

        var response = await _serviceGrpcServer.TelreVoFileCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<SendOAuthDataResponse> SendOAuthData(SendOAuthDataRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.SendOAuthDataCallback == null)
        {
            _logger.LogError("Grpc SendOAuthData Callback not configured");
            throw new Exception("Grpc SendOAuthData Callback not configured");
        }

        var response = await _serviceGrpcServer.SendOAuthDataCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<StopVpnConnectionResponse> StopVpnConnection(StopVpnConnectionRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.StopVpnConnectionCallback == null)
        {
            _logger.LogError("Grpc StopVpnConnection Callback not configured");
            throw new Exception("Grpc StopVpnConnection Callback not configured");
        }

        var response = await _serviceGrpcServer.StopVpnConnectionCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    /// <summary>
    /// The RPC is named DoManualGathering, its delegate is ManualGatheringCallback, and the log
    /// text uses the RPC name.
    /// </summary>
    public override async Task<GatheringResponse> DoManualGathering(GatheringRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.ManualGatheringCallback == null)
        {
            _logger.LogError("Grpc DoManualGathering Callback not configured");
            throw new Exception("Grpc DoManualGathering Callback not configured");
        }

        var response = await _serviceGrpcServer.ManualGatheringCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    /// <summary>
    /// Mirrors ConnectVpn, including the user check that applies only on Windows.
    /// </summary>
    public override async Task<DisconnectVpnResponse> DisconnectVpn(DisconnectVpnRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.DisconnectVpnCallback == null)
        {
            _logger.LogError("Grpc DisconnectVpn Callback not configured");
            throw new Exception("Grpc DisconnectVpn Callback not configured");
        }

        // Uses the same ordinal comparison as ConnectVpn. This check runs after the callback
        // check, so an unset callback is reported before a wrong user.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !request.RequestUserName.Equals(_sessionDataManager.GetLoggedUserName()))
        {
            _logger.LogWarning($"Request {nameof(DisconnectVpn)} with incorrect user: RequestUserName({request.RequestUserName}) ResponseUserName({_sessionDataManager.GetLoggedUserName()})");
            throw new Exception($"Request {nameof(DisconnectVpn)} with incorrect user: RequestUserName({request.RequestUserName}) ResponseUserName({_sessionDataManager.GetLoggedUserName()})");
        }

        var response = await _serviceGrpcServer.DisconnectVpnCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    /// <summary>
    /// Unlike ConnectVpn and DisconnectVpn, this handler applies its user check on every platform,
    /// not only on Windows.
    /// </summary>
    public override async Task<AuthenticateUserResponse> AuthenticateUser(AuthenticateUserRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.AuthenticateUserCallback == null)
        {
            _logger.LogError("Grpc AuthenticateUser Callback not configured");
            throw new Exception("Grpc AuthenticateUser Callback not configured");
        }

        // If GetLoggedUserName returns null, Equals returns false and the request is refused. Case
        // differences also cause rejection.
        if (!request.RequestUserName.Equals(_sessionDataManager.GetLoggedUserName()))
        {
            _logger.LogWarning($"Request {nameof(AuthenticateUser)} with incorrect user: RequestUserName({request.RequestUserName}) ResponseUserName({_sessionDataManager.GetLoggedUserName()})");
            throw new Exception($"Request {nameof(AuthenticateUser)} with incorrect user: RequestUserName({request.RequestUserName}) ResponseUserName({_sessionDataManager.GetLoggedUserName()})");
        }

        // The callback runs only after both the configuration check and the user check have
        // passed.
        var response = await _serviceGrpcServer.AuthenticateUserCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<TermsOfUseResponse> TermsOfUse(TermsOfUseRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.TermsOfUseCallback == null)
        {
            _logger.LogError("Grpc TermsOfUse Callback not configured");
            throw new Exception("Grpc TermsOfUse Callback not configured");
        }

        var response = await _serviceGrpcServer.TermsOfUseCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<GetAuthenticationStatusResponse> GetAuthenticationStatus(GetAuthenticationStatusRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.GetAuthenticationStatusCallback == null)
        {
            _logger.LogError("Grpc GetAuthenticationStatus Callback not configured");
            throw new Exception("Grpc GetAuthenticationStatus Callback not configured");
        }

        var response = await _serviceGrpcServer.GetAuthenticationStatusCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<GetPayloadInfoResponse> GetPayloadInfo(GetPayloadInfoRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.GetPayloadInfoCallback == null)
        {
            _logger.LogError("Grpc GetPayloadInfo Callback not configured");
            throw new Exception("Grpc GetPayloadInfo Callback not configured");
        }

        var response = await _serviceGrpcServer.GetPayloadInfoCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    /// <summary>
    /// The RPC method and the Configure method use "UI", while the delegate field uses "Ui"; the
    /// handler reads the field.
    /// </summary>
    public override async Task<ChangeUILoggerFromLocalAppDataToUserProfileResponse> ChangeUILoggerFromLocalAppDataToUserProfile(ChangeUILoggerFromLocalAppDataToUserProfileRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.ChangeUiLoggerFromLocalAppDataToUserProfileCallback == null)
        {
            _logger.LogError("Grpc ChangeUILoggerFromLocalAppDataToUserProfile Callback not configured");
            throw new Exception("Grpc ChangeUILoggerFromLocalAppDataToUserProfile Callback not configured");
        }

        var response = await _serviceGrpcServer.ChangeUiLoggerFromLocalAppDataToUserProfileCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<GetTermsAndConditionsResponse> GetTermsAndConditions(GetTermsAndConditionsRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.GetTermsAndConditionsCallback == null)
        {
            _logger.LogError("Grpc GetTermsAndConditions Callback not configured");
            throw new Exception("Grpc GetTermsAndConditions Callback not configured");
        }

        var response = await _serviceGrpcServer.GetTermsAndConditionsCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    public override async Task<SendFullPayloadResponse> SendFullPayload(SendFullPayloadRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.SendFullPayloadCallback == null)
        {
            _logger.LogError("Grpc SendFullPayload Callback not configured");
            throw new Exception("Grpc SendFullPayload Callback not configured");
        }

        var response = await _serviceGrpcServer.SendFullPayloadCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    /// <summary>
    /// The last of the pass-through handlers: no user check, and ResponseUserName is set in the
    /// same way as elsewhere.
    /// </summary>
    public override async Task<SendAgentInstalledResponse> SendAgentInstalled(SendAgentInstalledRequest request, ServerCallContext context)
    {
        if (_serviceGrpcServer == null)
            _serviceGrpcServer = Di.Get<IServiceGrpcServer>() as ServiceGrpcServer;

        if (_serviceGrpcServer?.SendAgentInstalledCallback == null)
        {
            _logger.LogError("Grpc SendAgentInstalled Callback not configured");
            throw new Exception("Grpc SendAgentInstalled Callback not configured");
        }

        var response = await _serviceGrpcServer.SendAgentInstalledCallback(request);
        response.ResponseUserName = _sessionDataManager.GetLoggedUserName();

        return response;
    }

    /// <summary>
    /// Has an effect only on the instance whose Start reached Build; on per-call instances the web
    /// application is null, so nothing happens.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Stops the host synchronously and waits for shutdown to finish. Errors are logged
            // instead of thrown, so disposal itself does not fail.
            _webApplication?.StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _logger.LogException(e);
        }
    }
}
