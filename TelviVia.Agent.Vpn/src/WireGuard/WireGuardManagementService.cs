/*
 * Brings a WireGuard tunnel up, reports on it and watches it on Windows, Linux and macOS.
 * Configure stores the settings and picks per-platform executable and configuration-directory
 * paths. Start reads a template configuration, fills its placeholders from the connection
 * parameters and raises the tunnel. On Windows and Linux the tunnel is raised through an embedded
 * service resolved from the container; on macOS a bundled bash runs the bundled wg-quick and wg.
 * GetState rebuilds one shared state object in place. The health-check loop compares that object's
 * cached state with a fresh one and calls Stop on a mismatch or a failed ping. Configure must run
 * before the Linux and macOS Start paths and before the health check, since they read what it
 * stores.
 */
namespace TelviVia.Agent.Vpn.WireGuard;

using Core.Crosscutting;
using Core.DependencyInjection;
using Core.Executor;
using Core.Extensions;
using Core.Logging;
using Core.Models;
using Core.Services;
using Core.Services.DnsManager;
using Core.Services.PlatformManager;
using Grpc.Service;
using Microsoft.Extensions.Logging;
using SystemWrapper.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;

public partial class WireGuardManagementService : IVpnManagementService<WireGuardVpnConfiguration, WireGuardVpnConnectionData>
{
    /// <summary>
    /// Timeout for the macOS "wg-quick up" call: 20000 ms, that is 20 seconds.
    /// </summary>
    private const int WireGuardConnectTimeoutMs = 20000;
    private readonly ILogger<WireGuardManagementService> _logger;
    private readonly IProcessExecutor _processExecutor;
    /// <summary>
    /// The only state instance: GetState and CloseInterface change it in place and GetState hands
    /// out this same object, so a caller holding an earlier result sees later changes too.
    /// </summary>
    private readonly VpnManagementServiceState _vpnManagementServiceState;
    /// <summary>
    /// Null on macOS, because the constructor resolves it only on other platforms; every use of it
    /// is on a non-macOS path.
    /// </summary>
    private readonly IWireGuardEmbeddedService? _wireGuardEmbeddedService;
    private readonly IDirectoryWrap _directoryWrap;
    private readonly IFileWrap _fileWrap;
    private readonly IDnsManager _dnsManager;
    private readonly IPlatformManager _platformManager;
    private readonly INetworkHelper _networkHelper;
    /// <summary>
    /// Set by ConfigurePlatformSpecific on macOS only; it is the folder holding the bundled bash,
    /// wg-quick and wg.
    /// </summary>
    private string _binariesPathOsx;
    /// <summary>
    /// Ends with a slash because Start appends file names to it directly, e.g. "/etc/wireguard/" +
    /// "office.conf".
    /// </summary>
    private string _configurationFilesPath;
    private string _executablePath;
    /// <summary>
    /// Stays null on macOS until Configure runs, and GetState treats null as AdapterNotInstalled.
    /// </summary>
    private string _executablePathStatus;
    private WireGuardVpnConfiguration _wireGuardManagementServiceConfiguration;
    /// <summary>
    /// Assigned only through ConfigureCallbacks; it holds null until then.
    /// </summary>
    private Func<Task> _lostVpnConnectionCallback = null!;

    public WireGuardManagementService(
        ILogger<WireGuardManagementService> logger,
        IProcessExecutor processExecutor,
        IDirectoryWrap directoryWrap,
        IFileWrap fileWrap,
        IDnsManager dnsManager,
        IPlatformManager platformManager,
        INetworkHelper networkHelper
    )
    {
        _logger = logger;
        _processExecutor = processExecutor;
        _platformManager = platformManager;
        _networkHelper = networkHelper;
        // The state starts as Disconnected, so the first health-check comparison is made against
        // that value.
        _vpnManagementServiceState = new() { State = VpnManagementServiceStateEnum.Disconnected };
        if (!_platformManager.IsMacOs())
        {
            // Taken from the static container rather than the constructor parameters, and only
            // when the platform is not macOS.
            _wireGuardEmbeddedService = Di.Get<IWireGuardEmbeddedService>();
        }

        _directoryWrap = directoryWrap;
        _fileWrap = fileWrap;
        _dnsManager = dnsManager;
        IsConnecting = false;
    }

