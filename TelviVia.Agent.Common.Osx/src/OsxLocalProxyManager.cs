/*
 * Builds, reads, applies and clears the macOS proxy state for the base proxy manager by running
 * networksetup and parsing its text. GetNetworkServices supplies the service names that every
 * other step walks. GetLocalProxySetup points both proxies of each service at the configured local
 * proxy, GetCurrentLocalProxySetup reads the present state so it can be backed up,
 * SetLocalProxySetup writes a setup back, and CleanLocalProxySetup gives the all-off state. The
 * nested OsxLocalProxySetup, OsxNetworkProxy and OsxProxyData hold that state, and two setups are
 * compared by their ToString forms.
 */
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.LocalProxy;
using SystemWrapper.IO;
using System.Reflection;

namespace TelviVia.Agent.Common.Osx;

/// <summary>
/// Sets the web (HTTP) and secure web (HTTPS) proxy and the bypass domains of every network service
/// through networksetup, and reads them back so the base class can back them up and restore them.
/// </summary>
public class OsxLocalProxyManager : LocalProxyManagerBase
{
    private readonly ILogger<OsxLocalProxyManager> _logger;
    private readonly IProcessExecutor _processExecutor;
    /// <summary>
    /// Each command gets this limit on its own, so reading a setup with n services runs 1 + 3n
    /// commands, each allowed up to ten seconds.
    /// </summary>
    private readonly TimeSpan _processExecutorTimeout = TimeSpan.FromSeconds(10);

    public OsxLocalProxyManager(
        ILogger<OsxLocalProxyManager> logger,
        IServiceConfigurationManager serviceConfigurationManager,
        IServerManager serverManager,
        IProcessExecutor processExecutor,
        IFileWrap fileWrap,
        IHttpClientWrapper httpClientWrapper)
        : base(logger, serviceConfigurationManager, serverManager, fileWrap, httpClientWrapper)
    {
        _logger = logger;
        _processExecutor = processExecutor;
        // The backup file sits beside the agent's assembly; if the directory can't be found the
        // path stays null.
        LocalProxyBackupFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (LocalProxyBackupFilePath != null) LocalProxyBackupFilePath = Path.Combine(LocalProxyBackupFilePath, LocalProxyBackupFileName);
    }

