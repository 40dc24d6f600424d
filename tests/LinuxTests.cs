/*
 * Checks the Linux DNS, desktop proxy and session managers against controlled surroundings. The
 * nested Executor takes the place of process execution: it records each command line and returns
 * what the test's answer function gives, which either simulates nmcli output or really runs
 * gsettings against a temporary key file. The session test starts a private dbus-daemon, serves
 * LoginStandIn and SessionStandIn on it under the login1 name, and drives the manager's checker by
 * raising the SessionNew signal until a logon event arrives. TestableLinuxLocalProxyManager
 * exposes the protected proxy methods so a setup can be built, applied and read back.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using SystemWrapper.IO;
using TelviVia.Agent.Common.Linux;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Services.DnsManager;
using TelviVia.Agent.Core.Services.LocalProxy;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.SessionData;
using Tmds.DBus;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The Linux parts: NetworkManager DNS through nmcli, the GNOME proxy through gsettings, and
/// sessions through the login service on D-Bus.
/// </summary>
public class LinuxTests
{
    [Fact]
    public async Task Dns_is_set_although_NetworkManager_stays_down_after_its_restart()
    {
        // Answers depend only on the arguments: the version query succeeds, 'device show wg0'
        // fails with exit 8 as if NetworkManager were down, and every other command succeeds with
        // empty output.
        var executor = new Executor((command, arguments) => arguments switch
        {
            "-v" => (0, "nmcli tool, version 1.42.4", ""),
            "device show wg0" => (8, "", "Error: NetworkManager is not running."),
            _ => (0, "", "")
        });
        var manager = new LinuxDnsManager(NullLogger<DnsManagerBase>.Instance, executor, new FileWrap(), new PlatformManager());

        var set = manager.SetDnsServers(new List<string> { "10.8.0.1" }, "wg0");
        // Task.WhenAny returns whichever finishes first; Assert.Same passes only if SetDnsServers
        // completed before the 60-second delay.
        Assert.Same(set, await Task.WhenAny(set, Task.Delay(TimeSpan.FromSeconds(60))));
        // Calls holds 'command arguments', so this checks the exact nmcli modify line with the
        // server quoted.
        Assert.Contains("nmcli device modify wg0 +ipv4.dns \"10.8.0.1\"", executor.Calls);
    }

    /// <summary>
    /// The logged user (who answers) is this test's own user; gsettings keeps its values in a
    /// key file of its own, in which the user has a separate HTTPS proxy (use-same-proxy false).
    /// </summary>
    [Fact]
    public void Proxy_set_and_clean_setups_are_applied_with_gsettings_and_read_back_the_same()
    {
        // Serves as XDG_CONFIG_HOME; gsettings with the keyfile backend reads and writes
        // glib-2.0/settings/keyfile below it instead of the user's real settings.
        var settings = Directory.CreateTempSubdirectory("gsettings").FullName;
        Directory.CreateDirectory(Path.Combine(settings, "glib-2.0/settings"));
        // Seeds use-same-proxy=false so the HTTPS proxy is read apart from the HTTP one.
        File.WriteAllText(Path.Combine(settings, "glib-2.0/settings/keyfile"), "[system/proxy]\nuse-same-proxy=false\n");
        var manager = new TestableLinuxLocalProxyManager(new Executor((command, arguments) =>
        {
            // who is answered with this user on tty1, so the manager takes the current user as the
            // logged user.
            if (command == "who") return (0, Environment.UserName + " tty1", "");
            // Every other command really runs, with both streams redirected so their text can be
            // returned.
            var info = new ProcessStartInfo(command, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            info.Environment["GSETTINGS_BACKEND"] = "keyfile";
            info.Environment["XDG_CONFIG_HOME"] = settings;
            using var process = Process.Start(info)!;
            // The trailing line break is trimmed so the returned output holds just the value.
            var output = process.StandardOutput.ReadToEnd().TrimEnd('\n');
            var error = process.StandardError.ReadToEnd().TrimEnd('\n');
            process.WaitForExit();
            return (process.ExitCode, output, error);
        }));

        // Applies the setup built from the configuration and reads it back through gsettings; the
        // two must match.
        Assert.True(manager.Set(manager.ToSet()));
        Assert.True(manager.Current().StringsEquals(manager.ToSet()));

        Assert.True(manager.Set(manager.Clean()));
        // Compared in both orders, so StringsEquals must agree whichever setup is the receiver.
        Assert.True(manager.Clean().StringsEquals(manager.Current()));
        Assert.True(manager.Current().StringsEquals(manager.Clean()));
    }

    /// <summary>
    /// The login service is a stand-in on a bus of the test's own, given as the system bus.
    /// </summary>
    [Fact]
    public async Task Session_checker_started_after_the_first_read_reports_a_new_local_session()
    {
        // Socket path inside a fresh temporary directory, private to this test.
        var socket = Path.Combine(Directory.CreateTempSubdirectory("bus").FullName, "system_bus_socket");
        // Set only while the manager is constructed and cleared right after, so it does not stay
        // in this process's environment.
        Environment.SetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS", $"unix:path={socket}");
        var manager = new LinuxSessionDataManager(NullLogger<LinuxSessionDataManager>.Instance, new PlatformManager(),
            new Executor((_, _) => (1, "", "")));
        Environment.SetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS", null);
        // --nofork keeps the daemon as this child process, so Kill in the finally block stops the
        // bus itself.
        using var daemon = Process.Start("dbus-daemon", $"--session --nofork --address=unix:path={socket}")!;
        try
        {
            Assert.True(AgentHost.WaitFor(() => File.Exists(socket), 10));
            // The test's own connection, which publishes the login objects.
            using var bus = new Connection($"unix:path={socket}");
            await bus.ConnectAsync();
            var login = new LoginStandIn();
            await bus.RegisterObjectAsync(login);
            await bus.RegisterObjectAsync(new SessionStandIn());
            // The name is requested after both objects are registered, so both are in place once
            // the name appears.
            await bus.RegisterServiceAsync("org.freedesktop.login1");

            var events = new List<SessionChangeEvent>();
            manager.ConfigureCallbacks(e => { lock (events) events.Add(e); return Task.CompletedTask; });

            // ListSessionsAsync returns nothing, so the first read finds no session and the logon
            // can only come from the SessionNew signal.
            await manager.InitializeSessionData();
            manager.StartCheckerTask(CancellationToken.None);

            // Announced until the checker, once it watches, reports it. The waits are awaited, since
            // the bus connections answer on this test's synchronization context.
            for (var i = 0; i < 80 && events.Count == 0; i++)
            {
                // Announce does nothing until the checker subscribes, since the handler is null
                // until then; at most 80 rounds of 250 ms, about 20 seconds.
                login.Announce();
                await Task.Delay(250);
            }
            // The reported user is the Name property served by SessionStandIn.
            Assert.Contains(events, e => e.EventType == SessionChangeEventType.Logon && e.UserName == "alice");
            Assert.Equal("alice", manager.GetLoggedUserName());
        }
        finally
        {
            // The agent's connection is closed first, so it does not keep reconnecting to the
            // stopped bus.
            ((IDisposable)typeof(LinuxSessionDataManager).GetField("_linuxDBusConnection", BindingFlags.NonPublic | BindingFlags.Instance)!
                .GetValue(manager))!.Dispose();
            daemon.Kill();
        }
    }

    /// <summary>
    /// Tmds.DBus exposes ListSessionsAsync as the ListSessions method and WatchSessionNewAsync as
    /// the SessionNew signal of this interface.
    /// </summary>
    [DBusInterface("org.freedesktop.login1.Manager")]
    public interface ILoginStandIn : IDBusObject
    {
        Task<(string, uint, string, string, ObjectPath)[]> ListSessionsAsync();
        Task<IDisposable> WatchSessionNewAsync(Action<(string, ObjectPath)> handler, Action<Exception> onError = null);
    }

    /// <summary>
    /// Serves the login manager object and keeps the single SessionNew subscriber, so Announce can
    /// raise the signal by hand.
    /// </summary>
    public class LoginStandIn : ILoginStandIn
    {
        private Action<(string, ObjectPath)> _sessionNew;
        public ObjectPath ObjectPath => new("/org/freedesktop/login1");
        public void Announce() => _sessionNew?.Invoke(("2", SessionStandIn.Path));
        /// <summary>
        /// Always empty, so no session exists before the signal.
        /// </summary>
        public Task<(string, uint, string, string, ObjectPath)[]> ListSessionsAsync() => Task.FromResult(Array.Empty<(string, uint, string, string, ObjectPath)>());

        public Task<IDisposable> WatchSessionNewAsync(Action<(string, ObjectPath)> handler, Action<Exception> onError = null)
        {
            _sessionNew = handler;
            // Stream.Null is returned as the subscription; its Dispose does nothing, so
            // unsubscribing leaves _sessionNew set.
            return Task.FromResult<IDisposable>(Stream.Null);
        }
    }

    /// <summary>
    /// GetAsync serves property reads by name for the session object.
    /// </summary>
    [DBusInterface("org.freedesktop.login1.Session")]
    public interface ISessionStandIn : IDBusObject
    {
        Task<object> GetAsync(string prop);
    }

    /// <summary>
    /// An unlocked local session of alice.
    /// </summary>
    public class SessionStandIn : ISessionStandIn
    {
        /// <summary>
        /// The path Announce sends together with session id '2'.
        /// </summary>
        public static readonly ObjectPath Path = new("/org/freedesktop/login1/session/_32");
        private readonly Dictionary<string, object> _properties = new()
        {
            ["Id"] = "2", ["Name"] = "alice", ["Remote"] = false, ["RemoteUser"] = "", ["LockedHint"] = false,
            ["IdleHint"] = false, ["Active"] = true, ["State"] = "active"
        };

        public ObjectPath ObjectPath => Path;
        /// <summary>
        /// A property missing from the dictionary throws KeyNotFoundException from the indexer.
        /// </summary>
        public Task<object> GetAsync(string prop) => Task.FromResult(_properties[prop]);
    }

    /// <summary>
    /// Takes its configuration from OsxTests.ConfigurationProxy, with the local proxy on port 3128
    /// and exceptions 'localhost;*.local'; the other dependencies are null.
    /// </summary>
    private class TestableLinuxLocalProxyManager(IProcessExecutor executor)
        : LinuxLocalProxyManager(NullLogger<LinuxLocalProxyManager>.Instance, OsxTests.ConfigurationProxy.Create(), null, executor, null, null)
    {
        public ILocalProxySetup Current() => GetCurrentLocalProxySetup();
        /// <summary>
        /// GetLocalProxySetup(null) builds the setup the manager would apply from that
        /// configuration.
        /// </summary>
        public ILocalProxySetup ToSet() => GetLocalProxySetup(null);
        public ILocalProxySetup Clean() => CleanLocalProxySetup();
        public bool Set(ILocalProxySetup setup) => SetLocalProxySetup(setup);
    }

    /// <summary>
    /// A process executor whose answers the test gives; it keeps the commands it was given.
    /// </summary>
    internal class Executor(Func<string, string, (int, string, string)> answer) : IProcessExecutor
    {
        public readonly List<string> Calls = new();

        /// <summary>
        /// Records the call and returns the answer's code and texts, never an exception, whatever
        /// the optional arguments say.
        /// </summary>
        public (int Code, string Output, string? Error, Exception ExecException) Execute(string command, string arguments,
            bool waitForExit = true, TimeSpan? timeout = null, bool logStartStopMessage = true,
            bool useShellExecute = false, bool createNoWindow = true, string verb = null)
        {
            // Locked so that concurrent Execute calls cannot interleave their adds.
            lock (Calls) Calls.Add($"{command} {arguments}");
            var (code, output, error) = answer(command, arguments);
            return (code, output, error, null);
        }
    }
}
