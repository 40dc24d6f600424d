/*
 * Drives OsxLocalProxyManager through its protected proxy methods, with NetworksetupExecutor
 * answering in place of networksetup. The executor answers by the first word of the arguments: a
 * fixed list of two services, one marked disabled, and proxy and bypass texts held in mutable
 * fields that a test may swap mid-run. ConfigurationProxy gives the manager a configuration with
 * the local proxy enabled, so ToSet, Clean and Current can be compared and the recorded command
 * lines checked.
 */
using System.Reflection;
using TelviVia.Agent.Common.Osx;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Services.LocalProxy;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Security.Tests;

/// <summary>
/// OsxLocalProxyManager against networksetup output in its macOS format (networksetup is not on
/// this machine, so the process executor answers with that output).
/// </summary>
public class OsxTests
{
    /// <summary>
    /// Shaped like networksetup's report for the configured proxy; LeftOff differs only in
    /// 'Enabled: No'.
    /// </summary>
    private const string OurProxy = "Enabled: Yes\nServer: 127.0.0.1\nPort: 3128\nAuthenticated Proxy Enabled: 0";
    private const string LeftOff = "Enabled: No\nServer: 127.0.0.1\nPort: 3128\nAuthenticated Proxy Enabled: 0";

    [Fact]
    public void Reads_its_own_proxy_back_from_networksetup_and_a_proxy_left_off_as_clean()
    {
        // Bypass answer with one domain per line, the same two domains the configuration lists
        // with ';'.
        var executor = new NetworksetupExecutor(OurProxy, "localhost\n*.local");
        var manager = new TestableOsxLocalProxyManager(executor);

        var current = manager.Current();
        Assert.True(current.StringsEquals(manager.ToSet()));
        Assert.False(current.StringsEquals(manager.Clean()));
        // The disabled service is asked for by its bare name.
        Assert.Contains("-getwebproxy \"Wi-Fi\"", executor.Calls);

        // Swapping the answers makes the same manager read a disabled proxy and an empty bypass
        // list.
        executor.Proxy = LeftOff;
        // networksetup's sentence for an empty list; it must read as no domains, or Current would
        // not equal Clean.
        executor.Bypass = "There aren't any bypass domains set on Wi-Fi.";
        Assert.True(manager.Current().StringsEquals(manager.Clean()));
        Assert.False(manager.Current().StringsEquals(manager.ToSet()));
    }

    [Fact]
    public void Sets_both_proxies_and_the_bypass_domains_on_every_service()
    {
        var executor = new NetworksetupExecutor(LeftOff, "");
        var manager = new TestableOsxLocalProxyManager(executor);

        // Set must reach every listed service, the disabled one included.
        Assert.True(manager.Set(manager.ToSet()));
        foreach (var service in new[] { "\"Wi-Fi\"", "\"USB 10/100 LAN\"" })
        {
            Assert.Contains($"-setwebproxy {service} \"127.0.0.1\" 3128", executor.Calls);
            Assert.Contains($"-setsecurewebproxystate {service} on", executor.Calls);
            // The configured exceptions 'localhost;*.local' are split on ';' and quoted one by
            // one.
            Assert.Contains($"-setproxybypassdomains {service} \"localhost\" \"*.local\"", executor.Calls);
        }

        Assert.True(manager.Set(manager.Clean()));
        Assert.Contains("-setwebproxystate \"Wi-Fi\" off", executor.Calls);
        // An emptied bypass list is passed as the word Empty.
        Assert.Contains("-setproxybypassdomains \"Wi-Fi\" Empty", executor.Calls);
    }

    /// <summary>
    /// Exposes the protected methods; configuration comes from ConfigurationProxy and the other
    /// dependencies are null.
    /// </summary>
    private class TestableOsxLocalProxyManager : OsxLocalProxyManager
    {
        public TestableOsxLocalProxyManager(IProcessExecutor executor)
            : base(NullLogger<OsxLocalProxyManager>.Instance, ConfigurationProxy.Create(), null, executor, null, null)
        {
        }

        public ILocalProxySetup Current() => GetCurrentLocalProxySetup();
        public ILocalProxySetup ToSet() => GetLocalProxySetup(null);
        public ILocalProxySetup Clean() => CleanLocalProxySetup();
        public bool Set(ILocalProxySetup setup) => SetLocalProxySetup(setup);
    }

    private class NetworksetupExecutor(string proxy, string bypass) : IProcessExecutor
    {
        public string Proxy = proxy;
        public string Bypass = bypass;
        public readonly List<string> Calls = new();

        public (int Code, string Output, string? Error, Exception ExecException) Execute(string command, string arguments,
            bool waitForExit = true, TimeSpan? timeout = null, bool logStartStopMessage = true,
            bool useShellExecute = false, bool createNoWindow = true, string verb = null)
        {
            // Only arguments are recorded, so the asserted strings begin with the networksetup
            // option.
            Calls.Add(arguments);
            // '-listallnetworkservices' returns a header line, '*Wi-Fi' with the asterisk marking
            // it disabled, and 'USB 10/100 LAN'; options not listed, such as the set commands, get
            // empty output.
            var output = arguments.Split(' ')[0] switch
            {
                "-listallnetworkservices" => "An asterisk (*) denotes that a network service is disabled.\n*Wi-Fi\nUSB 10/100 LAN",
                "-getwebproxy" or "-getsecurewebproxy" => Proxy,
                "-getproxybypassdomains" => Bypass,
                _ => ""
            };
            // Line feeds are replaced by Environment.NewLine so the manager's parsing sees this
            // platform's line ending.
            return (0, output.Replace("\n", Environment.NewLine), string.Empty, null);
        }
    }

    /// <summary>
    /// Answers Get&lt;LocalProxyConfiguration&gt; with the agent's proxy on 127.0.0.1:3128, other
    /// configurations with their defaults.
    /// </summary>
    public class ConfigurationProxy : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy.Create builds a class implementing IServiceConfigurationManager whose
        /// every call lands in Invoke.
        /// </summary>
        public static IServiceConfigurationManager Create() => Create<IServiceConfigurationManager, ConfigurationProxy>();

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var type = targetMethod.ReturnType;
            if (type == typeof(LocalProxyConfiguration))
                return new LocalProxyConfiguration { LocalProxyEnabled = true, LocalProxyIp = "127.0.0.1", LocalProxyPort = 3128, LocalProxyExceptions = "localhost;*.local" };
            // Void methods get null; any other return type gets a new instance from its
            // parameterless constructor.
            return type == typeof(void) ? null : Activator.CreateInstance(type);
        }
    }
}
