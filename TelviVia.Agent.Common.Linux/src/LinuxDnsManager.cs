/*
 * Applies DNS servers and allowed-IP routes to one network interface through nmcli, and reads back
 * the DNS servers nmcli reports. SetDnsServers first checks the interface name, then asks nmcli
 * for its version. When NmcliNeedsRestart returns true, it restarts NetworkManager with systemctl
 * and polls `nmcli device show` until the interface stops answering with exit code 8. Failures in
 * that restart phase are only logged, so the DNS and route changes are still attempted afterwards.
 * Every value placed into an nmcli argument string first goes through IsSafeNmcliArgument, and
 * values that fail are skipped. All commands run through the shared IProcessExecutor with one
 * 10-second timeout.
 */
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.DnsManager;
using TelviVia.Agent.Core.Services.PlatformManager;
using SystemWrapper.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TelviVia.Agent.Common.Linux
{
    public class LinuxDnsManager : DnsManagerBase
    {
        /// <summary>
        /// The same logger instance is handed to the base class; this copy is used for the trace
        /// line written after each command.
        /// </summary>
        private readonly ILogger<DnsManagerBase> _logger;
        private readonly IProcessExecutor _processExecutor;
        /// <summary>
        /// One timeout shared by every process call, including the systemctl restart and each poll.
        /// </summary>
        private readonly TimeSpan _processExecutorTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Captures the text after each IP4.DNS[n]: label in `nmcli dev show` output;
        /// GetUsingDnsServers applies it case-insensitively.
        /// </summary>
        private const string nmcliDnsRegexPattern = @"IP4.DNS\[\d+\]:\s+(.*)";
        /// <summary>
        /// Takes two dot-separated digit runs as major and minor, e.g. "1.42".
        /// </summary>
        private const string nmcliVersionRegexPattern = @"(\d+)\.(\d+)";
        /// <summary>
        /// Whole-string match: only word characters, '.', ':', '/', '@', '%' and '-' are accepted,
        /// so spaces and quotes never pass into the quoted nmcli arguments built from these values.
        /// </summary>
        private static readonly Regex nmcliSafeArgumentRegex = new Regex(@"^[\w.:/@%\-]+$");
        /// <summary>
        /// Upper bound on `nmcli device show` polls after a restart; with the 500 ms delay before
        /// each poll, the wait is at most about 10 seconds plus command time.
        /// </summary>
        private const int nmcliRestartMaxChecks = 20;

        public LinuxDnsManager(ILogger<DnsManagerBase> logger, IProcessExecutor processExecutor, IFileWrap fileWrap, IPlatformManager platformManager) : 
            base(logger, fileWrap, platformManager)
        {
            _logger = logger;
            _processExecutor = processExecutor;
        }

        /// <summary>
        /// Null and empty strings fail, because the pattern needs at least one character.
        /// </summary>
        private static bool IsSafeNmcliArgument(string value)
        {
            return value != null && nmcliSafeArgumentRegex.IsMatch(value);
        }

        /// <summary>
        /// Returns true only when `nmcli -v` exits with 0 and its output holds exactly one
        /// digits.digits match with major &gt;= 1 and minor &gt; 36. For example, "version 1.42.4"
        /// gives the single match "1.42", because the trailing ".4" has no leading digit left, so 1
        /// and 42 give true; 1.36 gives false. Any failure to run or parse returns false, so no
        /// restart happens.
        /// </summary>
        private bool NmcliNeedsRestart()
        {
            //
            // nmcli version newer than 1.36 needs to restart NetworkManager
            //
            var nmcliVersionResult = _processExecutor.Execute("nmcli", "-v", true, _processExecutorTimeout);

            _logger.LogTrace($"command=(nmcli) parameters=(-v) scod=({nmcliVersionResult.Code}) sout=({nmcliVersionResult.Output}) serr=({nmcliVersionResult.Error})");

            if (nmcliVersionResult.Code == 0)
            {
                var versionMatches = Regex.Matches(nmcliVersionResult.Output, nmcliVersionRegexPattern);

                // Groups.Count is the whole match plus the two captures.
                if (versionMatches.Count == 1 && versionMatches[0].Groups.Count == 3)
                {
                    var versionMajor = versionMatches[0].Groups[1].Value;
                    var versionMinor = versionMatches[0].Groups[2].Value;

                    if(int.TryParse(versionMajor, out int major))
                    {
                        if (int.TryParse(versionMinor, out int minor))
                        {
                            if (major >= 1 && minor > 36)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Appends each server with "+ipv4.dns", so entries already on the device are kept. It
        /// relies on SetDnsServers having checked interfaceName. A null list throws on enumeration,
        /// and the caller turns that into false. Each nmcli exit code is only logged.
        /// </summary>
        private void SetDns(List<string> serversList, string interfaceName)
        {
            foreach (var dnsServer in serversList)
            {
                if (!IsSafeNmcliArgument(dnsServer))
                {
                    _logger.LogWarning("Skipping invalid DNS server value");
                    continue;
                }

                var param = $"device modify {interfaceName} +ipv4.dns \"{dnsServer}\"";

                var nmcliDnsResult = _processExecutor.Execute("nmcli", param, true, _processExecutorTimeout);

                _logger.LogTrace($"command=(nmcli) parameters=({param}) scod=({nmcliDnsResult.Code}) sout=({nmcliDnsResult.Output}) serr=({nmcliDnsResult.Error})");
            }
        }

        /// <summary>
        /// Adds one route per allowed IP, passing the entry, then address, then 0, and uses
        /// "+ipv4.routes" to append. Nothing runs when the list is null or empty, or when address
        /// is empty or fails the argument check; single entries that fail are skipped.
        /// </summary>
        private void SetAllowedIps(List<string> allowedIps, string interfaceName, string address)
        {
            if (allowedIps != null && allowedIps.Count > 0 && !string.IsNullOrEmpty(address) && IsSafeNmcliArgument(address))
            {
                foreach (var allowedIp in allowedIps)
                {
                    if (!IsSafeNmcliArgument(allowedIp))
                    {
                        _logger.LogWarning("Skipping invalid allowed IP value");
                        continue;
                    }

                    var param = $"device modify {interfaceName} +ipv4.routes \"{allowedIp} {address} 0\"";

                    var nmcliAllowedIpResult = _processExecutor.Execute("nmcli", param, true, _processExecutorTimeout);

                    _logger.LogTrace($"command=(nmcli) parameters=({param}) scod=({nmcliAllowedIpResult.Code}) sout=({nmcliAllowedIpResult.Output}) serr=({nmcliAllowedIpResult.Error})");
                }
            }
        }

        /// <summary>
        /// The outcome is only logged; SetDnsServers continues whether the restart worked or not.
        /// </summary>
        private void RestartNetworkManager()
        {
            var nmcliRestartResult = _processExecutor.Execute("systemctl", "restart NetworkManager", true, _processExecutorTimeout);
            _logger.LogTrace($"command=(systemctl) parameters=(restart NetworkManager) scod=({nmcliRestartResult.Code}) sout=({nmcliRestartResult.Output}) serr=({nmcliRestartResult.Error})");
            if (nmcliRestartResult.Code == 0)
            {
                _logger.LogInformation("Successfully restarted NetworkManager service");
            }
            else
            {
                _logger.LogWarning("A problem occurred while restarting NetworkManager service");
            }
        }

        /// <summary>
        /// Returns false without running anything when interfaceName is null, empty or fails the
        /// argument check. Otherwise it returns true whenever SetDns and SetAllowedIps finish
        /// without throwing, even if single nmcli calls exited with an error.
        /// </summary>
        public override async Task<bool> SetDnsServers(List<string> serversList, string interfaceName = null, string address = null, List<string> allowedIps = null)
        {
            if (string.IsNullOrEmpty(interfaceName) || !IsSafeNmcliArgument(interfaceName))
            {
                return false;
            }

            try
            {
                //
                // check nmcli version and restart NetworkManager if needed
                //
                if(NmcliNeedsRestart())
                {
                    RestartNetworkManager();

                    (int Code, string Output, string? Error, Exception ExecException) nmcliShowResult;
                    // Counts polls; the pre-increment in the loop condition ends the loop after
                    // the 20th poll.
                    var nmcliShowChecks = 0;
                    // Repeats only while device show returns exit code 8; any other code, success
                    // or failure, ends the wait at once.
                    do
                    {
                        // The delay comes before each poll, so the first check runs 500 ms after
                        // the restart command returns.
                        await Task.Delay(TimeSpan.FromMilliseconds(500));

                        var param = $"device show {interfaceName}";

                        nmcliShowResult = _processExecutor.Execute("nmcli", param, true, _processExecutorTimeout);
                        _logger.LogTrace($"command=(nmcli) parameters=({param}) scod=({nmcliShowResult.Code}) sout=({nmcliShowResult.Output}) serr=({nmcliShowResult.Error})");

                    } while (nmcliShowResult.Code == 8 && ++nmcliShowChecks < nmcliRestartMaxChecks);
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed so the DNS and route changes below are still attempted.
                _logger.LogException(e);
            }
            //
            // Set dns servers
            //
            try
            {
                SetDns(serversList, interfaceName);

                SetAllowedIps(allowedIps, interfaceName, address);

                return true;

            }
            catch(Exception e)
            {
                _logger.LogException(e);
                return false;
            }
        }

        private const string nmcliDevShowParameters = "dev show";
        public override string[] GetUsingDnsServers()
        {
            var nmcliDnsResult = _processExecutor.Execute("nmcli", nmcliDevShowParameters, true, _processExecutorTimeout);

            _logger.LogTrace($"command=(nmcli) parameters=({nmcliDevShowParameters}) scod=({nmcliDnsResult.Code}) sout=({nmcliDnsResult.Output}) serr=({nmcliDnsResult.Error})");

            if (nmcliDnsResult.Error != string.Empty)
            {
                return null;
            }

            var dnsMatches = Regex.Matches(nmcliDnsResult.Output, nmcliDnsRegexPattern, RegexOptions.IgnoreCase);

            if (dnsMatches.Count > 0)
            {
                string[] currentDnsServers = new string[dnsMatches.Count];
                for (int i = 0; i < dnsMatches.Count; i++)
                {
                    currentDnsServers[i] = dnsMatches[i].Groups[1].Value;
                }

                return currentDnsServers.Distinct().ToArray();
            }

            return null;
        }

        protected override void SaveCurrentDnsSetup(List<string> wireGuardServersList = null)
        {

        }

        protected override Task<bool> RestoreDns()
        {
            return Task.FromResult(true);
        }

    }
}
