/*
 * Runs a local gRPC endpoint that receives UI notifications and hands each one to a delegate
 * registered by the host. Start builds and starts an ASP.NET Core web application on localhost,
 * registers this object as IUiGrpcServer in that application's container and maps UiGrpcServer as
 * the service. The framework then creates its own UiGrpcServer for each call, so every handler
 * looks up IUiGrpcServer through Di and reads its delegate from that instance. The Configure
 * methods must therefore be called on the instance Di returns, before calls arrive. Every reply is
 * stamped with the process owner's name, and two handlers on Windows also refuse requests that
 * name another user.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.SessionData;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TelviVia.Agent.Grpc.UI;

/// <summary>
/// Serves as both the gRPC service implementation and the holder of the delegates, but only the
/// Di-resolved object's delegates are ever invoked.
/// </summary>
public class UiGrpcServer : ValriVikAgentRemoteUi.ValriVikAgentRemoteUiBase, IUiGrpcServer
{
    private readonly ILogger<UiGrpcServer> _logger;
    private readonly ISessionDataManager _sessionDataManager;
    private WebApplication _webApplication;
    /// <summary>
    /// Instance the delegates are read from. It is resolved lazily from Di on the first call this
    /// object handles and cast to UiGrpcServer, so it stays null if Di returns some other
    /// IUiGrpcServer implementation, and every handler then throws its not-configured exception.
    /// </summary>
    private UiGrpcServer _uiGrpcServer;
    /// <summary>
    /// Port passed to Start; it stays 0 until Start runs.
    /// </summary>
    private int _port;

    /// <summary>
    /// Public delegates set by the Configure methods below; each handler reads the one for its RPC,
    /// and a null delegate makes that RPC fail.
    /// </summary>
    public Func<VpnConfigurationChangedRequest, Task<VpnConfigurationChangedResponse>> VpnConfigurationChangedCallback;
    public Func<PolicyChangedRequest, Task<PolicyChangedResponse>> PolicyChangedCallback;
    public Func<LastPayloadTimeChangedRequest, Task<LastPayloadTimeChangedResponse>> LastPayloadTimeChangedCallback;
    public Func<ServerConfigurationChangedRequest, Task<ServerConfigurationChangedResponse>> ServerConfigurationChangedCallback;
    public Func<ServerStatusChangedRequest, Task<ServerStatusChangedResponse>> ServerStatusChangedCallback;
    public Func<UiConfigurationChangedRequest, Task<UiConfigurationChangedResponse>> UiConfigurationChangedCallback;
    public Func<ExecuteUserAlertRequest, Task<ExecuteUserAlertResponse>> ExecuteUserAlertCallback;
    public Func<VpnAutoConnectRequest, Task<VpnAutoConnectResponse>> VpnAutoConnectCallback;
    public Func<AuthenticationStatusChangedRequest, Task<AuthenticationStatusChangedResponse>> AuthenticationStatusChangedCallback;
    public Func<IsUiGrpcServerActiveRequest, Task<IsUiGrpcServerActiveResponse>> IsGrpcServerActiveCallback;
    public Func<UiLoggerChangedRequest, Task<UiLoggerChangedResponse>> UiLoggerChangedCallback;
    public Func<VpnAuthenticationPerformedRequest, Task<VpnAuthenticationPerformedResponse>> VpnAuthenticationPerformedCallback;
    public Func<VpnServerChosenRequest, Task<VpnServerChosenResponse>> VpnServerChosenCallback;

    /// <summary>
    /// Parameterless so the gRPC framework can construct the service itself. Dependencies come from
    /// Di rather than constructor injection, so Di must already provide a logger and an
    /// ISessionDataManager when any instance is created.
    /// </summary>
    public UiGrpcServer()
    {
        _logger = Di.Get<ILogger<UiGrpcServer>>();
        _sessionDataManager = Di.Get<ISessionDataManager>();
    }

    public void Start(int port)
    {
        try
        {
            // Stored first, so GetPort reports the requested port even if the startup below fails
            // and is only logged.
            _port = port;

            // In-memory settings layered over the builder's defaults; they are added later, so
            // they take precedence over same-named keys from appsettings or environment variables.
            IConfiguration configuration = new ConfigurationManager();
            configuration["AllowedHosts"] = "*";
            // gRPC over plain http needs HTTP/2 without TLS, so every Kestrel endpoint is limited
            // to Http2 and HTTP/1.1 clients cannot talk to it.
            configuration["Kestrel:EndpointDefaults:Protocols"] = "Http2";
            configuration["Logging:LogLevel:Default"] = "Information";
            configuration["Logging:LogLevel:Microsoft.AspNetCore"] = "Warning";

            string url = $"http://localhost:{port}";

            _logger.LogInformation($"Starting UI Grpc Server: {url}");

            // Content root is the application's base directory, so any settings files are looked
            // up next to the binaries rather than in the current working directory.
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Configuration.AddConfiguration(configuration);

            builder.Services.AddGrpc();
            // Registers this same object as IUiGrpcServer in the web application's container. The
            // concrete UiGrpcServer type is not registered, so the gRPC framework builds a new
            // UiGrpcServer per call through the parameterless constructor.
            builder.Services.AddSingleton<IUiGrpcServer>(this);

            _webApplication = builder.Build();
            // Mapping must come after Build and before StartAsync, or the service would not be
            // routed.
            _webApplication.MapGrpcService<UiGrpcServer>();
            _webApplication.Urls.Add(url);
            // Blocks until Kestrel is listening, so a failure such as a port already in use
            // surfaces here as an exception that the catch below handles.
            _webApplication.StartAsync().GetAwaiter().GetResult();
            // The returned task is not awaited, so Start returns while the server keeps running
            // until Dispose stops it.
            _webApplication.WaitForShutdownAsync();
        }
        catch (Exception e)
        {
            // Startup failures never reach the caller; the log is their only trace.
            _logger.LogException(e);
        }
    }


    public int GetPort() => _port;

    public override async Task<VpnConfigurationChangedResponse> VpnConfigurationChanged(
        VpnConfigurationChangedRequest request,
        ServerCallContext context)
    {
        // Resolves the delegate holder once per service object; see _uiGrpcServer.
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        // A missing delegate is logged and thrown, and gRPC reports the unhandled exception to the
        // client as a failed call instead of sending an empty reply.
        if (_uiGrpcServer?.VpnConfigurationChangedCallback == null)
        {
            _logger.LogError("Grpc VpnConfigurationChanged Callback not configured");
            throw new Exception("Grpc VpnConfigurationChanged Callback not configured");
        }

        VpnConfigurationChangedResponse response = await _uiGrpcServer.VpnConfigurationChangedCallback(request);
        // Set after the callback returns, so it overwrites any ResponseUserName the callback
        // filled in. Every handler below does the same.
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Same flow as VpnConfigurationChanged: resolve the holder, require the delegate, await it,
    /// then stamp the process owner's name.
    /// </summary>
    public override async Task<PolicyChangedResponse> PolicyChanged(
        PolicyChangedRequest request, 
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.PolicyChangedCallback == null)
        {
            _logger.LogError("Grpc PolicyChanged Callback not configured");
            throw new Exception("Grpc PolicyChanged Callback not configured");
        }

        PolicyChangedResponse response = await _uiGrpcServer.PolicyChangedCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Same resolve, require, await and stamp flow, with no user check on the request.
    /// </summary>
    public override async Task<LastPayloadTimeChangedResponse> LastPayloadTimeChanged(
        LastPayloadTimeChangedRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.LastPayloadTimeChangedCallback == null)
        {
            _logger.LogError("Grpc LastPayloadTimeChanged Callback not configured");
            throw new Exception("Grpc LastPayloadTimeChanged Callback not configured");
        }

        LastPayloadTimeChangedResponse response = await _uiGrpcServer.LastPayloadTimeChangedCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Same flow; the callback's response object is returned after ResponseUserName is overwritten.
    /// </summary>
    public override async Task<ServerConfigurationChangedResponse> ServerConfigurationChanged(
        ServerConfigurationChangedRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.ServerConfigurationChangedCallback == null)
        {
            _logger.LogError("Grpc ServerConfigurationChanged Callback not configured");
            throw new Exception("Grpc ServerConfigurationChanged Callback not configured");
        }

        ServerConfigurationChangedResponse response = await _uiGrpcServer.ServerConfigurationChangedCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Same flow; a null PolicyChanged or other delegate does not affect this RPC, because each RPC
    /// checks only its own delegate.
    /// </summary>
    public override async Task<ServerStatusChangedResponse> ServerStatusChanged(
        ServerStatusChangedRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.ServerStatusChangedCallback == null)
        {
            _logger.LogError("Grpc ServerStatusChanged Callback not configured");
            throw new Exception("Grpc ServerStatusChanged Callback not configured");
        }

        ServerStatusChangedResponse response = await _uiGrpcServer.ServerStatusChangedCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Same flow as the handlers above.
    /// </summary>
    public override async Task<UiConfigurationChangedResponse> UiConfigurationChanged(
        UiConfigurationChangedRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.UiConfigurationChangedCallback == null)
        {
            _logger.LogError("Grpc UiConfigurationChanged Callback not configured");
            throw new Exception("Grpc UiConfigurationChanged Callback not configured");
        }

        UiConfigurationChangedResponse response = await _uiGrpcServer.UiConfigurationChangedCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Same flow, plus a user check on Windows that runs after the delegate check, so a missing
    /// delegate is reported before a wrong user.
    /// </summary>
    public override async Task<ExecuteUserAlertResponse> ExecuteUserAlert(
        ExecuteUserAlertRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.ExecuteUserAlertCallback == null)
        {
            _logger.LogError("Grpc ExecuteUserAlert Callback not configured");
            throw new Exception("Grpc ExecuteUserAlert Callback not configured");
        }

        // Only on Windows, the call is refused unless RequestUserName equals the process owner's
        // name. String.Equals is ordinal and case-sensitive, so "User" against "user" is rejected;
        // other platforms skip the check entirely.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (!request.RequestUserName.Equals(_sessionDataManager.GetProcessOwnerName()))
            {
                _logger.LogWarning($"Request {nameof(ExecuteUserAlert)} with incorrect user: RequestUserName({request.RequestUserName}) ResponseUserName({_sessionDataManager.GetLoggedUserName()})");
                throw new Exception($"Request {nameof(ExecuteUserAlert)} with incorrect user: RequestUserName({request.RequestUserName}) ResponseUserName({_sessionDataManager.GetLoggedUserName()})");
            }
        }

        // Reached only after both checks pass, so a refused request never runs the callback.
        ExecuteUserAlertResponse response = await _uiGrpcServer.ExecuteUserAlertCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Guarded like ExecuteUserAlert: delegate check first, then the Windows-only user match.
    /// </summary>
    public override async Task<VpnAutoConnectResponse> VpnAutoConnect(
        VpnAutoConnectRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.VpnAutoConnectCallback == null)
        {
            _logger.LogError("Grpc VpnAutoConnect Callback not configured");
            throw new Exception("Grpc VpnAutoConnect Callback not configured");
        }

        // Same exact, case-sensitive comparison against the process owner's name as in
        // ExecuteUserAlert.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (!request.RequestUserName.Equals(_sessionDataManager.GetProcessOwnerName()))
            {
                _logger.LogWarning($"Request {nameof(VpnAutoConnect)} with incorrect user: RequestUserName({request.RequestUserName}) ResponseUserName({_sessionDataManager.GetLoggedUserName()})");
                throw new Exception($"Request {nameof(VpnAutoConnect)} with incorrect user: RequestUserName({request.RequestUserName}) ResponseUserName({_sessionDataManager.GetLoggedUserName()})");
            }
        }

        VpnAutoConnectResponse response = await _uiGrpcServer.VpnAutoConnectCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Same resolve, require, await and stamp flow, with no user check.
    /// </summary>
    public override async Task<AuthenticationStatusChangedResponse> AuthenticationStatusChanged(
        AuthenticationStatusChangedRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.AuthenticationStatusChangedCallback == null)
        {
            _logger.LogError("Grpc AuthenticationStatusChanged Callback not configured");
            throw new Exception("Grpc AuthenticationStatusChanged Callback not configured");
        }

        AuthenticationStatusChangedResponse response = await _uiGrpcServer.AuthenticationStatusChangedCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Even this liveness probe goes through a delegate, so a running server without
    /// IsGrpcServerActiveCallback answers it with a failed call rather than a reply.
    /// </summary>
    public override async Task<IsUiGrpcServerActiveResponse> IsUiGrpcServerActive(
        IsUiGrpcServerActiveRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        // The field checked here is IsGrpcServerActiveCallback, set by
        // ConfigureIsUiGrpcServerActiveCallback.
        if (_uiGrpcServer?.IsGrpcServerActiveCallback == null)
        {
            _logger.LogError("Grpc IsUiGrpcServerActive Callback not configured");
            throw new Exception("Grpc IsUiGrpcServerActive Callback not configured");
        }

        IsUiGrpcServerActiveResponse response = await _uiGrpcServer.IsGrpcServerActiveCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Same flow as the other handlers without a user check.
    /// </summary>
    public override async Task<UiLoggerChangedResponse> UiLoggerChanged(
        UiLoggerChangedRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.UiLoggerChangedCallback == null)
        {
            _logger.LogError("Grpc UiLoggerChanged Callback not configured");
            throw new Exception("Grpc UiLoggerChanged Callback not configured");
        }

        UiLoggerChangedResponse response = await _uiGrpcServer.UiLoggerChangedCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Same flow as the other handlers without a user check.
    /// </summary>
    public override async Task<VpnAuthenticationPerformedResponse> VpnAuthenticationPerformed(
        VpnAuthenticationPerformedRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.VpnAuthenticationPerformedCallback == null)
        {
            _logger.LogError("Grpc VpnAuthenticationPerformed Callback not configured");
            throw new Exception("Grpc VpnAuthenticationPerformed Callback not configured");
        }

        VpnAuthenticationPerformedResponse response = await _uiGrpcServer.VpnAuthenticationPerformedCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }

    /// <summary>
    /// Same flow as the other handlers without a user check.
    /// </summary>
    public override async Task<VpnServerChosenResponse> VpnServerChosen(
        VpnServerChosenRequest request,
        ServerCallContext context)
    {
        if (_uiGrpcServer == null)
            _uiGrpcServer = Di.Get<IUiGrpcServer>() as UiGrpcServer;

        if (_uiGrpcServer?.VpnServerChosenCallback == null)
        {
            _logger.LogError("Grpc VpnServerChosen Callback not configured");
            throw new Exception("Grpc VpnServerChosen Callback not configured");
        }

        VpnServerChosenResponse response = await _uiGrpcServer.VpnServerChosenCallback(request);
        response.ResponseUserName = _sessionDataManager.GetProcessOwnerName();

        return response;
    }



    /// <summary>
    /// Replaces any earlier delegate; passing null makes later calls of this RPC throw the
    /// not-configured exception. It only takes effect on the instance Di hands to the handlers. The
    /// other Configure methods below behave the same way for their own RPCs.
    /// </summary>
    public void ConfigureVpnConfigurationChangedCallback(Func<VpnConfigurationChangedRequest, Task<VpnConfigurationChangedResponse>> callback)
    {
        VpnConfigurationChangedCallback = callback;
    }

    public void ConfigurePolicyChangedCallback(Func<PolicyChangedRequest, Task<PolicyChangedResponse>> callback)
    {
        PolicyChangedCallback = callback;
    }

    public void ConfigureLastPayloadTimeChangedCallback(Func<LastPayloadTimeChangedRequest, Task<LastPayloadTimeChangedResponse>> callback)
    {
        LastPayloadTimeChangedCallback = callback;
    }

    public void ConfigureServerConfigurationChangedCallback(Func<ServerConfigurationChangedRequest, Task<ServerConfigurationChangedResponse>> callback)
    {
        ServerConfigurationChangedCallback = callback;
    }

    public void ConfigureServerStatusChangedCallback(Func<ServerStatusChangedRequest, Task<ServerStatusChangedResponse>> callback)
    {
        ServerStatusChangedCallback = callback;
    }

    public void ConfigureUiConfigurationChangedCallback(Func<UiConfigurationChangedRequest, Task<UiConfigurationChangedResponse>> callback)
    {
        UiConfigurationChangedCallback = callback;
    }

    public void ConfigureExecuteUserAlertCallback(Func<ExecuteUserAlertRequest, Task<ExecuteUserAlertResponse>> callback)
    {
        ExecuteUserAlertCallback = callback;
    }

    public void ConfigureVpnAutoConnectCallback(Func<VpnAutoConnectRequest, Task<VpnAutoConnectResponse>> callback)
    {
        VpnAutoConnectCallback = callback;
    }

    public void ConfigureAuthenticationStatusChangedCallback(Func<AuthenticationStatusChangedRequest, Task<AuthenticationStatusChangedResponse>> callback)
    {
        AuthenticationStatusChangedCallback = callback;
    }

    /// <summary>
    /// Assigns IsGrpcServerActiveCallback, the field IsUiGrpcServerActive reads.
    /// </summary>
    public void ConfigureIsUiGrpcServerActiveCallback(Func<IsUiGrpcServerActiveRequest, Task<IsUiGrpcServerActiveResponse>> callback)
    {
        IsGrpcServerActiveCallback = callback;
    }

    public void ConfigureUiLoggerChangedCallback(Func<UiLoggerChangedRequest, Task<UiLoggerChangedResponse>> callback)
    {
        UiLoggerChangedCallback = callback;
    }

    public void ConfigureVpnAuthenticationPerformedCallback(Func<VpnAuthenticationPerformedRequest, Task<VpnAuthenticationPerformedResponse>> callback)
    {
        VpnAuthenticationPerformedCallback = callback;
    }

    public void ConfigureVpnServerChosenCallback(Func<VpnServerChosenRequest, Task<VpnServerChosenResponse>> callback)
    {
        VpnServerChosenCallback = callback;
    }


    /// <summary>
    /// Stops Kestrel and waits for it to finish. The null check makes this a no-op when Start never
    /// built the application, and stop errors are only logged, so Dispose does not throw.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _webApplication?.StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            _logger.LogException(e);
        }
    }
}
