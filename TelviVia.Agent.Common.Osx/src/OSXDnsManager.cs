/*
 * Manages DNS servers on macOS by running networksetup and scutil, keeping JSON backup files in
 * the directory of the executing assembly. SetDnsServers reads each network service's current DNS
 * and sets every service to the given servers. If a backup exists, it also records in a second
 * file the servers it added beyond that backup, then applies the result. SaveCurrentDnsSetup
 * writes the pre-change configuration to the backup after removing addresses known as WireGuard
 * ones (kept in the key-value store) or listed in the second file. RestoreDns strips the backup
 * the same way, reapplies it with retries until a read-back matches, then deletes it.
 */
using Newtonsoft.Json;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.DnsManager;
using TelviVia.Agent.Core.Services.PlatformManager;
using SystemWrapper.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;
using static System.TimeSpan;

namespace TelviVia.Agent.Common.Osx;

public class OSXDnsManager : DnsManagerBase
{
    /// <summary>
    /// Stops overlapping RestoreDns runs; it is set before the method's first await and cleared on
    /// every exit after that.
    /// </summary>
    private bool _restoringDnsConfig;
    private readonly ILogger<OSXDnsManager> _logger;
    /// <summary>
    /// Timeout passed to each scutil and networksetup process run.
    /// </summary>
    private readonly TimeSpan _processExecutorTimeout = FromSeconds(10);
    private readonly IProcessExecutor _processExecutor;
    private readonly IFileWrap _fileWrap;
    /// <summary>
    /// Key-value store entry holding every WireGuard DNS address recorded so far, joined with the
    /// separator below; this class only ever adds to it.
    /// </summary>
    private const string UsedWireGuardDnsServersKey = "UsedWireGuardDnsServers";
    private const string UsedWireGuardDnsServersSplitKey = ";";
    private const string LastConfiguredDnsBackupFileName = "LastConfiguredDns.backup";
    /// <summary>
    /// Holds, per network service, the servers SetDnsServers added on top of the backup, so later
    /// saves and restores can strip them out. Stays null when the assembly directory is null.
    /// </summary>
    protected string LastConfiguredDnsBackupFilePath;
    private readonly IKvStore _kvStore;
    private const int CheckRestoredDnsTimeoutInMilliseconds = 300;
    private const int BeforeRestoreDnsSleepInMilliseconds = 1000;
    /// <summary>
    /// With the loop in RestoreDns this gives up to 26 apply attempts, each followed by a 300 ms
    /// wait.
    /// </summary>
    private const int MaxRestoredDnsAttempts = 25;

    public OSXDnsManager(ILogger<OSXDnsManager> logger,
                        IProcessExecutor processExecutor,
                        IFileWrap fileWrap,
                        IPlatformManager platformManager,
                        IKvStore kvStore)
                        : base(logger, fileWrap, platformManager)
    {
        _logger = logger;
        _processExecutor = processExecutor;
        _fileWrap = fileWrap;
        _kvStore = kvStore;

        // Both backup files live next to the executing assembly; if the directory is null, neither
        // path is combined.
        DnsBackupFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (DnsBackupFilePath != null)
        {
            LastConfiguredDnsBackupFilePath = Path.Combine(DnsBackupFilePath, LastConfiguredDnsBackupFileName);
            DnsBackupFilePath = Path.Combine(DnsBackupFilePath, DnsBackupFileName);
        }
        _logger.LogInformation("Dns backup path: " + DnsBackupFilePath);
        _logger.LogInformation("Last configured dns backup path: " + LastConfiguredDnsBackupFilePath);
    }

    public override async Task<bool> SetDnsServers(List<string> serversList, string? interfaceName = null, string? address = null,
        List<string>? allowedIps = null)
    {
        try
        {
            DnsValuesToBeSet = serversList;
            var lastSetup = GetCurrentDnsSetup();
            var dnsBackup = GetDnsBackup();
            // Every service's list is replaced, not merged, with the same given list.
            lastSetup.SetDnsServers(serversList);
            // Without a backup, no last-configured file is written and any older one stays.
            if (dnsBackup != null)
            {
                var lastDnsBackupRemoved = dnsBackup.Clone();
                var lastSetupRemoved = lastSetup.Clone();
                lastSetupRemoved.RemoveDnsServers(lastDnsBackupRemoved);
                SaveLastConfiguredDnsSetup(lastSetupRemoved);
            }
            
            // The result is SetDnsSetup's, which reports failure only when an exception is thrown.
            return SetDnsSetup(lastSetup);
        }
        catch (Exception e)
        {
            _logger.LogException(e);
            return false;
        }
    }

