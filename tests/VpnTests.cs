using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TelviVia.Agent.Common.Linux;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Extensions;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.DnsManager;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Grpc.Service;
using TelviVia.Agent.Vpn;
using TelviVia.Agent.Vpn.Linux;
using TelviVia.Agent.Vpn.Linux.Tunnel;
using TelviVia.Agent.Vpn.WireGuard;
using SystemWrapper.IO;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The WireGuard tunnel on Linux, for real: a userspace WireGuard peer (wireguard-go) on this
/// machine plays the gateway on a loopback port, the management service brings the shipped
/// template's tunnel up against it and takes it down. Needs root, wireguard-go, wireguard-tools
/// and iproute2.
/// </summary>
[Collection(VpnCollection.Name)]
public class VpnTests
{
    // The WireGuardVpnConfiguration section of the shipped settings.
    internal const string WireGuardSettings = """
        {
          "WindowsExecutablePath": "%ProgramFiles%\\WireGuard\\wireguard.exe",
          "WindowsExecutablePathStatus": "%ProgramFiles%\\WireGuard\\wg.exe",
          "LinuxExecutablePath": "/usr/bin/wireguard-go",
          "LinuxExecutablePathStatus": "/usr/bin/wg",
          "SocketOperationsTimeoutInMilliseconds": 5000,
          "VpnConnectionTimeoutInSeconds": 30,
          "VpnConnectivityHealthCheckIntervalInSeconds": 30,
          "VpnConnectivityHealthCheckPingEnabled": false,
          "MaximumWireGuardConnectRetries": 10,
          "VpnDisconnectionTimeoutInSeconds": 10,
          "ParameterReplacement": [
            { "ConfigName": "{\\$IP}", "ServerName": "wireGuardIP", "SamlName": "wireGuardIP" },
            { "ConfigName": "{\\$endpoint}", "ServerName": "wireGuardEndpoint", "SamlName": "wireGuardEndpoint" },
            { "ConfigName": "{\\$allowedIPs}", "ServerName": "wireGuardAllowedIPs", "SamlName": "wireGuardAllowedIPs" },
            { "ConfigName": "{\\$vpngwIp}", "ServerName": "wireGuardVpngwIp", "SamlName": "wireGuardVpngwIp" },
            { "ConfigName": "{\\$privateKey}", "ServerName": "wireGuardPrivateKey", "SamlName": "wireGuardPrivateKey" },
            { "ConfigName": "{\\$serverPublicKey}", "ServerName": "wireGuardServerPublicKey", "SamlName": "wireGuardServerPublicKey" }
          ]
        }
        """;

    // The shipped template, copied into the tests' wireguard folder (see the test project).
    private const string Template = "telrevo.conf";
    private const string Interface = "telrevo";

    [Fact]
    public async Task Tunnel_ComesUpAgainstPeer_AndStopTakesItDown()
    {
        using var gateway = new TestGateway();
        var management = BuildManagementService();
        management.Configure(JsonConvert.DeserializeObject<WireGuardVpnConfiguration>(WireGuardSettings));
        try
        {
            var started = await management.Start(ConnectionData(gateway.HandOverData()));
            Assert.True(started.ResponseCommon.Succeeded, started.ErrorMessage);

            var state = await WaitForState(management, VpnManagementServiceStateEnum.Connected);
            Assert.Equal(VpnManagementServiceStateEnum.Connected, state.State);
            Assert.Matches(@"^[1-9][0-9.]* (B|KiB)$", state.BytesReceived);
            Assert.Matches(@"^[1-9][0-9.]* (B|KiB)$", state.BytesSent);
            Assert.True(gateway.PeerHasHandshake());

            Assert.True(management.Stop());
            Assert.Equal(VpnManagementServiceStateEnum.Disconnected, (await management.GetState(true)).State);
            Assert.False(Directory.Exists("/sys/class/net/" + Interface));
            Assert.False(File.Exists("/etc/wireguard/" + Template));
        }
        finally
        {
            management.Stop();
        }
    }

    [Fact]
    public async Task Template_WithAValueMissing_IsRefused()
    {
        using var gateway = new TestGateway();
        var management = BuildManagementService();
        management.Configure(JsonConvert.DeserializeObject<WireGuardVpnConfiguration>(WireGuardSettings));
        var data = gateway.HandOverData();
        data.Remove("wireGuardPrivateKey");
        try
        {
            var started = await management.Start(ConnectionData(data));

            Assert.False(started.ResponseCommon.Succeeded);
            Assert.False(Directory.Exists("/sys/class/net/" + Interface));
        }
        finally
        {
            management.Stop();
        }

        Assert.False(File.Exists("/etc/wireguard/" + Template));
    }

