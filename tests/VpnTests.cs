using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using Newtonsoft.Json;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Extensions;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Grpc.Service;
using TelviVia.Agent.UI.Common.Models;
using TelviVia.Agent.UI.Common.ViewModels;
using TelviVia.Agent.Vpn;
using TelviVia.Agent.Vpn.WireGuard;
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
    // The template the program ships; it comes into the tests' output with the program.
    private const string Template = "telrevo.conf";
    private const string Interface = "telrevo";

    [Fact]
    public async Task Tunnel_ComesUpAgainstPeer_AndStopTakesItDown()
    {
        using var gateway = new TestGateway();
        var management = BuildManagementService();
        management.Configure(Settings());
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
        management.Configure(Settings());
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

    [Fact]
    public async Task ViewModel_ConnectsWithTheBrowserData_AndDisconnects()
    {
        using var gateway = new TestGateway();
        var viewModel = NewViewModel();
        bool? disconnectedWasConnected = null;
        viewModel.ConfigureCallbacks(wasConnected => disconnectedWasConnected = wasConnected);

        var run = viewModel.CheckUriSchemeContent();
        // What the copy of the program started by the browser link writes.
        File.WriteAllText(UriSchemeFile, Uri.EscapeDataString(JsonConvert.SerializeObject(
            new Dictionary<string, string>(gateway.HandOverData()) { ["user"] = "vpnuser", ["sessionid"] = "s1" })));
        try
        {
            for (var i = 0; i < 60 && viewModel.VpnStatusEnum != VpnStatusEnum.Connected && !run.IsCompleted; i++)
            {
                await Task.Delay(500);
            }

            Assert.True(viewModel.VpnStatusEnum == VpnStatusEnum.Connected, $"{viewModel.VpnStatusEnum}: {viewModel.VpnError} {viewModel.ErrorInfo}");
            Assert.Equal("10.66.0.2/24", viewModel.VpnInterface);
            Assert.Equal(gateway.HandOverData()["wireGuardEndpoint"], viewModel.ServerUsed);
            Assert.Matches(@"^[1-9][0-9.]* (B|KiB)$", viewModel.VpnDataSent);
            Assert.True(Directory.Exists("/sys/class/net/" + Interface));
            Assert.False(File.Exists(UriSchemeFile));
        }
        finally
        {
            await viewModel.DisconnectCommand();
        }

        await run;
        Assert.True(disconnectedWasConnected);
        Assert.Equal(VpnStatusEnum.Disconnected, viewModel.VpnStatusEnum);
        Assert.False(Directory.Exists("/sys/class/net/" + Interface));
    }

    [Theory]
    [InlineData("not%20json", null)]
    [InlineData("%7B%22user%22%3A%22vpnuser%22%7D", null)]
    [InlineData("%7B%22result%22%3A%22error%22%2C%22message%22%3A%22Access%20denied%22%7D", "Access denied")]
    public async Task ViewModel_InvalidBrowserData_IsShownAsAnError(string data, string message)
    {
        var viewModel = NewViewModel();
        bool? disconnectedWasConnected = null;
        viewModel.ConfigureCallbacks(wasConnected => disconnectedWasConnected = wasConnected);

        var run = viewModel.CheckUriSchemeContent();
        File.WriteAllText(UriSchemeFile, data);
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(VpnStatusEnum.Error, viewModel.VpnStatusEnum);
        Assert.Equal(message ?? TelviVia.Agent.UI.Common.Resources.ViewModels.WireGuardVpnViewModel.ErrorInvalidData, viewModel.VpnError);
        Assert.False(Directory.Exists("/sys/class/net/" + Interface));

        await viewModel.DisconnectCommand();
        Assert.False(disconnectedWasConnected);
    }

    private const string UriSchemeFile = "/tmp/onnacsoluble";

    /// <summary>
    /// As App makes it, on the program's services with the servers Main configures.
    /// </summary>
    private static WireGuardVpnViewModel NewViewModel()
    {
        AgentHost.UseProgramServices();
        var ingestion = Di.Get<IServiceConfigurationManager>().Get<IngestionConfiguration>();
        Di.Get<IServerManager>().ConfigureServers(ingestion.Ip).GetAwaiter().GetResult();
        File.Delete(UriSchemeFile);
        return new WireGuardVpnViewModel();
    }

    private static IVpnManagementService<WireGuardVpnConfiguration, WireGuardVpnConnectionData> BuildManagementService()
    {
        AgentHost.UseProgramServices();
        return Di.Get<IVpnManagementService<WireGuardVpnConfiguration, WireGuardVpnConnectionData>>();
    }

    private static WireGuardVpnConfiguration Settings() => Di.Get<IServiceConfigurationManager>().Get<WireGuardVpnConfiguration>();

    /// <summary>
    /// The browser-link values under the settings' placeholder names, as the VPN service maps them.
    /// </summary>
    private static WireGuardVpnConnectionData ConnectionData(Dictionary<string, string> handOver)
    {
        var parameters = Settings().ParameterReplacement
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