    public override string[] GetUsingDnsServers()
    {
        try
        {
            // Reads the resolver view from scutil --dns; null is returned on any stderr text, no
            // matches, or an exception.
            var result = _processExecutor.Execute("scutil", "--dns", true, _processExecutorTimeout);
            if (result.Error != string.Empty)
            {
                return null;
            }
            var ipRegex = @"nameserver\[\d+\]\s:\s(?<dns>([0-9]{1,3}\.?){4})";
            var matches = Regex.Matches(result.Output, ipRegex, RegexOptions.IgnoreCase);
            if (matches.Count > 0)
            {
                var currentDnsServers = new string[matches.Count];
                for (var i = 0; i < matches.Count; i++)
                {
                    currentDnsServers[i] = matches[i].Groups["dns"].Value;
                }
                // Distinct drops repeats across resolvers while keeping first-seen order.
                return currentDnsServers.Distinct().ToArray();
            }
        }
        catch (Exception e)
        {
            _logger.LogException(e);
        }
        return null;
    }

    private List<string> GetWireGuardDnsServers(List<string>? wireGuardServersList = null)
    {
        var allListed = new List<string>();
        try
        {
            var sourceDnsListString = _kvStore.Get(UsedWireGuardDnsServersKey);
            if (sourceDnsListString != null)
            {
                allListed.AddRange(((string)sourceDnsListString).Split(UsedWireGuardDnsServersSplitKey).ToList());
            }

            if (wireGuardServersList != null)
            {
                allListed.AddRange(wireGuardServersList);
                allListed = allListed.Distinct().ToList();
                var dnsListString = string.Join(UsedWireGuardDnsServersSplitKey, allListed);
                _kvStore.AddOrUpdate(UsedWireGuardDnsServersKey, dnsListString, (key, oldValue) => dnsListString);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
        }

        return allListed;
    }

    private void SaveLastConfiguredDnsSetup(OsxDnsSetup lastConfiguredSetup)
    {
        try
        {
            // TypeNameHandling.Auto matches the settings used when reading this file back.
            _fileWrap.WriteAllText(
                LastConfiguredDnsBackupFilePath,
                JsonConvert.SerializeObject(lastConfiguredSetup, new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    Formatting = Formatting.Indented
                })
            );
            _logger.LogInformation("Last configured dns backup created correctly: " + lastConfiguredSetup);
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
        }
    }

    /// <summary>
    /// Returns null when the file is missing, holds invalid JSON (the file is then deleted so it is
    /// not reread), or reading throws.
    /// </summary>
    private OsxDnsSetup GetLastConfiguredDnsSetup()
    {
        try
        {
            if (_fileWrap.Exists(LastConfiguredDnsBackupFilePath))
            {
                var fileText = _fileWrap.ReadAllText(LastConfiguredDnsBackupFilePath);
                if (fileText.IsValidJson())
                {
                    var osxDnsSetup = JsonConvert.DeserializeObject<OsxDnsSetup>(fileText,
                        new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.Auto,
                        })!;
                    _logger.LogInformation("Last configured dns backup read successfully.");
                    return osxDnsSetup;
                }
                else
                {
                    _logger.LogWarning("Last configured dns backup with invalid json content.");
                    _fileWrap.Delete(LastConfiguredDnsBackupFilePath);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
        }
        return null;
    }

    protected override void SaveCurrentDnsSetup(List<string>? wireGuardServersList = null)
    {
        // Recording the passed WireGuard servers first means the checks below already see them.
        var activeConfiguredWireGuardServersList = GetWireGuardDnsServers(wireGuardServersList);

        try
        {
            var currentDnsSetup = GetCurrentDnsSetup();
            // Null means reading threw; the existing backup file is then left unchanged.
            if (currentDnsSetup == null)
            {
                _logger.LogError("Can not read dns configuration");
                return;
            }
            var lastConfiguredNetworkDns = GetLastConfiguredDnsSetup();
            // When a WireGuard address is already applied, the servers this class added earlier
            // are removed per service first, so they do not end up in the backup.
            if (currentDnsSetup.ContainsAnyDns(activeConfiguredWireGuardServersList) && lastConfiguredNetworkDns != null)
            {
                _logger.LogWarning($"Current configuration has a WireGuard dns configured. Removing last configuration: {lastConfiguredNetworkDns}");
                currentDnsSetup.RemoveDnsServers(lastConfiguredNetworkDns);
            }

            // If any WireGuard address still remains, every list is cleared; the backup then
            // restores each service as "Empty".
            if (currentDnsSetup.ContainsAnyDns(activeConfiguredWireGuardServersList))
            {
                _logger.LogWarning("Current configuration has a WireGuard dns configured. Removing all dns.");
                currentDnsSetup.ClearDnsList();
            }
            
            // Overwrites any earlier backup.
            _fileWrap.WriteAllText(
                DnsBackupFilePath,
                JsonConvert.SerializeObject(currentDnsSetup, new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    Formatting = Formatting.Indented
                })
            );
            _logger.LogInformation("Dns backup created correctly: " + currentDnsSetup);
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
        }
    }

