/*
 * Runs the real WireGuard tunnel through the program's own services and checks it from two sides:
 * the management service directly, and the view model driven by browser-link content. Each case
 * starts a StubServer with "--vpn" and takes its link data. The management cases map that data
 * onto the settings' placeholder names and start the tunnel. The view-model cases write the link
 * content into the file that CheckUriSchemeContent is already watching. Results are checked
 * through the interface under /sys/class/net, the config under /etc/wireguard and the traffic
 * counters, and every helper resets the process-wide services before resolving from Di.
 */
using System.Diagnostics;
using System.Net;
using System.Security;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Extensions;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.Payload.Commands;
using TelviVia.Agent.Grpc.Service;
using TelviVia.Agent.UI.Common.Models;
using TelviVia.Agent.UI.Common.ViewModels;
using TelviVia.Agent.Vpn;
using TelviVia.Agent.Vpn.WireGuard;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The WireGuard tunnel on Linux, for real: the stand-in server's gateway (a userspace WireGuard
/// peer in its own network namespace) hands out the browser-link data, the management service
/// brings the shipped template's tunnel up against it and takes it down. Needs root, wireguard-go, wireguard-tools
/// and iproute2.
/// </summary>
[Collection(VpnCollection.Name)]
public class VpnTests
{
    // The template the program ships; it comes into the tests' output with the program.
    private const string Template = "telrevo.conf";
    /// <summary>
    /// Both names are used as path parts: the interface under /sys/class/net and the template under
    /// /etc/wireguard, whose presence tells whether the tunnel is up and its config written.
    /// </summary>
    private const string Interface = "telrevo";

    /// <summary>
    /// With a full tunnel (0.0.0.0/0) this machine's other traffic goes into the tunnel while the
    /// case runs; the main table keeps its default route, which the tunnel's own packets take.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("0.0.0.0/0")]
    public async Task Tunnel_ComesUpAgainstPeer_AndStopTakesItDown(string? allowedIps)
    {
        using var server = new StubServer("--vpn");
        var management = BuildManagementService();
        management.Configure(Settings());
        var data = server.VpnLinkData();
        // A null row keeps the server's own AllowedIPs value; the other row replaces it to make a
        // full tunnel.
        data["wireGuardAllowedIPs"] = allowedIps ?? data["wireGuardAllowedIPs"];
        // Taken before Start, so the later comparison proves the tunnel left the main table's
        // default route as it was.
        var defaultRoute = MainDefaultRoute();
        try
        {
            var started = await management.Start(ConnectionData(data));
            Assert.True(started.ResponseCommon.Succeeded, started.ErrorMessage);

            var state = await WaitForState(management, VpnManagementServiceStateEnum.Connected);
            Assert.Equal(VpnManagementServiceStateEnum.Connected, state.State);
            // The pattern needs a nonzero leading digit and a B or KiB unit, so a tunnel that
            // moved nothing ("0 B") fails here.
            Assert.Matches(@"^[1-9][0-9.]* (B|KiB)$", state.BytesReceived);
            Assert.Matches(@"^[1-9][0-9.]* (B|KiB)$", state.BytesSent);
            Assert.True(server.GatewaySawHandshake());
            Assert.Equal(defaultRoute, MainDefaultRoute());

            Assert.True(management.Stop());
            Assert.Equal(VpnManagementServiceStateEnum.Disconnected, (await management.GetState(true)).State);
            // After a successful Stop, both the interface and the config written from the template
            // must be gone.
            Assert.False(Directory.Exists("/sys/class/net/" + Interface));
            Assert.False(File.Exists("/etc/wireguard/" + Template));
        }
        finally
        {
            // Stop runs even when an assert fails, so the interface is not left up for the next
            // case; its result is ignored here.
            management.Stop();
        }
    }

    [Fact]
    public async Task Template_WithAValueMissing_IsRefused()
    {
        using var server = new StubServer("--vpn");
        var management = BuildManagementService();
        management.Configure(Settings());
        var data = server.VpnLinkData();
        // Without the private key a template placeholder has no value, and Start must refuse
        // before any interface exists.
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

        // Checked after the finally block's Stop, so the config must be absent after both the
        // refusal and the cleanup.
        Assert.False(File.Exists("/etc/wireguard/" + Template));
    }