    /// <summary>
    /// Start sets this to the configuration file name without its extension. On Linux it also names
    /// the tunnel interface in the default-route command. A failed macOS start resets it to empty.
    /// </summary>
    public string Config { get; set; }

    /// <summary>
    /// While the cached and live states are both Connected, the health check pings this endpoint
    /// when it is non-empty.
    /// </summary>
    public string Endpoint { get; set; }

    /// <summary>
    /// While true, the health check does not call Stop on a state mismatch.
    /// </summary>
    public bool IsConnecting { get; set; }

    public void ConfigureCallbacks(
        Func<Task> lostVpnConnectionCallback
    )
    {
        _lostVpnConnectionCallback = lostVpnConnectionCallback;
    }

    public VpnConfigureResult Configure(WireGuardVpnConfiguration configuration)
    {
        var result = new VpnConfigureResult();
        _wireGuardManagementServiceConfiguration = configuration;
        // This returns false only on macOS, when the bundled wg binary is missing; that case is
        // reported as ConfigurationProblem.
        var wireguardConfigured = ConfigurePlatformSpecific();
        if (!wireguardConfigured)
        {
            result.VpnErrorEnum = VpnErrorEnum.ConfigurationProblem;
        }

        result.Successful = wireguardConfigured;
        return result;
    }

    public async Task<ConnectVpnResponse> Start(WireGuardVpnConnectionData connectionData)
    {
        // The response starts as failed, so every early return below reports failure, and only the
        // platform branches replace or update it.
        ConnectVpnResponse connectVpnResponse = ConnectVpnResponse.CreateInstance();
        connectVpnResponse.ResponseCommon!.Succeeded = false;

        var localConfigFile = connectionData.ConfigFileName;
        // Names with directory parts are rejected, so the template is always read from the
        // "wireguard" folder and written to the configuration folder. For example, "../x.conf"
        // fails because Path.GetFileName gives "x.conf", which differs from the input.
        if (!IsPlainConfigFileName(localConfigFile))
        {
            _logger.LogError("The WireGuard configuration file name is not a plain file name. Name: " + localConfigFile);
            return connectVpnResponse;
        }

        // Templates are read from a "wireguard" subfolder next to the executing assembly.
        var configFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "wireguard", localConfigFile);
        var localConfigFileWithoutExtension = Path.GetFileNameWithoutExtension(localConfigFile);
        // For example, "office.conf" gives Config "office".
        Config = localConfigFileWithoutExtension;

        (int Code, string Output, string? Error, Exception ExecException) result = (1, null, null, null);

        if (!_fileWrap.Exists(configFile))
        {
            _logger.LogError("The WireGuard configuration file does not exist. Path: " + configFile);
            return connectVpnResponse;
        }

        var configContent = _fileWrap.ReadAllText(configFile);

        // Without the Multiline option, "$" matches only at the end of the text. The pattern
        // therefore catches a key whose "=" is followed by nothing but spaces or newlines up to
        // the end of the file, e.g. a last line "DNS = ".
        var match = Regex.Match(configContent, "(^|\\n)[A-Za-z]+(\\s?)+=(\\s?)+(\\n?)+$");

        if (match.Success)
        {
            // Group 0 is the whole match, so the offending line itself is among the values logged.
            foreach (var group in match.Groups)
            {
                _logger.LogError($"An empty parameter has been detected in the WireGuard configuration file. Parameter: {group}");
            }

            return connectVpnResponse;
        }

        // The C# string "{\\$DNS}" is the regex for the literal placeholder "{$DNS}". Parameter
        // names are compared against that same escaped text because they are later used as regex
        // patterns.
        if (Regex.Match(configContent, "DNS.*=.*{\\$DNS}").Success)
        {
            if(!connectionData.Parameters.Any(x => x.Name.Equals("{\\$DNS}")))
            {
                // Dropping the DNS text when no DNS parameter was sent keeps the
                // leftover-placeholder check below from failing the connection.
                configContent = Regex.Replace(configContent, "DNS.*=.*{\\$DNS}", string.Empty);
                _logger.LogInformation("Removed DNS line in vpn configuration file because the parameters received on vpn connection does not contain DNS one.");
            }
        }

