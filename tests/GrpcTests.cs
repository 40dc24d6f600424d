/*
 * Exercises the service and UI gRPC servers and clients end to end over loopback. Each test builds
 * a fresh global DI container in the constructor, resolves a server through StartServer, sets one
 * callback on it, starts it on a free port and waits until a TCP probe connects. Client resolves a
 * client, hooks its connection-state callback and points it at that port. Assertions read the
 * response's ResponseCommon and the last state the client reported. Dispose stops every started
 * server, and CriticalLog collects Critical log lines so a failed second Start can be checked.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.SessionData;
using TelviVia.Agent.Grpc;
using TelviVia.Agent.Grpc.Common;
using TelviVia.Agent.Grpc.Service;
using TelviVia.Agent.Grpc.UI;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The gRPC library (005) over loopback: the service and UI servers (Kestrel, h2c) answer through
/// the callbacks configured on them, and the clients report failures in ResponseCommon.
/// </summary>
[Collection(GrpcCollection.Name)]
public class GrpcTests : IDisposable
{
    /// <summary>
    /// Deadline for every call except in SlowCallbackComesBackDeadlined, where a much shorter one
    /// is the point of the test.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// StartServer adds every server it resolves here, so Dispose stops it and frees its port even
    /// when the test fails partway.
    /// </summary>
    private readonly List<IDisposable> _servers = new();
    /// <summary>
    /// Registered as a logging provider in the constructor, so the servers' Critical messages end
    /// up in its Messages list.
    /// </summary>
    private readonly CriticalLog _log = new();

    /// <summary>
    /// xUnit builds a new instance for every test, so this container setup runs before each test;
    /// Init comes before the registrations and Build after the last one.
    /// </summary>
    public GrpcTests()
    {
        // The servers resolve their logger, session data and (per call) their own configured
        // instance through Di, as the programs that host them set it up.
        DependencyInjector.Init();
        var services = DependencyInjector.ServiceCollection;
        // CriticalLog is the only provider added here, and it keeps just Critical entries.
        services.AddLogging(builder => builder.AddProvider(_log));
        services.AddSingleton<IPlatformManager, PlatformManager>();
        services.AddTransient<IProcessExecutor, ProcessExecutor>();
        services.AddTransient<IProcess, ProcessWrapper>();
        services.AddTransient<IManualResetEvent, ManualResetEventWrapper>();
        services.AddSingleton<ISessionDataManager, SessionDataManagerBase>();
        // Registered as singletons, so the instance StartServer configures is the same one
        // resolved again when a call arrives.
        services.AddSingleton<IServiceGrpcServer, ServiceGrpcServer>();
        services.AddSingleton<IUiGrpcServer, UiGrpcServer>();
        // Clients are transient, so each Client call gets its own instance with its own state
        // callback.
        services.AddTransient<IServiceGrpcClient, ServiceGrpcClient>();
        services.AddTransient<IUiGrpcClient, UiGrpcClient>();
        DependencyInjector.Build();
    }

    /// <summary>
    /// Stops every server this test started; the second servers in the first two tests are disposed
    /// by their using declarations instead.
    /// </summary>
    public void Dispose() => _servers.ForEach(s => s.Dispose());

    [Fact]
    public async Task ServiceServerAnswersThroughItsCallback()
    {
        GetVpnStateRequest received = null;
        // The callback records the request and echoes its Id, so a request with Id 'state-1' must
        // come back with 'state-1'.
        var port = await StartServer<IServiceGrpcServer>(s => s.ConfigureGetVpnStateCallback(request =>
        {
            received = request;
            return Task.FromResult(new GetVpnStateResponse
            {
                ResponseCommon = new RpcResponseCommon { Id = request.Id, Succeeded = true },
                State = new VpnManagementServiceState { State = VpnManagementServiceStateEnum.Connected, VpnInterface = "telrevo" }
            });
        }));
        var client = Client<IServiceGrpcClient>(port, out var connected);

        var response = await client.GetVpnStateAsync(new GetVpnStateRequest { Id = "state-1" }, Timeout);

        Assert.True(response.ResponseCommon.Succeeded);
        Assert.Equal("state-1", response.ResponseCommon.Id);
        Assert.Equal(VpnManagementServiceStateEnum.Connected, response.State.State);
        Assert.Equal("telrevo", response.State.VpnInterface);
        // The client stamps the process owner on the request; the callback saw it.
        Assert.Equal(Environment.UserName, received.RequestUserName);
        // connected() returns the last value the client passed to its state callback; after a call
        // that succeeded it is true.
        Assert.True(connected());

        // A second server on the port in use does not start, and logs why.
        using var second = new ServiceGrpcServer();
        second.Start(port);
        // The failure is logged at Critical, the only level CriticalLog keeps, and the message
        // includes ':' and the port, e.g. ':5123' for port 5123.
        Assert.Contains(_log.Messages, m => m.Contains($":{port}"));
    }

    [Fact]
    public async Task UiServerAnswersThroughItsCallback()
    {
        ExecuteUserAlertRequest received = null;
        var port = await StartServer<IUiGrpcServer>(s => s.ConfigureExecuteUserAlertCallback(request =>
        {
            received = request;
            // CreateInstance yields a response whose ResponseCommon is already set, since the next
            // line writes Succeeded on it directly.
            var reply = ExecuteUserAlertResponse.CreateInstance();
            reply.ResponseCommon.Succeeded = true;
            return Task.FromResult(reply);
        }));
        var client = Client<IUiGrpcClient>(port, out var connected);

        var response = await client.ExecuteUserAlert(
            new ExecuteUserAlertRequest { NotificationModule = NotificationModuleEnum.Policy, Body = "policy changed" }, Timeout);

        Assert.True(response.ResponseCommon.Succeeded);
        Assert.Equal(NotificationModuleEnum.Policy, received.NotificationModule);
        Assert.Equal("policy changed", received.Body);
        // The UI server answers with the owner of its process.
        Assert.Equal(Environment.UserName, response.ResponseUserName);
        Assert.True(connected());

        // A second server on the port in use does not start, and logs why.
        using var second = new UiGrpcServer();
        second.Start(port);
        Assert.Contains(_log.Messages, m => m.Contains($":{port}"));
    }

    [Fact]
    public async Task FailingOrMissingCallbackComesBackAsNotSucceeded()
    {
        // The callback throws, so what reaches the client is the server's handling of a callback
        // exception.
        var port = await StartServer<IServiceGrpcServer>(s =>
            s.ConfigureGetVpnStateCallback(_ => throw new InvalidOperationException("no state")));
        var client = Client<IServiceGrpcClient>(port, out var connected);

        // A default request with no Id, since only the failure fields are checked.
        var failed = await client.GetVpnStateAsync(new GetVpnStateRequest(), Timeout);
        Assert.False(failed.ResponseCommon.Succeeded);
        // Deadlined stays false: the failure comes from the exception, not from the 10-second
        // Timeout running out.
        Assert.False(failed.ResponseCommon.Deadlined);
        Assert.NotEmpty(failed.ResponseCommon.ErrorMessage);
        // The server was reachable, yet a failed call still leaves the client's reported state at
        // false.
        Assert.False(connected());

        // No callback configured for this RPC: the server refuses it.
        var notConfigured = await client.DisconnectVpnAsync(new DisconnectVpnRequest(), Timeout);
        Assert.False(notConfigured.ResponseCommon.Succeeded);
        Assert.NotEmpty(notConfigured.ResponseCommon.ErrorMessage);
    }

    [Fact]
    public async Task SlowCallbackComesBackDeadlined()
    {
        // The callback takes 3 seconds while the client allows 300 ms, so the deadline passes
        // first, ten times over.
        var port = await StartServer<IServiceGrpcServer>(s => s.ConfigureGetVpnStateCallback(async request =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            return new GetVpnStateResponse { ResponseCommon = new RpcResponseCommon { Succeeded = true } };
        }));
        var client = Client<IServiceGrpcClient>(port, out _);

        var response = await client.GetVpnStateAsync(new GetVpnStateRequest(), TimeSpan.FromMilliseconds(300));

        Assert.False(response.ResponseCommon.Succeeded);
        // Deadlined separates this timeout from the thrown-exception case, where it stays false.
        Assert.True(response.ResponseCommon.Deadlined);
    }

    [Fact]
    public async Task CallsToAServerThatIsDownComeBackAsNotSucceeded()
    {
        // A port found free and never started on, so both clients connect to nothing.
        var port = AgentHost.FreePort();
        var serviceClient = Client<IServiceGrpcClient>(port, out var serviceConnected);
        var uiClient = Client<IUiGrpcClient>(port, out var uiConnected);

        var serviceResponse = await serviceClient.GetVpnStateAsync(new GetVpnStateRequest(), Timeout);
        var uiResponse = await uiClient.IsUiGrpcServerActive(new IsUiGrpcServerActiveRequest(), Timeout);

        Assert.False(serviceResponse.ResponseCommon.Succeeded);
        Assert.NotEmpty(serviceResponse.ResponseCommon.ErrorMessage);
        // A call that cannot connect reports false to the state callback instead of leaving it
        // null.
        Assert.False(serviceConnected());
        Assert.False(uiResponse.ResponseCommon.Succeeded);
        Assert.False(uiConnected());
    }

    /// <summary>
    /// Resolves the server from DI, registers it for disposal before anything can throw, applies
    /// the test's callback and starts it on a free port; returns the port once it accepts TCP
    /// connections.
    /// </summary>
    private async Task<int> StartServer<TServer>(Action<TServer> configure) where TServer : IGrpcServer
    {
        var server = Di.Get<TServer>();
        _servers.Add(server);
        configure(server);
        var port = AgentHost.FreePort();
        server.Start(port);
        // Start returns once Kestrel listens; the probe checks that it does.
        for (var i = 0; i < 100; i++)
        {
            // Up to 100 attempts 100 ms apart, about 10 seconds, before the TimeoutException
            // below.
            try
            {
                // A fresh TcpClient per attempt, disposed right after, so no probe connection
                // stays open to the server.
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port);
                return port;
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }

        throw new TimeoutException($"gRPC server did not listen on {port}");
    }

    /// <summary>
    /// Resolves a transient client and hooks its state callback before Initialize, so no report is
    /// missed; the out function reads the captured state, null until the client reports and then
    /// the last bool it passed.
    /// </summary>
    private static TClient Client<TClient>(int port, out Func<bool?> connected) where TClient : IGrpcClient
    {
        var client = Di.Get<TClient>();
        bool? state = null;
        client.ConfigureCallbacks(s => state = s);
        client.Initialize(IPAddress.Loopback.ToString(), port);
        connected = () => state;
        return client;
    }

    /// <summary>Keeps what is logged at Critical, the level of LogException.</summary>
    private sealed class CriticalLog : ILoggerProvider, ILogger
    {
        /// <summary>
        /// Locked in Log, since log calls may come from any thread.
        /// </summary>
        public readonly List<string> Messages = new();
        /// <summary>
        /// Returns itself for every category, so all loggers write into one Messages list.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel == LogLevel.Critical;
        public void Dispose() { }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Only Critical entries are kept, each formatted with the caller's formatter.
            if (IsEnabled(logLevel))
                lock (Messages) Messages.Add(formatter(state, exception));
        }
    }
}

/// <summary>
/// Tests here run one at a time and never alongside other collections, because each test rebuilds
/// the process-wide DependencyInjector.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class GrpcCollection
{
    // The tests set the process-wide DependencyInjector.
    public const string Name = "gRPC (global DI)";
}
