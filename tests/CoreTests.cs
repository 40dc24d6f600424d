/*
 * Checks agent rules through the program's own dependency-injection setup. Most tests call
 * AgentHost.UseProgramServices, sometimes with extra registrations, and then take services from
 * Di. Because Di is shared static state, the class sits in an xUnit collection, whose tests run
 * one at a time. Several tests touch the real machine: they run /bin/sh and sleep, query osquery,
 * read network interfaces, or talk to a StubServer on a loopback port. Small private classes at
 * the end replace a polling source, osquery, a macOS ps listing and the platform manager, so one
 * code path can be driven without the others.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelviVia.Agent.Common.Windows;
using TelviVia.Agent.Core.Common;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.OsQuery;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Monitors.Base;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.DeviceDomainInfo;
using TelviVia.Agent.Core.Services.NetworkRenewal;
using TelviVia.Agent.Core.Services.NetworkScanner;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.SystemUpdates;
using TelviVia.Agent.Core.Services.OsQuery;
using TelviVia.Agent.Core.Services.Tag;
using TelviVia.Agent.Core.Services.WatchDog;
using TelviVia.Agent.Soluble.Common;
using TelviVia.Agent.Soluble.UI.ViewModels;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The rules the jobs rest on, through the program's own services.
/// </summary>
[Collection(AgentCollection.Name)]
public class CoreTests
{
    [Fact]
    public void KvStore_KeepsValuesAcrossStarts_AndAnswersNullWhenNotStarted()
    {
        AgentHost.UseProgramServices();
        var path = Path.Combine(Directory.CreateTempSubdirectory("kv").FullName, "store.json");
        var store = Di.Get<IKvStore>();
        // Before Start the store holds nothing and refuses writes, so AddOrUpdate returns false.
        Assert.Null(store.Get("Token"));
        Assert.False(store.AddOrUpdate("Token", "t", (_, _) => "t"));

        Assert.True(store.Start(path, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), false));
        // The first write for a key stores the add value "first". The second call ignores "unused"
        // and applies the updater to the old value, giving "first-updated".
        Assert.True(store.AddOrUpdate("Token", "first", (_, old) => old + "-updated"));
        Assert.True(store.AddOrUpdate("Token", "unused", (_, old) => old + "-updated"));
        Assert.True(store.AddOrUpdate("UpdateHasFailed", true, (_, _) => true));

        // A store taken after the services are set up again, started on the same path, proves the
        // values reached the file and were not only held in memory.
        AgentHost.UseProgramServices();
        var reopened = Di.Get<IKvStore>();
        Assert.True(reopened.Start(path, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), false));
        Assert.Equal("first-updated", reopened.Get("Token"));
        Assert.Equal(true, (bool?)reopened.Get("UpdateHasFailed", true));
        Assert.Null(reopened.Get("Missing"));
        // Passing true discards what the file held: Token, present a line earlier, now reads null.
        Assert.True(reopened.Start(path, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), true));
        Assert.Null(reopened.Get("Token"));
    }

    [Fact]
    public async Task ServerManager_ParsesHostPortLists()
    {
        AgentHost.UseProgramServices();
        var serverManager = Di.Get<IServerManager>();

        // Entries are comma-separated with spaces trimmed.
        await serverManager.ConfigureServers("first.example:8443 , second.example");

        // Sorted so the test does not depend on the order GetServers returns.
        var servers = (await serverManager.GetServers()).OrderBy(s => s.Address).ToList();
        Assert.Equal(new[] { "first.example:8443", "second.example" }, servers.Select(s => s.Address));
        // Address keeps the text as given, port included, while Port is parsed from it; an entry
        // with no port gets 0.
        Assert.Equal(new[] { 8443, 0 }, servers.Select(s => s.Port));

        // A list with an entry whose port is not a number leaves the working list in place.
        await serverManager.ConfigureServers("third.example:https, fourth.example");
        Assert.Equal(servers.Select(s => s.Address), (await serverManager.GetServers()).Select(s => s.Address).Order());
    }

    [Fact]
    public async Task PollingMonitor_KeepsPolling_AfterAPollOfItsOwnIsCancelled()
    {
        AgentHost.UseProgramServices();
        var polls = 0;
        // The first poll throws TaskCanceledException, as an HttpClient timeout does; later polls
        // return the running count. Reaching polls > 2 at the 50 ms period shows the loop went on
        // after the throw.
        var monitor = new PollingMonitor(async () => ++polls == 1 ? throw new TaskCanceledException("request timed out") : polls);

        await monitor.Start();
        Assert.True(AgentHost.WaitFor(() => polls > 2, 10));
        Assert.True(await monitor.Stop());
    }

    /// <summary>
    /// A hardware query that fails once is no change of the hardware id: the stored id and the
    /// tag stay.
    /// </summary>
    [Fact]
    public async Task HardwareId_AFailedQuery_KeepsTheStoredIdAndTheTag()
    {
        AgentHost.UseProgramServices();
        var store = Di.Get<IKvStore>();
        Assert.True(store.Start(Path.Combine(Directory.CreateTempSubdirectory("kv").FullName, "store.json"), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), false));
        store.AddOrUpdate("HardwareId", "stored-id", (_, _) => "stored-id");
        var configuration = Di.Get<IServiceConfigurationManager>();
        var tag = configuration.Get<IngestionConfiguration>().TelrevoTag;

        // FailingOsQuery returns an OsQueryResult with Results unset, which is how a failed query
        // comes back in the osquery test.
        await new HardwareService(store, new FailingOsQuery(), Di.Get<ILogger<HardwareService>>(), configuration).SetHardwareIdAsync();

        Assert.Equal("stored-id", store.Get("HardwareId"));
        Assert.Equal(tag, configuration.Get<IngestionConfiguration>().TelrevoTag);
    }

    [Fact]
    public void SoftwareTags_TakeTheVersionAsText()
    {
        AgentHost.UseProgramServices();
        var rows = new List<Dictionary<string, string>>
        {
            new() { ["NAME"] = "Tool", ["VERSION"] = "1.0 (beta" },
            new() { ["NAME"] = "Firefox", ["VERSION"] = "68.0" },
        };

        var tags = Di.Get<ITagManager>().CreateFullPayloadTags(new FullPayload { QueryResults = new() { ["SOFTWARES"] = new OsQueryResult { Results = rows } } });

        // Each tag is IAI_, then the upper-cased name, an underscore and the version. The version
        // is handled as text: "1.0 (beta" still gives 1.0.BETA, with the space and parenthesis
        // ending as one dot. The tags come back in a different order from the rows.
        Assert.Equal(new[] { "IAI_FIREFOX_68.0", "IAI_TOOL_1.0.BETA" }, tags);
    }

    [Fact]
    public void ScannerNetworks_WithAndWithoutPorts_Differ()
    {
        var plain = new ScannerNetwork { AddressOnNetwork = IPAddress.Parse("10.0.0.0"), Netmask = IPAddress.Parse("255.0.0.0") };
        var withPorts = new ScannerNetwork { AddressOnNetwork = plain.AddressOnNetwork, Netmask = plain.Netmask, Ports = new[] { 22 } };

        // Address and netmask are the same and only Ports differs. Equality is checked both ways,
        // since either side may be the one compared.
        Assert.False(plain.Equals(withPorts));
        Assert.False(withPorts.Equals(plain));
    }

    [Fact]
    public async Task ResetEvent_IsUnset_AfterSetThenReset()
    {
        AgentHost.UseProgramServices();
        var resetEvent = new AsyncManualResetEvent();

        // Twenty Set/Reset pairs in a row; afterwards no completed waiter may be left behind.
        for (var i = 0; i < 20; i++)
        {
            resetEvent.Set();
            resetEvent.Reset();
        }

        await Task.Delay(200);
        // After 200 ms, a fresh WaitAsync must still be pending.
        Assert.False(resetEvent.WaitAsync().IsCompleted);
    }

    /// <summary>
    /// The memory watchdog on macOS, where ps lists processes largest first with the resident size
    /// in KB right-aligned: the watched program at 768 MB is over its 700 MB limit, and the loop
    /// waits for the slow restart, which ends the watch.
    /// </summary>
    [Fact]
    public async Task MemoryWatchDog_OnMacOs_RestartsTheProgramOverItsLimit_Once()
    {
        // The 10-second limit ends the watch if no restart ever happens; RestartProcess cancels
        // the token earlier.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var watchDog = new MacOsWatchDog(stop);

        await watchDog.Start(stop.Token);

        // Exactly one restart means the watch made no second check while the 300 ms restart was
        // still running.
        Assert.Equal(1, watchDog.Restarts);
    }

    /// <summary>
    /// A server given as an IPv6 literal is reached through the interface that holds this
    /// machine's own IPv6 address.
    /// </summary>
    [Fact]
    public async Task NetworkHelper_FindsTheInterface_ForAnIpv6Server()
    {
        AgentHost.UseProgramServices();
        // Picks the first non-loopback interface with a non-link-local IPv6 address. First throws
        // on a machine without one, which fails the test.
        var (nic, address) = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => (n, a.Address)))
            .First(x => x.Address.AddressFamily == AddressFamily.InterNetworkV6 && !x.Address.IsIPv6LinkLocal);

        // The machine's own address is given as the server, so the interface that holds it is the
        // expected answer.
        var found = await Di.Get<INetworkHelper>().GetInterfaceUsedToConnectTo(address.ToString(), TimeSpan.FromSeconds(30));

        Assert.Equal(nic.Name, found?.Name);
    }

    [Fact]
    public void ProcessExecutor_ReportsExitCodeOutputAndTimeout()
    {
        AgentHost.UseProgramServices();
        var executor = Di.Get<IProcessExecutor>();

        var (code, output, error, exception) = executor.Execute("/bin/sh", "-c \"echo out; echo err >&2; exit 3\"");
        // Standard output and standard error come back apart, each without echo's trailing
        // newline, along with exit code 3.
        Assert.Equal((3, "out", "err"), (code, output, error));
        Assert.Null(exception);

        var started = DateTime.UtcNow;
        // A 30-second sleep under a 1-second timeout must end with a TimeoutException in
        // ExecException, well inside the 15-second bound.
        var timedOut = executor.Execute("sleep", "30", timeout: TimeSpan.FromSeconds(1));
        Assert.IsType<TimeoutException>(timedOut.ExecException);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(15));

        // A program that does not exist gives an exception in the result instead of a throw.
        Assert.NotNull(executor.Execute("/no/such/program", "").ExecException);
    }

    [Fact]
    public async Task OsQuery_RowsKeepTheQueryAliases_AndAFailedQueryHasNoResults()
    {
        AgentHost.UseProgramServices();
        var osQuery = Di.Get<IInteractiveOsQueryService>();

        var result = await osQuery.GatherOsQueryAsync(Guid.NewGuid(), "SELECT hostname AS HOSTNAME, 'x' AS \"QUOTED\" FROM system_info");
        // Aliases, including a double-quoted one, become the row keys as written; there must be
        // exactly one row, and its hostname must equal the machine name.
        Assert.Equal(Environment.MachineName, Assert.Single(result.Results)["HOSTNAME"]);
        Assert.Equal("x", result.Results[0]["QUOTED"]);

        // An unknown table gives null Results rather than an exception or an empty list.
        Assert.Null((await osQuery.GatherOsQueryAsync(Guid.NewGuid(), "SELECT nothing FROM no_such_table")).Results);
    }

    [Fact]
    public async Task UploadReply_IsReadAsSuccessOrError_OnlyWhenItIsJson()
    {
        static HttpContent Reply(string body, string type) => new StringContent(body, Encoding.UTF8, type);

        // The JSON body picks the result type. AGENT_POLICY_NAME with AGENT_UPDATE reads as a
        // success, while RESULT "error" with MESSAGE reads as an error whose Message is "bad".
        Assert.IsType<PayloadSuccessResult>(await Reply("{\"AGENT_POLICY_NAME\":\"p\",\"AGENT_UPDATE\":\"0\"}", "application/json").ReadAsJsonAsync<PayloadUploadResult>());
        var error = Assert.IsType<PayloadErrorResult>(await Reply("{\"RESULT\":\"error\",\"MESSAGE\":\"bad\"}", "application/json").ReadAsJsonAsync<PayloadUploadResult>());
        Assert.Equal("bad", error.Message);
        // A non-JSON content type gives null, and so does an empty body with no content type.
        Assert.Null(await Reply("<html/>", "text/plain").ReadAsJsonAsync<PayloadUploadResult>());
        Assert.Null(await new ByteArrayContent([]).ReadAsJsonAsync<PayloadUploadResult>());
    }

    /// <summary>
    /// A payload queued for resend goes out before the new one, and the after-send callback is
    /// told of each with its own outcome.
    /// </summary>
    [Fact]
    public async Task Send_ResendsAQueuedPayloadFirst_AndTellsTheCallbackOfEach()
    {
        AgentHost.UseProgramServices();
        using var server = new StubServer();
        // The loopback stub is made the only server.
        await Di.Get<IServerManager>().ConfigureServers($"127.0.0.1:{server.Port}");
        var processor = Di.Get<IIngestionProcessor>();
        static FullPayload Payload() => new() { QueryResults = new() { ["SYSTEM"] = new OsQueryResult { Results = [new() { ["HOSTNAME"] = "h" }] } } };
        var queued = Payload();
        // This first send happens before any callback is configured, so told records only the
        // later round.
        Assert.True((await processor.SendGatheredInfoAsync(queued, AvailableProcessorEnum.Full)).success);
        processor.AddPendingPayloadDueToScripts(queued);
        var told = new List<(bool, FullPayload)>();
        // The first callback is left null. The second runs after each payload is sent, with that
        // payload's result and the payload itself.
        processor.ConfigureCallbacks(null, (result, payload) => { told.Add((result.success, payload)); return Task.CompletedTask; });

        var next = Payload();
        Assert.True((await processor.SendGatheredInfoAsync(next, AvailableProcessorEnum.Full)).success);

        Assert.Equal(new[] { (true, queued), (true, next) }, told);
    }

    [Theory]
    [InlineData("/opt/telrevo-agent-soluble_10.1.2.3-8443_TAG1", "10.1.2.3:8443", "TAG1", false)]
    [InlineData("/home/u/Downloads/telrevo-agent-soluble_srv.example.com_Tag-2_wg.exe", "srv.example.com", "Tag-2", true)]
    [InlineData("\t/Volumes/x/telrevo-agent-soluble_host_T_wg.dmg\n", "host", "T", true)]
    [InlineData("/opt/TelviVia.Agent.Soluble.UI", null, null, false)]
    [InlineData("/opt/telrevo-agent-soluble_host", null, null, false)]
    [InlineData("/opt/telrevo-agent-soluble_host_TAG_vpn", null, null, false)]
    public void FileName_CarriesServerTagAndWireGuard(string path, string? server, string? tag, bool wireGuard)
    {
        var filename = new Filename();

        new FilenameParser().Parse(filename, path);

        // IsValid is expected to hold exactly when a server was parsed.
        Assert.Equal((server, tag, wireGuard, server != null), (filename.ServerIp, filename.TelrevoTag, filename.UseWireGuard, filename.IsValid()));
    }

    /// <summary>
    /// Program's Windows block on the send path, with a platform that answers Windows: the payload
    /// waits for an active network renewal and goes once its end releases it. The server is down
    /// until the renewal has been waiting a while, so a send that did not wait would fail.
    /// </summary>
    [Fact]
    public async Task OnWindows_SendWaitsForTheNetworkRenewal_ThenReachesTheServer()
    {
        AgentHost.UseProgramServices(services =>
        {
            // A platform that answers Windows, together with the Windows managers, makes the
            // Windows branch run on any operating system.
            services.AddSingleton<IPlatformManager>(new Platform(OSPlatform.Windows));
            services.AddSingleton<ISystemUpdatesManager, WindowsSystemUpdatesManager>();
            services.AddSingleton<IDeviceDomainInfoManager, WindowsDeviceDomainInfoManager>();
            services.AddSingleton<INetworkRenewalService<NetworkRenewalType>, NetworkRenewalService>();
        });
        // Nothing listens on this port until the StubServer below is created.
        var port = AgentHost.FreePort();
        await Di.Get<IServerManager>().ConfigureServers($"127.0.0.1:{port}");
        var viewModel = Di.Get<SolubleViewModel>();

        var renewal = Di.Get<INetworkRenewalService<NetworkRenewalType>>().Start(CancellationToken.None);
        var send = viewModel.GatherAndSend();
        await Task.Delay(TimeSpan.FromSeconds(12));
        // After 12 seconds the send must still be pending: it is waiting on the renewal rather
        // than having failed against the closed port.
        Assert.False(send.IsCompleted);
        using var server = new StubServer(port: port);

        // The server started only after the 12-second wait, so a successful send proves it went
        // out after that point.
        Assert.True(await send);
        // The renewal finished before the send returned, which shows the send was held until the
        // renewal ended.
        Assert.True(renewal.IsCompleted);
        Assert.True(await renewal);
        // Exactly one payload arrives, and its PLATFORM is WINDOWS, the name OSPlatform.Windows
        // gives.
        Assert.Equal("WINDOWS", (string)Assert.Single(server.Received("payload"))["body"]!["TELREVO"]!["PLATFORM"]);
    }

    /// <summary>
    /// Polls every 50 ms with NotificationMode.Always.
    /// </summary>
    private sealed class PollingMonitor(Func<Task<int>> poll)
        : PollingSystemMonitorBase<int>(TimeSpan.FromMilliseconds(50), poll, null, NotificationMode.Always, true);

    private sealed class FailingOsQuery : IInteractiveOsQueryService
    {
        public Task<OsQueryResult> GatherOsQueryAsync(Guid gatherEventId, string sqlQuery) => Task.FromResult(new OsQueryResult());
        public bool IsOsQueryValid() => true;
        public void SetUserToken(IntPtr userToken) { }
        public string GetOsQueryExecutable() => "osqueryd";
    }

    private sealed class MacOsWatchDog : BaseMemoryWatchDog
    {
        private readonly CancellationTokenSource _stop;
        public int Restarts;

        /// <summary>
        /// The executor always returns exit code 0 and a fixed ps listing. It has a header, a
        /// 1048576 KB process, and the watched program at 786432 KB, which is 768 MB (786432 /
        /// 1024) and above the 700 MB limit set below.
        /// </summary>
        public MacOsWatchDog(CancellationTokenSource stop)
            : base(NullLogger<BaseMemoryWatchDog>.Instance,
                new LinuxTests.Executor((_, _) => (0, string.Join(Environment.NewLine, "    RSS COMM",
                    "1048576 /Applications/Safari.app/Contents/MacOS/Safari",
                    " 786432 /Applications/TelviVia.Agent.UI.app/Contents/MacOS/TelviVia.Agent.UI"), string.Empty)),
                new TaskDelayer(), new ProcessWrapper(), new Platform(OSPlatform.OSX))
        {
            _stop = stop;
            MemoryWatchDogConfiguration = new MemoryWatchDogConfiguration { MemoryToTriggerRestartInMb = 700 };
            ProcessName = "TelviVia.Agent.UI";
        }

        /// <summary>
        /// Counts the restart, then after 300 ms cancels the token, which ends Start.
        /// </summary>
        protected override async Task RestartProcess()
        {
            Restarts++;
            await Task.Delay(300);
            _stop.Cancel();
        }
    }

    /// <summary>
    /// A platform manager answering the given platform.
    /// </summary>
    private sealed class Platform(OSPlatform platform) : IPlatformManager
    {
        /// <summary>
        /// OSPlatform.ToString gives the upper-case name, for example WINDOWS for
        /// OSPlatform.Windows.
        /// </summary>
        public string GetPlatformName() => platform.ToString();
        public bool IsWindows() => platform == OSPlatform.Windows;
        public bool IsMacOs() => platform == OSPlatform.OSX;
        public bool IsLinux() => platform == OSPlatform.Linux;
        // The osquery on this machine.
        public string GetOsQueryInteractiveRelativeExecutablePath() => "osqueryd";
        public string GetExecutableFilePath() => Environment.ProcessPath;
        public bool IsOsPlatform(OSPlatform oSPlatform) => oSPlatform == platform;
    }
}