    [Fact]
    public async Task ViewModel_ConnectsWithTheBrowserData_AndDisconnects()
    {
        using var server = new StubServer("--vpn");
        var viewModel = NewViewModel($"127.0.0.1:{server.Port}");
        bool? disconnectedWasConnected = null;
        viewModel.ConfigureCallbacks(wasConnected => disconnectedWasConnected = wasConnected);

        // Started before the file is written, so the watcher is already running when the content
        // appears; it keeps running until disconnect.
        var run = viewModel.CheckUriSchemeContent();
        // What the copy of the program started by the browser link writes.
        File.WriteAllText(UriSchemeFile, File.ReadAllText(Path.Combine(server.DataDirectory, "vpn-link.txt")).Trim()["onnacsoluble:".Length..]);
        try
        {
            // Polls at most 60 times 500 ms, about 30 s, and stops early on Connected or when the
            // run has already ended.
            for (var i = 0; i < 60 && viewModel.VpnStatusEnum != VpnStatusEnum.Connected && !run.IsCompleted; i++)
            {
                await Task.Delay(500);
            }

            Assert.True(viewModel.VpnStatusEnum == VpnStatusEnum.Connected, $"{viewModel.VpnStatusEnum}: {viewModel.VpnError} {viewModel.ErrorInfo}");
            Assert.Equal("10.66.0.2/24", viewModel.VpnInterface);
            Assert.Equal(server.VpnLinkData()["wireGuardEndpoint"], viewModel.ServerUsed);
            Assert.Matches(@"^[1-9][0-9.]* (B|KiB)$", viewModel.VpnDataSent);
            Assert.True(Directory.Exists("/sys/class/net/" + Interface));
            // The view model must have removed the file after reading it.
            Assert.False(File.Exists(UriSchemeFile));
        }
        finally
        {
            await viewModel.DisconnectCommand();
        }

        await run;
        // The callback must report that a connection existed before the disconnect.
        Assert.True(disconnectedWasConnected);
        Assert.Equal(VpnStatusEnum.Disconnected, viewModel.VpnStatusEnum);
        Assert.False(Directory.Exists("/sys/class/net/" + Interface));
        // Exactly one disconnect request must reach the server.
        Assert.Single(server.Received("disconnect"));
    }

    /// <summary>
    /// Rows with a null message expect the generic invalid-data resource text; a row with a message
    /// expects that text shown as given.
    /// </summary>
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
        // No tunnel is made, so the run must finish on its own; the 10 s limit keeps a hang from
        // blocking the suite.
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(VpnStatusEnum.Error, viewModel.VpnStatusEnum);
        Assert.Equal(message ?? TelviVia.Agent.UI.Common.Resources.ViewModels.WireGuardVpnViewModel.ErrorInvalidData, viewModel.VpnError);
        Assert.False(Directory.Exists("/sys/class/net/" + Interface));

        await viewModel.DisconnectCommand();
        // The view model never connected, so the callback must report false.
        Assert.False(disconnectedWasConnected);
    }

    /// <summary>
    /// Shared by the tests and the view model; NewViewModel deletes it so stale content is never
    /// read.
    /// </summary>
    private const string UriSchemeFile = "/tmp/onnacsoluble";

    /// <summary>
    /// As App makes it, on the program's services with the servers Main configures.
    /// </summary>
    private static WireGuardVpnViewModel NewViewModel(string servers = null)
    {
        AgentHost.UseProgramServices();
        // Without an argument the ingestion setting's Ip is used, as Main does; the connect case
        // passes the server's loopback port instead.
        servers ??= Di.Get<IServiceConfigurationManager>().Get<IngestionConfiguration>().Ip;
        // Waited on synchronously so the servers are set before the view model is built.
        Di.Get<IServerManager>().ConfigureServers(servers).GetAwaiter().GetResult();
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
    /// The browser-link values under the settings' placeholder names, mapped by the VPN service.
    /// </summary>
    private static WireGuardVpnConnectionData ConnectionData(Dictionary<string, string> handOver)
    {
        var vpnService = Di.Get<IVpnService<WireGuardVpnConfiguration, VpnConnectionProfileBase, VpnConfigurationChanged>>();
        vpnService.Configure(Settings());
        // Values become JTokens for GetConnectionParameters, which returns them keyed by the
        // settings' placeholder names.
        var parameters = vpnService.GetConnectionParameters(handOver.ToDictionary(p => p.Key, p => (JToken)p.Value));
        return new WireGuardVpnConnectionData { ConfigFileName = Template, Parameters = parameters, ServerAddress = IPAddress.Loopback.ToString() };
    }

    private static string MainDefaultRoute()
    {
        // The raw text of the main table's default route is returned, so any change to it makes
        // the comparison fail.
        using var ip = Process.Start(new ProcessStartInfo("ip", "route show table main default") { RedirectStandardOutput = true })!;
        var output = ip.StandardOutput.ReadToEnd();
        ip.WaitForExit();
        return output;
    }

    private static async Task<VpnManagementServiceState> WaitForState(
        IVpnManagementService<WireGuardVpnConfiguration, WireGuardVpnConnectionData> management, VpnManagementServiceStateEnum expected)
    {
        var state = await management.GetState(true);
        // Up to 30 more polls of 500 ms, about 15 s; the last state is returned even if
        // unexpected, so the caller's assert shows it.
        for (var i = 0; i < 30 && state.State != expected; i++)
        {
            await Task.Delay(500);
            state = await management.GetState(true);
        }

        return state;
    }
}

/// <summary>
/// Cases in this collection never run in parallel with each other.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class VpnCollection
{
    // The tests set the process-wide DependencyInjector and use the interface "telrevo".
    public const string Name = "VPN (global DI, WireGuard interface)";
}