        _logger.LogInformation($"WireGuard overwrite dns servers: {connectionData.OverwriteDnsServer}");

        if (_platformManager.IsWindows())
        {
            // Path.GetTempPath ends with a directory separator, so plain concatenation builds a
            // valid path.
            var tmpConfig = Path.GetTempPath() + localConfigFile;
            // On the early returns below, the using declaration still disposes the writer.
            await using var writer = File.CreateText(tmpConfig);
            
            if (!connectionData.OverwriteDnsServer)
            {
                var wireGuardParameter = connectionData.Parameters.FirstOrDefault(x => x.Name.Equals("{\\$DNS}"));

                if (wireGuardParameter != null)
                {
                    var newDnsSetup = wireGuardParameter.Value.AsSimpleString();
                    _logger.LogDebug("WireGuard dns setup: " + newDnsSetup);

                    // Finding the interface that reaches the server is allowed 30 seconds.
                    var dnsAddresses = (await _networkHelper.GetInterfaceUsedToConnectTo(connectionData.ServerAddress, TimeSpan.FromSeconds(30))).GetIPProperties().DnsAddresses;
                    
                    newDnsSetup = dnsAddresses
                        .Where(dnsAddress => dnsAddress.AddressFamily == AddressFamily.InterNetwork)
                        .Aggregate(newDnsSetup, (current, dnsAddress) => current + "," + dnsAddress);
                    _logger.LogDebug("Complete dns setup: " + newDnsSetup);

                    newDnsSetup = newDnsSetup.Trim(',');
                    // The merged value is written back into the parameter, so the replacement loop
                    // below inserts it into the configuration.
                    wireGuardParameter.Value.From(newDnsSetup);
                }
            }

            foreach (var configurationParameter in connectionData.Parameters)
            {
                // Each name is applied as a regex, so the order of parameters matters when one value
                // contains another placeholder. "$" is doubled to keep values containing "$" literal.
                configContent = Regex.Replace(configContent, configurationParameter.Name, configurationParameter.Value.AsSimpleString().Replace("$", "$$"));
            }
            
            // Any "{$...}" still present means a placeholder had no matching parameter, and Start
            // fails before anything is written or added.
            if (Regex.Match(configContent, "{\\$.*}").Success)
            {
                _logger.LogError("Failed to replace all parameters in the WireGuard configuration file. There are still parameters to replace.");
                return connectVpnResponse;
            }
            
            await writer.WriteAsync(configContent);

            // Closing flushes the writer, so the whole configuration is in the file before the
            // embedded service reads it.
            writer.Close();

            // The response of the embedded Add becomes the method's result; the temporary file is
            // deleted half a second later.
            connectVpnResponse = _wireGuardEmbeddedService!.Add(tmpConfig, true);
            await Task.Delay(500);
            _fileWrap.Delete(tmpConfig);
        }
        else if (_platformManager.IsLinux())
        {
            var outputConfigFile = _configurationFilesPath + localConfigFile;

            // If the directory does not exist, this first write is skipped, but the write after
            // parameter replacement is still attempted.
            if (_directoryWrap.Exists(_configurationFilesPath))
            {
                _fileWrap.WriteAllText(outputConfigFile, configContent);
            }

            if (!connectionData.OverwriteDnsServer)
            {
                var wireGuardParameter = connectionData.Parameters.FirstOrDefault(x => x.Name.Equals("{\\$DNS}"));

                if (wireGuardParameter != null)
                {
                    var newDnsSetup = string.Empty;
                    // Linux appends the local DNS servers after the supplied value. For example,
                    // supplied "A" with local B and C becomes "A,B,C", and with none just "A".
                    newDnsSetup = _dnsManager.GetUsingDnsServers().Aggregate(newDnsSetup, (current, dnsAddress) => current + $"{dnsAddress},").Trim(',');
                    wireGuardParameter.Value.From($"{wireGuardParameter.Value.AsSimpleString()},{newDnsSetup}".Trim(','));
                }
            }

            // Apply parameters
            foreach (var configurationParameter in connectionData.Parameters)
            {
                var name = configurationParameter.Name;

                var localValue = configurationParameter.Value.AsSimpleString();
                
                // Parameters whose name contains "endpoint" have their host resolved to an address
                // before replacement. Only this Linux path does that.
                if(name.Contains("endpoint"))
                {
                    try
                    {
                        // The value must be "host:port". Only the first resolved address is used,
                        // so "host:51820" becomes "<first address>:51820", an IPv6 one in brackets.
                        var split = localValue.Split(':');
                        var host = split[0];
                        var port = split[1];
                        // A value without ":", a failed lookup or an empty result all throw, and
                        // the catch turns each case into a failed Start.
                        var address = Dns.GetHostAddresses(host).First();
                        localValue = (address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString()) + ":" + port;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Error resolving " + name + " with value " + localValue);
                        _logger.LogExceptionAsError(ex);
                        return connectVpnResponse;
                    }
                }

                var escapedValue = localValue.Replace("$", "$$");
                configContent = Regex.Replace(configContent, name, escapedValue);
            }

            _fileWrap.WriteAllText(outputConfigFile, configContent);

            // The checks and the later parsing use the text read back from disk, not the in-memory
            // string.
            var content = _fileWrap.ReadAllText(outputConfigFile);

            if (Regex.Match(content, "{\\$.*}").Success)
            {
                _logger.LogError("Failed to replace all parameters in the WireGuard configuration file. There are still parameters to replace.");
                return connectVpnResponse;
            }

            // Ownership by root and mode 600 limit reading and writing of the file, which holds
            // the private key, to its owner.
            _processExecutor.Execute("chown", $"root {outputConfigFile}", timeout: TimeSpan.FromMilliseconds(3000));
            _processExecutor.Execute("chmod", $"600 {outputConfigFile}", timeout: TimeSpan.FromMilliseconds(3000));

            // Only the first AllowedIPs line is used. If there is none, the value is empty and the
            // list is [""], which never counts as a full tunnel.
            var allowedIpsRegex = Regex.Match(content, @"AllowedIPs\s*=\s*(.+)");
            var allowedIps = allowedIpsRegex.Groups[1].Value.Trim('\r');
            var allowedIpsList = allowedIps.Split(',').ToList();
            if (allowedIpsList.Any(x => x.Contains("0.0.0.0/0")))
            {
                _logger.LogInformation("Configuring fwmark on table");
                _processExecutor.Execute("sysctl", "-q net.ipv4.conf.all.src_valid_mark=1", timeout: TimeSpan.FromSeconds(3));
                _processExecutor.Execute("ip", "rule add not fwmark 1234 table 2468", timeout: TimeSpan.FromSeconds(3));
            }

            // This path is the same outputConfigFile written and checked above.
            connectVpnResponse = _wireGuardEmbeddedService!.Add(_configurationFilesPath + localConfigFile, true);
            await Task.Delay(500);

            // DNS is applied only after the interface is added, using the first DNS line in the
            // final file.
            var dnsRegex = Regex.Match(content, @"DNS\s*=\s*(.+)");
            if (dnsRegex.Success && dnsRegex.Groups.Count > 1)
            {
                var dnsMatch = dnsRegex.Groups[1].Value;
                var dnsList = dnsMatch.Trim('\r').Split(',').ToList();

                var addressMatch = Regex.Match(content, @"Address\s*=\s*(.+)");
                // The interface address and AllowedIPs list are passed only when both lines were
                // found; otherwise only the servers and the interface name are given.
                if (addressMatch.Success && addressMatch.Groups.Count > 1 && allowedIpsRegex.Success && allowedIpsRegex.Groups.Count > 1)
                {
                    var address = addressMatch.Groups[1].Value.Trim('\r');
                    await _dnsManager.SetDnsServers(dnsList, localConfigFileWithoutExtension, address, allowedIpsList);
                }
                else
                {
                    await _dnsManager.SetDnsServers(dnsList, localConfigFileWithoutExtension, null, null);
                }
            }

            _logger.LogInformation("AllowedIPs = " + allowedIps);

            // The default route names the interface Config, so it is added after Add has created
            // that interface.
            if (allowedIpsList.Any(x => x.Contains("0.0.0.0/0")))
            {
                _logger.LogInformation("Configuring default gateway route");
                // The default route is made on the tunnel interface in table 2468; the main table
                // keeps its own, which the tunnel's marked packets take to the server. The
                // suppress_prefixlength 0 rule lets the main table's more specific routes still
                // apply while ignoring its default route.
                _processExecutor.Execute("ip", $"route add default dev {Config} table 2468", timeout: TimeSpan.FromSeconds(3));
                _processExecutor.Execute("ip", "rule add not fwmark 1234 table 2468", timeout: TimeSpan.FromSeconds(3));
                _processExecutor.Execute("ip", "rule add table main suppress_prefixlength 0", timeout: TimeSpan.FromSeconds(3));
            }
        }
        else if (_platformManager.IsMacOs())
        {
            var outputConfigFile = _configurationFilesPath + localConfigFile;
            if (_directoryWrap.Exists(_configurationFilesPath))
            {
                _fileWrap.WriteAllText(outputConfigFile, configContent);
            }

            // On macOS, values replace placeholders as they are, with no endpoint resolution.
            foreach (var configurationParameter in connectionData.Parameters)
            {
                var escapedValue = configurationParameter.Value.AsSimpleString().Replace("$", "$$");

                configContent = Regex.Replace(configContent, configurationParameter.Name, escapedValue);
            }

            _fileWrap.WriteAllText(outputConfigFile, configContent);

            var content = _fileWrap.ReadAllText(outputConfigFile);

            if (Regex.Match(content, "{\\$.*}").Success)
            {
                _logger.LogError("Failed to replace all parameters in the WireGuard configuration file. There are still parameters to replace.");
                return connectVpnResponse;
            }

            _processExecutor.Execute("chown", $"root {outputConfigFile}", timeout: TimeSpan.FromMilliseconds(3000));
            _processExecutor.Execute("chmod", $"600 {outputConfigFile}", timeout: TimeSpan.FromMilliseconds(3000));

            var dnsRegex = Regex.Match(content, @"DNS\s*=\s*(.+)");
            List<string> dnsList = null;
            if (dnsRegex.Success && dnsRegex.Groups.Count > 1)
            {
                var dnsMatch = dnsRegex.Groups[1].Value;
                dnsList = dnsMatch.Trim('\r').Split(',').ToList();
                // The backup is taken before any DNS change, so the failure path below can restore
                // it with RestoreDnsFromBackup.
                _dnsManager.CreateDnsBackupIfNecessary(dnsList);
            }

            IEnumerable<string> newDnsListToSet = null;
            if (dnsList != null)
            {
                _logger.LogInformation("WireGuard dns servers: " + string.Join(';', dnsList));

                string[] existingDnsList = null;
                if (!connectionData.OverwriteDnsServer)
                {
                    existingDnsList = _dnsManager.GetUsingDnsServers();
                    if (existingDnsList != null)
                    {
                        _logger.LogInformation("Local dns servers: " + string.Join(';', existingDnsList));
                        newDnsListToSet = existingDnsList;
                    }
                    else
                    {
                        _logger.LogWarning("Local dns servers: null");
                    }
                }

                if (newDnsListToSet == null)
                {
                    newDnsListToSet = dnsList;
                }
                else
                {
                    newDnsListToSet = dnsList.Concat(newDnsListToSet).Distinct();
                }

                // Joining the split list with commas rebuilds the DNS value exactly as it appears
                // in the file, minus any "\r", so Replace finds it and rewrites it with the merged
                // list.
                if (existingDnsList != null)
                {
                    content = content.Replace(string.Join(',', dnsList), string.Join(',', newDnsListToSet));
                    _fileWrap.WriteAllText(outputConfigFile, content);
                }

                _logger.LogInformation("Dns servers: " + string.Join(';', newDnsListToSet));
            }
            else
            {
                _logger.LogInformation("WireGuard dns servers: null");
            }

            _logger.LogDebug($"WireGuard Start command is: {_executablePath} {_binariesPathOsx}/wg-quick up {outputConfigFile}");
            // The bundled bash runs the bundled wg-quick against the configuration file; success
            // is judged by an exit code of zero.
            result = _processExecutor.Execute(_executablePath, $"{_binariesPathOsx}/wg-quick up {outputConfigFile}", true,
                timeout: TimeSpan.FromMilliseconds(WireGuardConnectTimeoutMs));

            if (_fileWrap.Exists(outputConfigFile + ".bak"))
            {
                _logger.LogInformation("Deleting the vpn configuration file backup created while replacing the parameters");
                _fileWrap.Delete(outputConfigFile + ".bak");
            }

            // System DNS is set only after a successful start, following a one-second pause, and
            // the DNS checker task starts only in that case. On failure the saved DNS settings are
            // restored instead.
            if (result.Code == 0)
            {
                connectVpnResponse.ResponseCommon!.Succeeded = true;
                if (newDnsListToSet != null)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    await _dnsManager.SetDnsServers(newDnsListToSet.ToList(), null, null, null);
                    _dnsManager.StartDnsCheckerTask();
                }
            }
            else
            {
                Config = string.Empty;
                _dnsManager.RestoreDnsFromBackup();
            }
        }

        return connectVpnResponse;
    }

    /// <summary>
    /// With force false the cached state is returned unchanged. Only force true queries the
    /// platform and changes the shared object.
    /// </summary>
    public Task<VpnManagementServiceState> GetState(bool force)
    {
        if (force)
        {
            if (_platformManager.IsMacOs())
            {
                if (_executablePathStatus == null)
                {
                    _vpnManagementServiceState.State = VpnManagementServiceStateEnum.AdapterNotInstalled;
                    return Task.FromResult(_vpnManagementServiceState);
                }

                // On macOS, the wg status tool's text output is parsed; without an "interface:"
                // line the tunnel is treated as down.
                var result = _processExecutor.Execute(_executablePathStatus, string.Empty, timeout: TimeSpan.FromMilliseconds(5000));

                // No output -> not connected
                var matchInterface = Regex.Match(result.Output, "interface:", RegexOptions.IgnoreCase);
                if (!matchInterface.Success)
                {
                    // A tunnel that vanishes while cached as Connected becomes Unknown rather than
                    // Disconnected, so the health check sees a state change.
                    _vpnManagementServiceState.State = _vpnManagementServiceState.State == VpnManagementServiceStateEnum.Connected
                        ? VpnManagementServiceStateEnum.Unknown
                        : VpnManagementServiceStateEnum.Disconnected;
                    return Task.FromResult(_vpnManagementServiceState);
                }

                // Transferred data bytes
                matchInterface = Regex.Match(result.Output, "transfer: .* sent", RegexOptions.IgnoreCase);
                if (matchInterface.Success)
                {
                    // For example, "transfer: 1.2 KiB received, 3.4 KiB sent" gives rx "1.2 KiB"
                    // and tx "3.4 KiB".
                    var transfer = Regex.Replace(matchInterface.Groups[0].ToString(), "transfer: ", "");
                    var rx = Regex.Replace(Regex.Match(transfer, ".* received", RegexOptions.IgnoreCase).Groups[0].Value, " received", "");
                    var tx = Regex.Replace(Regex.Replace(Regex.Match(transfer, ", .* sent", RegexOptions.IgnoreCase).Groups[0].Value, " sent", ""), ", ", "");

                    _vpnManagementServiceState.BytesReceived = rx;
                    _vpnManagementServiceState.BytesSent = tx;
                }

                // No handshake -> not connected
                matchInterface = Regex.Match(result.Output, "latest handshake", RegexOptions.IgnoreCase);
                if (!matchInterface.Success)
                {
                    _vpnManagementServiceState.State = VpnManagementServiceStateEnum.Error;
                    return Task.FromResult(_vpnManagementServiceState);
                }

                // Handshake times
                matchInterface = Regex.Match(result.Output, "latest handshake: [1-2] minute|latest handshake: [0-9]+ second|latest handshake: Now", RegexOptions.IgnoreCase);
                if (matchInterface.Success)
                {
                    _vpnManagementServiceState.State = VpnManagementServiceStateEnum.Connected;
                    return Task.FromResult(_vpnManagementServiceState);
                }

                _vpnManagementServiceState.State = VpnManagementServiceStateEnum.Unknown;
            }
            else
            {
                // On other platforms, the embedded service's interface flag, handshake time and
                // counters replace the text parsing.
                if (!_wireGuardEmbeddedService.ExistInterface)
                {
                    _vpnManagementServiceState.State = _vpnManagementServiceState.State == VpnManagementServiceStateEnum.Connected
                        ? VpnManagementServiceStateEnum.Unknown
                        : VpnManagementServiceStateEnum.Disconnected;
                    return Task.FromResult(_vpnManagementServiceState);
                }

                var currentTime = DateTime.Now.ToUniversalTime();
                var lastHandshakeTime = _wireGuardEmbeddedService.Latest.ToUniversalTime();

                // A handshake within the last 3 minutes counts as Connected. The counters default
                // to "0B" when the service reports nothing.
                if ((currentTime - lastHandshakeTime).TotalMinutes <= 3)
                {
                    _vpnManagementServiceState.State = VpnManagementServiceStateEnum.Connected;
                    _vpnManagementServiceState.BytesReceived = "0B";
                    _vpnManagementServiceState.BytesSent = "0B";

                    if (!string.IsNullOrEmpty(_wireGuardEmbeddedService.Rx))
                    {
                        _vpnManagementServiceState.BytesReceived = _wireGuardEmbeddedService.Rx;
                    }

                    if (!string.IsNullOrEmpty(_wireGuardEmbeddedService.Tx))
                    {
                        _vpnManagementServiceState.BytesSent = _wireGuardEmbeddedService.Tx;
                    }

                    return Task.FromResult(_vpnManagementServiceState);
                }

                // An interface that exists but has a handshake older than 3 minutes is reported as
                // Error.
                _vpnManagementServiceState.State = VpnManagementServiceStateEnum.Error;
                return Task.FromResult(_vpnManagementServiceState);
            }

            return Task.FromResult(_vpnManagementServiceState);
        }

        return Task.FromResult(_vpnManagementServiceState);
    }

    public void StartVpnConnectivityHealthCheck(CancellationToken cancellationToken)
    {
        // The loop runs in the background; its own handlers catch its exceptions.
        Task.Run(async () => await VpnConnectivityHealthCheckTask(cancellationToken), cancellationToken);
    }

    private static bool IsPlainConfigFileName(string fileName)
    {
        // A valid name is non-empty, has no directory part, is neither "." nor "..", and contains
        // no invalid file-name characters.
        return !string.IsNullOrEmpty(fileName)
               && fileName == Path.GetFileName(fileName)
               && fileName != "."
               && fileName != ".."
               && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    private bool ConfigurePlatformSpecific()
    {
        if (_platformManager.IsWindows())
        {
            // Windows gets only executable paths. Its configuration is written to the temp folder,
            // so no configuration directory is set.
            _executablePath = Environment.ExpandEnvironmentVariables(_wireGuardManagementServiceConfiguration.WindowsExecutablePath);
            _executablePathStatus = Environment.ExpandEnvironmentVariables(_wireGuardManagementServiceConfiguration.WindowsExecutablePathStatus);
        }

        if (_platformManager.IsLinux())
        {
            _executablePath = Environment.ExpandEnvironmentVariables(_wireGuardManagementServiceConfiguration.LinuxExecutablePath);
            _executablePathStatus = Environment.ExpandEnvironmentVariables(_wireGuardManagementServiceConfiguration.LinuxExecutablePathStatus);
            _configurationFilesPath = "/etc/wireguard/";

            // Only UnauthorizedAccessException is handled here; any other exception from creating
            // the directory propagates out of Configure.
            if (!Directory.Exists(_configurationFilesPath))
            {
                try
                {
                    Directory.CreateDirectory(_configurationFilesPath);
                }
                catch (UnauthorizedAccessException)
                {
                    _logger.LogWarning("Cannot create directory for VPN configuration files");
                }
            }

        }
        else if (_platformManager.IsMacOs())
        {
            var fileLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var directoryName = "wireguardlibs";
            _binariesPathOsx = Path.Combine(fileLocation, directoryName);
            _logger.LogDebug("Loading wg binaries on path: " + _binariesPathOsx);
            _executablePath = Environment.ExpandEnvironmentVariables(Path.Combine(_binariesPathOsx, "bash"));

            _executablePathStatus = Environment.ExpandEnvironmentVariables(Path.Combine(_binariesPathOsx, "wg"));
            _configurationFilesPath = "/usr/local/etc/wireguard/";

            if (!Directory.Exists(_configurationFilesPath))
            {
                try
                {
                    Directory.CreateDirectory(_configurationFilesPath);
                }
                catch (UnauthorizedAccessException)
                {
                    _logger.LogWarning("Cannot create directory for VPN configuration files");
                }
            }

            // This is the only check that can make configuration fail.
            if (!_fileWrap.Exists(_executablePathStatus))
            {
                return false;
            }
        }

        _logger.LogInformation("Successfully configured wg");
        return true;
    }

    /// <summary>
    /// Closes the tunnel through the embedded service or with "wg-quick down" on
    /// "&lt;iface&gt;.conf". The shared state becomes Disconnected on success and Error on failure,
    /// and the method returns whether it succeeded.
    /// </summary>
    private bool CloseInterface(string iface)
    {
        (int Code, string Output, string? Error, Exception ExecException) result = (0, null, null, null);
        if (!_platformManager.IsMacOs())
        {
            // The service's success flag is mapped to exit code 0 or -1, so both platforms share
            // the code check below.
            if (_wireGuardEmbeddedService!.Stop(iface, true).ResponseCommon!.Succeeded)
            {
                result.Code = 0;
            }
            else
            {
                result.Code = -1;
            }
        }
        else
        {
            var configurationFilePath = Path.Combine(_configurationFilesPath, iface + ".conf");
            result = _processExecutor.Execute(_executablePath, $"{_binariesPathOsx}/wg-quick down {configurationFilePath}",
                timeout: TimeSpan.FromMilliseconds(5000));
        }

        if (result.Code == 0)
        {
            _vpnManagementServiceState.State = VpnManagementServiceStateEnum.Disconnected;
        }
        else
        {
            _vpnManagementServiceState.State = VpnManagementServiceStateEnum.Error;
        }

        return result.Code == 0;
    }

    private async Task VpnConnectivityHealthCheckTask(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The interval comes from the stored configuration, so Configure must have run
                // before this loop starts.
                await Task.Delay(TimeSpan.FromSeconds(_wireGuardManagementServiceConfiguration.VpnConnectivityHealthCheckIntervalInSeconds), cancellationToken);

                // The cached value is captured before GetState(true) changes the shared object;
                // read afterwards, it would always equal the new state.
                var localVpnState = _vpnManagementServiceState.State;
                var vpnState = await GetState(true);

                // Any change between the cached and the live state triggers a Stop, unless a
                // connection attempt is in progress.
                if (localVpnState != vpnState.State && !IsConnecting)
                {
                    _logger.LogInformation($"VPN local status is {localVpnState} and the actual VPN status is {vpnState.State}");
                    if (!Stop())
                    {
                        _logger.LogWarning("Failed to stop WireGuard interface");
                    }
                }
                else
                {
                    if(localVpnState == VpnManagementServiceStateEnum.Connected && vpnState.State == VpnManagementServiceStateEnum.Connected)
                    {
                        if(!string.IsNullOrEmpty(Endpoint))
                        {
                            var attempts = 3;
                            // Three ping attempts are made, and the tunnel is stopped only if all
                            // of them fail.
                            if (await PingHelper.PingEndpointAsync(Endpoint, attempts))
                            {
                                _logger.LogInformation($"Ping to {Endpoint} was successful.");
                            }
                            else
                            {
                                _logger.LogWarning($"Ping to {Endpoint} failed after {attempts} attempts.");
                                if (!Stop())
                                {
                                    _logger.LogWarning("Failed to stop WireGuard interface");
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (TaskCanceledException)
        {
            _logger.LogWarning("Vpn health task cancelled.");
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            // A failed check ends only this run of the loop; the monitoring goes on in a new one.
            StartVpnConnectivityHealthCheck(cancellationToken);
        }
    }
}