    private static IVpnManagementService<WireGuardVpnConfiguration, WireGuardVpnConnectionData> BuildManagementService()
    {
        DependencyInjector.Init();
        var services = DependencyInjector.ServiceCollection;
        services.AddLogging();
        services.AddTransient<IProcessExecutor, ProcessExecutor>();
        services.AddTransient<IProcess, ProcessWrapper>();
        services.AddTransient<IManualResetEvent, ManualResetEventWrapper>();
        services.AddTransient<IFileWrap, FileWrap>();
        services.AddTransient<IDirectoryWrap, DirectoryWrap>();
        services.AddSingleton<IPlatformManager, PlatformManager>();
        services.AddSingleton<IDnsManager, LinuxDnsManager>();
        services.AddSingleton<IWireGuardEmbeddedService, LinuxWireGuardEmbeddedService>();
        services.AddSingleton<ILinuxWireGuardLibWrapper, LinuxWireGuardLibWrapper>();
        DependencyInjector.Build();
        // The network helper is used on Windows only (DNS of the interface that reaches the server).
        return new WireGuardManagementService(Di.Get<ILogger<WireGuardManagementService>>(), Di.Get<IProcessExecutor>(),
            Di.Get<IDirectoryWrap>(), Di.Get<IFileWrap>(), Di.Get<IDnsManager>(), Di.Get<IPlatformManager>(), null);
    }

    /// <summary>
    /// The browser-link values under the settings' placeholder names, as the VPN service maps them.
    /// </summary>
    private static WireGuardVpnConnectionData ConnectionData(Dictionary<string, string> handOver)
    {
        var settings = JsonConvert.DeserializeObject<WireGuardVpnConfiguration>(WireGuardSettings);
        var parameters = settings.ParameterReplacement
            .Where(p => handOver.ContainsKey(p.SamlName))
            .Select(p =>
            {
                var value = new SecureString();
                value.From(handOver[p.SamlName]);
                return new WireGuardVpnConnectionParameter { Name = p.ConfigName, Value = value };
            })
            .ToList();
        return new WireGuardVpnConnectionData { ConfigFileName = Template, Parameters = parameters, ServerAddress = IPAddress.Loopback.ToString() };
    }

    private static async Task<VpnManagementServiceState> WaitForState(
        IVpnManagementService<WireGuardVpnConfiguration, WireGuardVpnConnectionData> management, VpnManagementServiceStateEnum expected)
    {
        var state = await management.GetState(true);
        for (var i = 0; i < 30 && state.State != expected; i++)
        {
            await Task.Delay(500);
            state = await management.GetState(true);
        }

        return state;
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public class VpnCollection
{
    // The tests set the process-wide DependencyInjector and use the interface "telrevo".
    public const string Name = "VPN (global DI, WireGuard interface)";
}

/// <summary>
/// The gateway's side of the tunnel: a wireguard-go interface on this machine listening on a free
/// loopback port, with the client's key as its peer. Removed on Dispose.
/// </summary>
internal sealed class TestGateway : IDisposable
{
    private const string Interface = "vpntestgw";
    private readonly string _clientKey = Tool("wg", "genkey");
    private readonly string _serverKey = Tool("wg", "genkey");
    private readonly int _port;

    public TestGateway()
    {
        using (var udp = new UdpClient(0))
        {
            _port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        }

        var config = Path.GetTempFileName();
        File.WriteAllText(config, $"[Interface]\nPrivateKey = {_serverKey}\nListenPort = {_port}\n\n" +
                                  $"[Peer]\nPublicKey = {Tool("wg", "pubkey", _clientKey)}\nAllowedIPs = 10.66.0.2/32\n");
        try
        {
            Tool("wireguard-go", Interface);
            Tool("wg", $"setconf {Interface} {config}");
            Tool("ip", $"link set up dev {Interface}");
        }
        finally
        {
            File.Delete(config);
        }
    }

    /// <summary>
    /// What the browser link would hand over for this gateway.
    /// </summary>
    public Dictionary<string, string> HandOverData() => new()
    {
        ["wireGuardIP"] = "10.66.0.2/24",
        ["wireGuardEndpoint"] = $"{IPAddress.Loopback}:{_port}",
        ["wireGuardAllowedIPs"] = "10.66.0.1/32",
        ["wireGuardVpngwIp"] = "10.66.0.1",
        ["wireGuardPrivateKey"] = _clientKey,
        ["wireGuardServerPublicKey"] = Tool("wg", "pubkey", _serverKey)
    };

    public bool PeerHasHandshake() => Tool("wg", $"show {Interface} latest-handshakes").Split('\t').Last() != "0";

    public void Dispose()
    {
        Tool("ip", $"link delete dev {Interface}", check: false);
    }

    internal static string Tool(string command, string arguments, string input = null, bool check = true)
    {
        var startInfo = new ProcessStartInfo(command, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input != null
        };
        using var process = Process.Start(startInfo)!;
        if (input != null)
        {
            process.StandardInput.WriteLine(input);
            process.StandardInput.Close();
        }

        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (check && process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{command} {arguments}: {error}");
        }

        return output.Trim();
    }
}