    /// <summary>
    /// The server argument is not used; every service gets the same configured IP and port on both
    /// proxies and one shared bypass list.
    /// </summary>
    protected override ILocalProxySetup GetLocalProxySetup(Server server)
    {
        var localProxySetup = new OsxLocalProxySetup();
        // Example: exceptions "a.com; ;b.com;" split to ["a.com", "b.com"]; null gives an empty
        // list, which is later sent as "Empty".
        var bypassDomains = (LocalProxyConfiguration.LocalProxyExceptions ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // When listing the services fails the setup has no services, so applying it changes
        // nothing.
        foreach (var networkName in GetNetworkServices() ?? new List<string>())
        {
            localProxySetup.Networks.Add(new OsxNetworkProxy
            {
                Name = networkName,
                WebProxy = new OsxProxyData { Enabled = true, Host = LocalProxyConfiguration.LocalProxyIp, Port = LocalProxyConfiguration.LocalProxyPort },
                SecureWebProxy = new OsxProxyData { Enabled = true, Host = LocalProxyConfiguration.LocalProxyIp, Port = LocalProxyConfiguration.LocalProxyPort },
                BypassDomains = bypassDomains
            });
        }

        return localProxySetup;
    }

    protected override ILocalProxySetup GetCurrentLocalProxySetup()
    {
        try
        {
            var networkNames = GetNetworkServices();
            // A failed listing gives null, while a listing that succeeds with no services gives an
            // empty setup.
            if (networkNames == null)
            {
                return null;
            }

            var localProxySetup = new OsxLocalProxySetup();
            foreach (var networkName in networkNames)
            {
                var networkProxy = new OsxNetworkProxy { Name = networkName };

                // A read whose command writes to standard error leaves that part at its default:
                // proxy off, no host, port 0, or no bypass domains, the same as the clean state.
                var response = _processExecutor.Execute("networksetup", "-getwebproxy " + OSXDnsManager.QuoteArgument(networkName), true, _processExecutorTimeout);
                if (response.Error == string.Empty)
                {
                    networkProxy.WebProxy = OsxProxyData.Parse(response.Output);
                }

                response = _processExecutor.Execute("networksetup", "-getsecurewebproxy " + OSXDnsManager.QuoteArgument(networkName), true, _processExecutorTimeout);
                if (response.Error == string.Empty)
                {
                    networkProxy.SecureWebProxy = OsxProxyData.Parse(response.Output);
                }

                response = _processExecutor.Execute("networksetup", "-getproxybypassdomains " + OSXDnsManager.QuoteArgument(networkName), true, _processExecutorTimeout);
                if (response.Error == string.Empty)
                {
                    networkProxy.SetBypassDomainsFromOsx(response.Output);
                }

                localProxySetup.Networks.Add(networkProxy);
            }

            return localProxySetup;
        }
        catch (Exception e)
        {
            _logger.LogExceptionAsError(e);
        }
        return null;
    }

    /// <summary>
    /// The user who owns the console. The proxy settings are system wide; the name only keys the
    /// backup.
    /// </summary>
    protected override string GetLoggedUserName()
    {
        try
        {
            // stat prints the name of the user who owns /dev/console; trailing whitespace is
            // trimmed.
            var execRes = _processExecutor.Execute("stat", "-f %Su /dev/console", true, _processExecutorTimeout);
            if (execRes.Error == string.Empty)
            {
                var loggedUser = execRes.Output.Trim();
                _logger.LogDebug("Working with user " + loggedUser);
                return loggedUser;
            }

            _logger.LogWarning("Failed to get the logged user");
        }
        catch (Exception e)
        {
            _logger.LogWarning("Failed to get the logged user");
            _logger.LogExceptionAsError(e);
        }
        // On any failure the name is empty, never null.
        return string.Empty;
    }

    /// <summary>
    /// Returns true once every command has been issued, as OSXDnsManager does. -setwebproxy also
    /// turns the proxy on, so the state is set after it.
    /// </summary>
    protected override bool SetLocalProxySetup(ILocalProxySetup localProxySetup)
    {
        try
        {
            // Only an exact OsxLocalProxySetup is applied; a setup of any other type returns false
            // without running anything.
            if (localProxySetup.GetType() != typeof(OsxLocalProxySetup))
            {
                return false;
            }

            foreach (var network in ((OsxLocalProxySetup)localProxySetup).Networks)
            {
                var name = OSXDnsManager.QuoteArgument(network.Name);

                // An empty host, as in the clean setup or after a failed read, skips -setwebproxy
                // so only the state is sent and no server or port is written.
                if (!string.IsNullOrEmpty(network.WebProxy.Host))
                {
                    _processExecutor.Execute("networksetup", $"-setwebproxy {name} {OSXDnsManager.QuoteArgument(network.WebProxy.Host)} {network.WebProxy.Port}", true, _processExecutorTimeout);
                }
                _processExecutor.Execute("networksetup", $"-setwebproxystate {name} {(network.WebProxy.Enabled ? "on" : "off")}", true, _processExecutorTimeout);

                if (!string.IsNullOrEmpty(network.SecureWebProxy.Host))
                {
                    _processExecutor.Execute("networksetup", $"-setsecurewebproxy {name} {OSXDnsManager.QuoteArgument(network.SecureWebProxy.Host)} {network.SecureWebProxy.Port}", true, _processExecutorTimeout);
                }
                _processExecutor.Execute("networksetup", $"-setsecurewebproxystate {name} {(network.SecureWebProxy.Enabled ? "on" : "off")}", true, _processExecutorTimeout);

                // Sent on every pass, so the service's domains are replaced by the list, not
                // merged with it.
                _processExecutor.Execute("networksetup", $"-setproxybypassdomains {name} {network.GetBypassDomainsToOsx()}", true, _processExecutorTimeout);
            }

            return true;
        }
        catch (Exception e)
        {
            // An exception part way through leaves the services handled before it already changed.
            _logger.LogExceptionAsError(e);
            return false;
        }
    }

    /// <summary>
    /// Every network service with both proxies off and no bypass domains.
    /// </summary>
    protected override ILocalProxySetup CleanLocalProxySetup()
    {
        var localProxySetup = new OsxLocalProxySetup();
        foreach (var networkName in GetNetworkServices() ?? new List<string>())
        {
            localProxySetup.Networks.Add(new OsxNetworkProxy { Name = networkName });
        }
        return localProxySetup;
    }

    /// <summary>
    /// The services -listallnetworkservices lists, without its header line and without the "*"
    /// that marks a disabled service (networksetup takes the bare name). Null when it fails.
    /// </summary>
    private List<string>? GetNetworkServices()
    {
        var networksResult = _processExecutor.Execute("networksetup", "-listallnetworkservices", true, _processExecutorTimeout);
        // Any text on standard error counts as failure, whatever the exit code.
        if (networksResult.Error != string.Empty)
        {
            return null;
        }

        // Example: output lines "header", "Wi-Fi", "*USB LAN" and "" give ["Wi-Fi", "USB LAN"].
        return networksResult.Output.Split(Environment.NewLine).Skip(1)
            .Select(networkName => networkName.TrimStart('*').Trim())
            .Where(networkName => networkName != string.Empty).ToList();
    }

    /// <summary>
    /// A whole machine's proxy state: one entry per network service, in the order networksetup
    /// listed them.
    /// </summary>
    private class OsxLocalProxySetup : ILocalProxySetup
    {
        public List<OsxNetworkProxy> Networks { get; set; } = new();

        public override string ToString()
        {
            // Example: two services give "Network=A ; ... | Network=B ; ... | ", with a trailing
            // separator.
            return Networks.Aggregate("", (current, network) => current + network + " | ");
        }

        /// <summary>
        /// Compares only services present in both setups by name, as OSXDnsManager does.
        /// </summary>
        public bool Equals(ILocalProxySetup value)
        {
            // Anything that is not exactly an OsxLocalProxySetup is never equal.
            if (value.GetType() != typeof(OsxLocalProxySetup))
            {
                return false;
            }

            foreach (var network in Networks)
            {
                // Comparing by ToString means a disabled proxy matches any host and port, but
                // bypass domains must match in the same order.
                var valueNetwork = ((OsxLocalProxySetup)value).Networks.FirstOrDefault(x => network.Name == x.Name);
                if (valueNetwork != null && valueNetwork.ToString() != network.ToString())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Left empty: the nested proxy data and domain lists are created at construction.
        /// </summary>
        public void SetNullsToDefaults()
        {
        }

        /// <summary>
        /// Same comparison as Equals, which already works on the string forms.
        /// </summary>
        public bool StringsEquals(ILocalProxySetup value)
        {
            return Equals(value);
        }
    }

    /// <summary>
    /// One network service's settings; a new instance has both proxies off and no bypass domains,
    /// which is the clean state.
    /// </summary>
    private class OsxNetworkProxy
    {
        public string Name { get; set; }
        public OsxProxyData WebProxy { get; set; } = new();
        public OsxProxyData SecureWebProxy { get; set; } = new();
        public List<string> BypassDomains { get; set; } = new();

        public override string ToString()
        {
            return $"Network={Name} ; WebProxy={WebProxy} ; SecureWebProxy={SecureWebProxy} ; BypassDomains={string.Join(';', BypassDomains)}";
        }

        /// <summary>
        /// networksetup needs the literal "Empty" to clear the list.
        /// </summary>
        public string GetBypassDomainsToOsx()
        {
            if (BypassDomains.Count == 0)
            {
                return "Empty";
            }

            // Example: ["a.com", "b.com"] becomes the two domains, each passed through
            // QuoteArgument, joined by one space.
            return string.Join(' ', BypassDomains.Select(OSXDnsManager.QuoteArgument));
        }

        /// <summary>
        /// One domain a line; a service without any answers with a sentence starting with "There".
        /// </summary>
        public void SetBypassDomainsFromOsx(string value)
        {
            // Example: "a.com\n b.com \n" gives ["a.com", "b.com"]; the sentence answered when
            // there are none gives an empty list, so reading back and writing again sends "Empty".
            BypassDomains = value.Split(Environment.NewLine).Select(domain => domain.Trim())
                .Where(domain => domain != string.Empty && !domain.StartsWith("There")).ToList();
        }
    }

    /// <summary>
    /// One proxy as networksetup reports it; the default is off with no host and port 0.
    /// </summary>
    private class OsxProxyData
    {
        public bool Enabled { get; set; }
        public string? Host { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// A proxy that is off reads the same whatever server and port are left in it.
        /// </summary>
        public override string ToString()
        {
            return Enabled ? $"{Host}:{Port}" : "off";
        }

        /// <summary>
        /// Reads the "Enabled: Yes", "Server: host" and "Port: 8080" lines of -getwebproxy and
        /// -getsecurewebproxy.
        /// </summary>
        public static OsxProxyData Parse(string value)
        {
            var proxyData = new OsxProxyData();
            foreach (var line in value.Split(Environment.NewLine))
            {
                // The limit of 2 keeps everything after the first colon in the value, and a line
                // without a colon is skipped.
                var keyValue = line.Split(':', 2, StringSplitOptions.TrimEntries);
                if (keyValue.Length != 2) continue;

                switch (keyValue[0])
                {
                    case "Enabled":
                        // Only the exact text "Yes" means on; anything else reads as off.
                        proxyData.Enabled = keyValue[1] == "Yes";
                        break;
                    case "Server":
                        proxyData.Host = keyValue[1];
                        break;
                    case "Port":
                        // A port that doesn't parse becomes 0, since TryParse sets its output to 0
                        // on failure.
                        int.TryParse(keyValue[1], out var port);
                        proxyData.Port = port;
                        break;
                }
            }
            return proxyData;
        }
    }
}