    protected override async Task<bool> RestoreDns()
    {
        try
        {
            // A restore already in progress makes this call return false at once.
            if (_restoringDnsConfig)
            {
                return false;
            }

            // The flag is set before the delay, so a second call made during the delay is turned
            // away by the check above.
            _restoringDnsConfig = true;
            await Task.Delay(FromMilliseconds(BeforeRestoreDnsSleepInMilliseconds));

            var wgDnsServers = GetWireGuardDnsServers();
            var dnsBackup = GetDnsBackup();
            // With no backup, the live configuration is used only if it holds a WireGuard address;
            // otherwise there is nothing to undo.
            if (dnsBackup == null)
            {
                _logger.LogWarning("No dns backup exists.");
                var currentDnsSetup = GetCurrentDnsSetup();
                if (!currentDnsSetup.ContainsAnyDns(wgDnsServers))
                {
                    _restoringDnsConfig = false;
                    return false;
                }

                dnsBackup = currentDnsSetup;
            }

            var lastConfiguredNetworkDns = GetLastConfiguredDnsSetup();
            
            // Same stripping as SaveCurrentDnsSetup, applied to the setup about to be restored.
            if (dnsBackup.ContainsAnyDns(wgDnsServers) && lastConfiguredNetworkDns!=null)
            {
                _logger.LogWarning($"Current configuration has a WireGuard dns configured. Removing last configuration: {lastConfiguredNetworkDns}");
                dnsBackup.RemoveDnsServers(lastConfiguredNetworkDns);
            }

            if (dnsBackup.ContainsAnyDns(wgDnsServers))
            {
                _logger.LogWarning("Current configuration has a WireGuard dns configured. Removing all dns.");
                dnsBackup.ClearDnsList();
            }
            
            // counter starts at 1 and the post-increment test allows attempts for counter 1
            // through 26.
            var counter = 1;
            bool success;
            do
            {
                _logger.LogInformation($"Attempt {counter} to configure dns: {dnsBackup}");
                // The return value is ignored; success is judged only by reading the configuration
                // back.
                SetDnsSetup(dnsBackup);
                await Task.Delay(FromMilliseconds(CheckRestoredDnsTimeoutInMilliseconds));
                // Matches with OsxDnsSetup.Equals, which compares only services present in both
                // and is order-sensitive per list.
                success = GetCurrentDnsSetup().Equals(dnsBackup);
                if (success)
                {
                    break;
                }
            } while (counter++ <= MaxRestoredDnsAttempts);

            if (success)
            {
                _logger.LogInformation($"Dns configured to: {dnsBackup}");
                // The backup is deleted only after a confirmed restore, so a failed run leaves it
                // for the next call.
                _fileWrap.Delete(DnsBackupFilePath);
                _restoringDnsConfig = false;
                return true;
            }
            
            _logger.LogInformation("Dns could not be configured.");
            _restoringDnsConfig = false;
            return false;
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
            _restoringDnsConfig = false;
            return false;
        }
    }

    private bool SetDnsSetup(OsxDnsSetup osxDnsSetup)
    {
        try
        {
            foreach (var network in osxDnsSetup.Networks)
            {
                var args = "-setdnsservers " + QuoteArgument(network.Name) + " " + network.GetDnsConfigString();
                _processExecutor.Execute("networksetup", args, true, _processExecutorTimeout);
            }

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
            return false;
        }
    }

