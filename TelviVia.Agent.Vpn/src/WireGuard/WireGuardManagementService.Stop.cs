namespace TelviVia.Agent.Vpn.WireGuard;

using Grpc.Service;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

public partial class WireGuardManagementService
{
    /// <summary>
    /// Closes the interface Start opened (Config) and undoes what Start set up around it. With no
    /// interface opened yet there is nothing to close, and the state is Disconnected.
    /// </summary>
    public bool Stop()
    {
        if (string.IsNullOrEmpty(Config))
        {
            _vpnManagementServiceState.State = VpnManagementServiceStateEnum.Disconnected;
            return true;
        }

        _logger.LogInformation("Closing WireGuard interface " + Config);
        var closed = CloseInterface(Config);

        if (_platformManager.IsLinux())
        {
            // Start writes the filled-in configuration here under the name of the template.
            var outputConfigFile = _configurationFilesPath + Config + ".conf";
            if (_fileWrap.Exists(outputConfigFile))
            {
                // The full-tunnel rules are added only for AllowedIPs 0.0.0.0/0; Start adds the
                // fwmark rule twice. The table 2468 default route left with the interface.
                if (Regex.Match(_fileWrap.ReadAllText(outputConfigFile), @"AllowedIPs\s*=.*0\.0\.0\.0/0").Success)
                {
                    _processExecutor.Execute("ip", "rule del not fwmark 1234 table 2468", timeout: TimeSpan.FromSeconds(3));
                    _processExecutor.Execute("ip", "rule del not fwmark 1234 table 2468", timeout: TimeSpan.FromSeconds(3));
                    _processExecutor.Execute("ip", "rule del table main suppress_prefixlength 0", timeout: TimeSpan.FromSeconds(3));
                }

                _fileWrap.Delete(outputConfigFile);
            }
        }
        else if (_platformManager.IsMacOs())
        {
            // Start on macOS backs up the DNS setup and starts the DNS checker.
            _dnsManager.StopDnsCheckerTask();
            _dnsManager.RestoreDnsFromBackup();
        }

        if (closed)
        {
            Config = string.Empty;
        }

        return closed;
    }
}
