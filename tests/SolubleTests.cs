/*
 * Runs the agent executable as a separate process under file names that carry the server, a tag
 * and a mode, and checks what it does: windows found and clicked on the Desktop display, requests
 * StubServer records under 'terms' and 'payload', the silent log in a private TMPDIR, and handoff
 * files. Window tests click fixed offsets inside the agent's windows; no-GUI tests use
 * AgentHost.Run and read the exit code. The last two tests instead build the program's own
 * services in this process and call SolubleViewModel.GatherAndSend directly.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Soluble.UI.ViewModels;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The agent's jobs, run as its users run it: its executable under a file name that carries
/// server, tag and WireGuard flag, against the stand-in server, with windows on an Xvfb display.
/// </summary>
[Collection(AgentCollection.Name)]
public class SolubleTests
{
    // Points inside the fixed-size windows (from their top-left corner) where the buttons are.
    private static readonly (int x, int y) PolicyAccept = (501, 399), PolicyDecline = (423, 399), SolubleClose = (224, 211),
        PrivilegesCancel = (154, 159), PrivilegesAccept = (254, 159);
    /// <summary>
    /// The agent's main window title; the terms window is found by the title StubServer sends
    /// instead.
    /// </summary>
    private const string SolubleWindowTitle = "TelreVo Agent Soluble";
    private const string TermsTitleFromServer = "Terms of use";

    /// <summary>
    /// The silent log sits in the temp folder, which TempEnvironment points at a fresh directory.
    /// </summary>
    private static string SilentLog(string temp) => Path.Combine(temp, "Vallara_agent_soluble_silent.log");

    /// <summary>
    /// TMPDIR sets .NET's temp path on Unix, so each run gets its own temp folder and silent log.
    /// </summary>
    private static Dictionary<string, string> TempEnvironment(out string temp)
    {
        temp = Directory.CreateTempSubdirectory("agent-tmp").FullName;
        return new Dictionary<string, string> { ["TMPDIR"] = temp };
    }

    [Fact]
    public void WindowRun_ShowsServerTerms_AcceptSendsInventory_CloseExits()
    {
        using var server = new StubServer();
        using var desktop = new Desktop();
        // The empty argument string gives the windowed run; _WINDOW is the tag part of the file
        // name.
        using var agent = AgentHost.Start(AgentHost.AgentExecutable($"telrevo-agent-soluble_{server.FileNameServer}_WINDOW"), "", desktop.Environment);

        // The title comes from StubServer, so finding the window shows the terms were fetched, and
        // exactly one terms request is expected.
        var policy = desktop.WaitWindow(TermsTitleFromServer);
        Assert.NotNull(policy);
        Assert.Single(server.Received("terms"));
        desktop.Click(policy, PolicyAccept.x, PolicyAccept.y);

        // Accepting sends exactly one payload; WaitFor polls until it arrives or its limit passes.
        Assert.True(AgentHost.WaitFor(() => server.Received("payload").Count == 1, 60));
        var soluble = desktop.WaitWindow(SolubleWindowTitle);
        // Clicks Close and allows one second for the exit, repeating until the agent has exited or
        // WaitFor gives up.
        Assert.True(AgentHost.WaitFor(() =>
        {
            desktop.Click(soluble, SolubleClose.x, SolubleClose.y);
            return agent.WaitForExit(1000);
        }, 30));
    }

    [Fact]
    public void WindowRun_Decline_ExitsWithoutSending()
    {
        using var server = new StubServer();
        using var desktop = new Desktop();
        using var agent = AgentHost.Start(AgentHost.AgentExecutable($"telrevo-agent-soluble_{server.FileNameServer}_DECLINE"), "", desktop.Environment);

        desktop.Click(desktop.WaitWindow(TermsTitleFromServer), PolicyDecline.x, PolicyDecline.y);

        // Declining ends the process within 30 seconds, with no payload request.
        Assert.True(agent.WaitForExit(30000));
        Assert.Empty(server.Received("payload"));
    }

    [Fact]
    public void AcceptEula_SkipsTerms_AndSends()
    {
        using var server = new StubServer();
        using var desktop = new Desktop();
        // The accepteula argument skips the terms window: one payload arrives while no terms
        // request is ever made.
        using var agent = AgentHost.Start(AgentHost.AgentExecutable($"telrevo-agent-soluble_{server.FileNameServer}_EULA"), "accepteula", desktop.Environment);

        Assert.True(AgentHost.WaitFor(() => server.Received("payload").Count == 1, 60));
        Assert.Empty(server.Received("terms"));
        // Killed with its process tree once the checks are done.
        agent.Kill(true);
    }

    [Fact]
    public void CdnScript_IsDeletedAfterSuccessfulSend()
    {
        using var server = new StubServer();
        using var desktop = new Desktop();
        // An existing temporary file passed after 'cdn'; the agent deletes it after a successful
        // send.
        var script = Path.GetTempFileName();
        using var agent = AgentHost.Start(AgentHost.AgentExecutable($"telrevo-agent-soluble_{server.FileNameServer}_CDN"), $"cdn {script}", desktop.Environment);

        desktop.Click(desktop.WaitWindow(TermsTitleFromServer), PolicyAccept.x, PolicyAccept.y);

        Assert.True(AgentHost.WaitFor(() => !File.Exists(script), 60));
        Assert.Single(server.Received("payload"));
        agent.Kill(true);
    }

    [Fact]
    public void WireGuardMode_WithoutRoot_AsksForPrivileges_CancelExits()
    {
        using var server = new StubServer();
        using var desktop = new Desktop();
        var environment = desktop.Environment;
        // HOME points at the temp folder for the run under the nobody account.
        environment["HOME"] = Path.GetTempPath();
        // setpriv drops to nobody and nogroup with no supplementary groups, so the agent starts
        // without root and, with the wg part of its file name, asks for privileges.
        using var agent = AgentHost.Start("setpriv",
            $"--reuid=nobody --regid=nogroup --clear-groups {AgentHost.AgentExecutable($"telrevo-agent-soluble_{server.FileNameServer}_VPN_wg")}", environment);

        desktop.Click(desktop.WaitWindow("Administrator privileges"), PrivilegesCancel.x, PrivilegesCancel.y);

        Assert.True(agent.WaitForExit(30000));
        // Cancelling ends the run before any terms are fetched.
        Assert.Empty(server.Received("terms"));
    }

    /// <summary>
    /// As root, Accept relaunches the agent through sudo; the relaunched copy goes on, and this
    /// copy ends once the password is taken, not when the relaunched copy ends. Launched with
    /// cdn, so the relaunched copy stops no other copy.
    /// </summary>
    [Fact]
    public void WireGuardMode_WithoutRoot_AcceptRelaunchesElevated_AndThisCopyEnds()
    {
        using var server = new StubServer();
        using var desktop = new Desktop();
        var environment = desktop.Environment;
        environment["HOME"] = Path.GetTempPath();
        // Also the process name looked up in finally to end the elevated copy.
        var fileName = $"telrevo-agent-soluble_{server.FileNameServer}_SUDO_wg";
        // Lets nobody run sudo without a password, so the relaunch through sudo goes ahead; the
        // file is removed in finally.
        File.WriteAllText("/etc/sudoers.d/security-tests", "nobody ALL=(ALL) NOPASSWD: ALL\n");
        try
        {
            using var agent = AgentHost.Start("setpriv",
                $"--reuid=nobody --regid=nogroup --clear-groups {AgentHost.AgentExecutable(fileName)} cdn {Path.GetTempFileName()}", environment);

            desktop.Click(desktop.WaitWindow("Administrator privileges"), PrivilegesAccept.x, PrivilegesAccept.y);

            // The terms window appears after Accept, while the launched copy must exit within 30
            // seconds.
            Assert.NotNull(desktop.WaitWindow(TermsTitleFromServer));
            Assert.True(agent.WaitForExit(30000));
        }
        finally
        {
            File.Delete("/etc/sudoers.d/security-tests");
            // Not Kill(true): that stops the process first, and sudo, seeing it stopped, stops too.
            foreach (var elevated in Process.GetProcessesByName(fileName))
            {
                elevated.Kill();
            }
        }
    }

    /// <summary>
    /// Run from a folder whose path has spaces, with osqueryd not yet executable: the agent makes
    /// it executable and gathers with it.
    /// </summary>
    [Fact]
    public void NoGui_SendsThisMachinesInventory_WithTheFileNameTag()
    {
        using var server = new StubServer();
        var environment = TempEnvironment(out var temp);

        // Exit code 0 from a folder path with spaces; the silent log must then read START and
        // END_OK.
        Assert.Equal(0, AgentHost.Run(AgentHost.AgentExecutableInFolderWithSpaces($"telrevo-agent-soluble_{server.FileNameServer}_FILETAG"), "--nogui", environment));

        var lines = File.ReadAllLines(SilentLog(temp));
        Assert.StartsWith("START", lines[0]);
        Assert.StartsWith("END_OK", lines[1]);
        // Exactly one payload; its body must carry the file name's tag, the type and monitor type,
        // this host's name and the machine's IPv4 addresses.
        var payload = (JObject)Assert.Single(server.Received("payload"))["body"];
        Assert.Equal("FILETAG", (string)payload["ACCOUNTINFO"]!["KEYVALUE"]);
        Assert.Equal("soluble", (string)payload["TELREVO"]!["TYPE"]);
        Assert.Equal("INTERACTIVE_ADD_TO_DATABASE", (string)payload["TELREVO"]!["MONITOR_TYPE"]);
        Assert.Equal(Environment.MachineName, (string)payload["QueryResults"]!["OS"]!["Results"]![0]!["HOSTNAME"]);
        var addresses = payload["QueryResults"]!["NETWORKS"]!["Results"]!.Select(r => (string)r["IPADDRESS"]).ToList();
        // Every IPv4 unicast address on any interface, loopback included, must appear among the
        // gathered addresses.
        Assert.All(NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork),
            a => Assert.Contains(a.Address.ToString(), addresses));
    }

    [Fact]
    public void NoGui_TagArgumentWinsOverFileName()
    {
        using var server = new StubServer();

        // Both a file-name tag and an argument tag are present; the argument's must reach
        // ACCOUNTINFO.KEYVALUE.
        AgentHost.Run(AgentHost.AgentExecutable($"telrevo-agent-soluble_{server.FileNameServer}_FILETAG"), "--nogui --telrevotag ARGTAG", TempEnvironment(out _));

        var payload = Assert.Single(server.Received("payload"))["body"]!;
        Assert.Equal("ARGTAG", (string)payload["ACCOUNTINFO"]!["KEYVALUE"]);
    }

    [Fact]
    public void NoGui_ServerDown_EndsKo_AndTrimsALongSilentLog()
    {
        var environment = TempEnvironment(out var temp);
        // Seeds 250 old lines, OLD 1 to OLD 250.
        File.WriteAllLines(SilentLog(temp), Enumerable.Range(1, 250).Select(i => $"OLD {i}"));

        // The server part names loopback on a port found free that nothing listens on, so the send
        // fails.
        AgentHost.Run(AgentHost.AgentExecutable($"telrevo-agent-soluble_127.0.0.1-{AgentHost.FreePort()}_DOWN"), "--nogui", environment);

        var lines = File.ReadAllLines(SilentLog(temp));
        // The log keeps the last 200 old lines, OLD 51 to OLD 250, and adds START and END_KO: 200
        // + 2 = 202.
        Assert.Equal(202, lines.Length);
        Assert.Equal("OLD 51", lines[0]);
        Assert.StartsWith("START", lines[^2]);
        Assert.StartsWith("END_KO", lines[^1]);
    }

    [Fact]
    public void BrowserLink_HandsItsDataToTheRunningCopy()
    {
        // Clears an earlier handoff file so the content read below is this run's.
        File.Delete("/tmp/onnacsoluble");

        // The onnacsoluble: link argument needs no server in the file name, and the copy exits
        // with 0.
        Assert.Equal(0, AgentHost.Run(AgentHost.AgentExecutable("TelviVia.Agent.Soluble.UI"), "onnacsoluble:%7B%22user%22%3A%22u%22%7D"));

        // Only the part after the prefix is written, still percent-encoded.
        Assert.Equal("%7B%22user%22%3A%22u%22%7D", File.ReadAllText("/tmp/onnacsoluble"));

        // A handoff that cannot be written still ends this copy, with no window of its own.
        File.Delete("/tmp/onnacsoluble");
        // A directory at the handoff path makes writing the file fail.
        Directory.CreateDirectory("/tmp/onnacsoluble");
        try
        {
            Assert.Equal(0, AgentHost.Run(AgentHost.AgentExecutable("TelviVia.Agent.Soluble.UI"), "onnacsoluble:x", timeoutSeconds: 30));
        }
        finally
        {
            Directory.Delete("/tmp/onnacsoluble");
        }
    }

    [Fact]
    public void PlainLaunch_StopsOtherRunningCopies()
    {
        using var server = new StubServer();
        using var desktop = new Desktop();
        using var first = AgentHost.Start(AgentHost.AgentExecutable($"telrevo-agent-soluble_{server.FileNameServer}_FIRST"), "", desktop.Environment);
        // Waits for the first copy's terms window, so the first copy is up before the second
        // starts.
        Assert.NotNull(desktop.WaitWindow(TermsTitleFromServer));

        using var second = AgentHost.Start(AgentHost.AgentExecutable($"telrevo-agent-soluble_{server.FileNameServer}_SECOND"), "", desktop.Environment);

        // The second launch stops the first within 30 seconds while the second keeps running.
        Assert.True(first.WaitForExit(30000));
        Assert.False(second.HasExited);
        second.Kill(true);
    }

    [Fact]
    public async Task GatherAndSend_NoQueryForThisPlatform_EndsAsNotSent()
    {
        // Builds the program's own registrations in this process; this touches the global DI,
        // hence the collection.
        AgentHost.UseProgramServices();
        // Marks every configured query as for platform OTHER, so none applies to this machine.
        Di.Get<IServiceConfigurationManager>().Get<OsQueryConfiguration>().Queries.ForEach(q => q.AvailablePlatforms = "OTHER");
        var viewModel = Di.Get<SolubleViewModel>();

        // With no query to run, GatherAndSend returns false, shows TextFail and makes Close
        // visible.
        Assert.False(await viewModel.GatherAndSend());
        Assert.Equal(TelviVia.Agent.Soluble.UI.Resources.ViewModels.SolubleViewModel.TextFail, viewModel.StateText);
        Assert.True(viewModel.CloseButtonIsVisible);
    }

    [Fact]
    public async Task Production_InvalidFileName_ShowsTheInvalidNameText_AndSendsNothing()
    {
        AgentHost.UseProgramServices();
        // Under production the name this process runs under fails the file-name check, so nothing
        // is sent.
        Environment.SetEnvironmentVariable("OPENCLOUD_AGENT_ENVIRONMENT", "production");
        try
        {
            var viewModel = Di.Get<SolubleViewModel>();

            Assert.False(await viewModel.GatherAndSend());
            Assert.Equal(TelviVia.Agent.Soluble.UI.Resources.ViewModels.SolubleViewModel.TextFileNameInvalid, viewModel.StateText);
        }
        finally
        {
            // Reset to development rather than cleared, so later tests in this process see
            // development.
            Environment.SetEnvironmentVariable("OPENCLOUD_AGENT_ENVIRONMENT", "development");
        }
    }
}

/// <summary>
/// No test of this collection runs in parallel with any other test.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class AgentCollection
{
    // Plain launches stop every other copy of the agent, and some tests set the process-wide
    // DependencyInjector, so these run alone.
    public const string Name = "Agent runs";
}