    /// <summary>
    /// Same read, validate and delete-on-invalid flow as GetLastConfiguredDnsSetup, but for the
    /// main backup.
    /// </summary>
    private OsxDnsSetup GetDnsBackup()
    {
        try
        {
            if (_fileWrap.Exists(DnsBackupFilePath))
            {
                var fileText = _fileWrap.ReadAllText(DnsBackupFilePath);
                if (fileText.IsValidJson())
                {
                    var osxDnsSetup = JsonConvert.DeserializeObject<OsxDnsSetup>(fileText,
                        new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.Auto,
                        })!;
                    _logger.LogInformation("Dns backup read successfully.");
                    return osxDnsSetup;
                }
                else
                {
                    _logger.LogWarning("Dns backup with invalid json content.");
                    _fileWrap.Delete(DnsBackupFilePath);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
        }
        return null;
    }

    private OsxDnsSetup? GetCurrentDnsSetup()
    {
        try
        {
            var osxDnsSetup = new OsxDnsSetup();
            var networksResult = _processExecutor.Execute("networksetup", "-listallnetworkservices", true, _processExecutorTimeout);
            // If listing services fails, an empty setup with no networks is returned rather than
            // null.
            if (networksResult.Error == string.Empty)
            {
                var networksList = networksResult.Output.Split(Environment.NewLine).ToList();
                // The first output line is treated as a header and dropped when there is more than
                // one line.
                if (networksList.Count > 1)
                {
                    networksList.RemoveAt(0);
                }
                foreach (var networkName in networksList)
                {
                    var networkDns = new OsxNetworkDns { Name = networkName };

                    var dnsResult = _processExecutor.Execute("networksetup", "-getdnsservers " + QuoteArgument(networkName), true, _processExecutorTimeout);
                    if (dnsResult.Error == string.Empty)
                    {
                        var dnsList = dnsResult.Output.Split(Environment.NewLine).ToList();
                        // A first line starting with "There" or containing "recognized" is treated
                        // as a message, not servers, so the service keeps an empty list.
                        if (dnsList.Count > 0 && !dnsList.First().StartsWith("There") && !dnsList.First().Contains("recognized"))
                        {
                            foreach (var dns in dnsList)
                            {
                                networkDns.DnsConfig.Add(dns);
                            }
                        }
                    }

                    osxDnsSetup.Networks.Add(networkDns);
                }
            }

            return osxDnsSetup;
        }
        catch (Exception e)
        {
            _logger.LogError(e.ToString());
        }
        return null;
    }

    /// <summary>
    /// Wraps a value in double quotes for a process argument string. Backslashes before a quote and
    /// at the end are doubled: a"b becomes "a\"b", x\ becomes "x\\", and null becomes "".
    /// </summary>
    internal static string QuoteArgument(string value)
    {
        var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
        escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// Per-service DNS lists; this is the shape serialized into both backup files.
    /// </summary>
    private class OsxDnsSetup
    {
        public List<OsxNetworkDns> Networks { get; } = new();

        public override string ToString()
        {
            return Networks.Aggregate("", (current, network) => current + network + " | ");
        }

        /// <summary>
        /// Services without a same-named match in value are skipped, so a setup with no services
        /// equals any other.
        /// </summary>
        public bool Equals(OsxDnsSetup value)
        {
            foreach (var network in Networks)
            {
                var valueNetwork = value.Networks.FirstOrDefault(x => network.Name.Equals(x.Name));
                if (valueNetwork != null && !network.Equals(valueNetwork))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Assigns the same list instance to every service, so an in-place change to one (such as
        /// ClearDnsList) affects all of them and the caller's list.
        /// </summary>
        public void SetDnsServers(List<string> serverList)
        {
            foreach (var network in Networks)
            {
                network.DnsConfig = serverList;
            }
        }

        public void RemoveDnsServers(ICollection<string> serverList)
        {
            foreach (var network in Networks)
            {
                // Except also removes duplicate entries from the remaining list.
                network.DnsConfig = network.DnsConfig.Except(serverList).ToList();
            }
        }

        /// <summary>
        /// Pairs services by exact name; services absent from the other setup are left unchanged.
        /// </summary>
        public void RemoveDnsServers(OsxDnsSetup osxDnsSetup)
        {
            foreach (var osxDnsSetupNetwork in Networks)
            {
                var existing = osxDnsSetup.Networks.FirstOrDefault(x => x.Name == osxDnsSetupNetwork.Name);
                if (existing != null)
                {
                    osxDnsSetupNetwork.DnsConfig = osxDnsSetupNetwork.DnsConfig.Except(existing.DnsConfig).ToList();
                }
            }
        }

        public bool ContainsAnyDns(ICollection<string> serverList)
        {
            // Uses exact, case-sensitive string comparison.
            return Networks.Any(network => network.DnsConfig.Any(dns => serverList.Any(x => x == dns)));
        }

        public void ClearDnsList()
        {
            foreach (var network in Networks)
            {
                // Clears in place, unlike the Remove methods, which assign new lists.
                network.DnsConfig.Clear();
            }
        }
    }

    private class OsxNetworkDns
    {
        public string Name { get; set; }
        public List<string> DnsConfig { get; set; } = new();
        public override string ToString()
        {
            return "Network=" + Name + " ; DnsConfig=" + String.Join(' ', DnsConfig.ToArray());
        }
        public string GetDnsConfigString()
        {
            // networksetup treats "Empty" as the instruction to clear a service's DNS servers.
            if (DnsConfig.Count == 0)
            {
                return "Empty";
            }

            // Each server is quoted separately and joined with single spaces.
            return DnsConfig.Aggregate("", (current, dns)=> current + QuoteArgument(dns) + " ").Trim(' ');
        }

        public bool Equals(OsxNetworkDns value)
        {
            if (!Name.Equals(value.Name))
            {
                return false;
            }
            if (DnsConfig.Count != value.DnsConfig.Count)
            {
                return false;
            }
            // Compares by position, so [a, b] and [b, a] are not equal.
            return !DnsConfig.Where((_, i) => !DnsConfig.ElementAt(i).Equals(value.DnsConfig.ElementAt(i))).Any();
        }
    }
}
