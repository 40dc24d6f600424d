namespace TelviVia.Agent.Vpn.Linux;

using Grpc.Service;
using Linux.Tunnel;
using Microsoft.Extensions.Logging;
using System.Text;
using WireGuard;

/// <summary>
/// Brings up a WireGuard interface from a wg-quick style file, named after the file
/// ("/etc/wireguard/office.conf" gives "office"). The wg keys go to the interface as they are;
/// Address, MTU, link up and the AllowedIPs routes are done here; DNS and the default route are
/// left to the management service.
/// </summary>
public class LinuxWireGuardEmbeddedService : IWireGuardEmbeddedService
{
    // The management service's full-tunnel rule "not fwmark 1234 table 2468" sends what does not
    // carry this mark into the tunnel, so the tunnel's own packets must carry it.
    private const int FwMark = 1234;
    private const int DefaultMtu = 1420;

    // wg-quick keys of [Interface] that wg does not take.
    private static readonly string[] WgQuickKeys = { "Address", "DNS", "MTU", "Table", "PreUp", "PostUp", "PreDown", "PostDown", "SaveConfig" };

    private readonly ILogger<LinuxWireGuardEmbeddedService> _logger;
    private readonly ILinuxWireGuardLibWrapper _libWrapper;
    private string _interfaceName;

    public LinuxWireGuardEmbeddedService(ILogger<LinuxWireGuardEmbeddedService> logger, ILinuxWireGuardLibWrapper libWrapper)
    {
        _logger = logger;
        _libWrapper = libWrapper;
    }

    public DateTime Latest => _interfaceName == null ? DateTime.MinValue : _libWrapper.GetDevice(_interfaceName).LatestHandshake;

    public string Rx => _interfaceName == null ? null : WireGuardTransfer.ToText(_libWrapper.GetDevice(_interfaceName).Rx);

    public string Tx => _interfaceName == null ? null : WireGuardTransfer.ToText(_libWrapper.GetDevice(_interfaceName).Tx);

    public bool ExistInterface => _interfaceName != null && _libWrapper.ExistDevice(_interfaceName);

    /// <summary>
    /// The interface lives until Stop; ephemeral makes no difference here.
    /// </summary>
    public ConnectVpnResponse Add(string configFile, bool ephemeral)
    {
        var response = ConnectVpnResponse.CreateInstance();
        response.ResponseCommon.Succeeded = false;
        var name = InterfaceName(configFile);
        _interfaceName = name;

        var addresses = new List<string>();
        var allowedIps = new List<string>();
        var mtu = DefaultMtu;
        var wgConfig = new StringBuilder();
        var inInterface = false;
        foreach (var rawLine in File.ReadAllLines(configFile))
        {
            var line = rawLine.Split('#')[0].Trim();
            if (line.StartsWith('['))
            {
                inInterface = line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase);
                wgConfig.AppendLine(line);
                if (inInterface)
                {
                    wgConfig.AppendLine($"FwMark = {FwMark}");
                }

                continue;
            }

            var keyValue = line.Split('=', 2);
            if (keyValue.Length < 2)
            {
                continue;
            }

            var key = keyValue[0].Trim();
            var values = keyValue[1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (inInterface && WgQuickKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                if (key.Equals("Address", StringComparison.OrdinalIgnoreCase))
                {
                    addresses.AddRange(values);
                }
                else if (key.Equals("MTU", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(keyValue[1].Trim(), out mtu);
                }

                continue;
            }

            if (key.Equals("AllowedIPs", StringComparison.OrdinalIgnoreCase))
            {
                allowedIps.AddRange(values);
            }

            wgConfig.AppendLine(line);
        }

        // An interface left by an earlier run would keep wireguard-go from creating it again.
        if (_libWrapper.ExistDevice(name))
        {
            _libWrapper.DeleteDevice(name);
        }

        if (!_libWrapper.AddDevice(name))
        {
            response.ErrorMessage = "Cannot create the WireGuard interface " + name;
            return response;
        }

        // wg reads its configuration from a file; it holds the private key, so it is only
        // readable by this user and removed at once.
        var wgConfigFile = Path.GetTempFileName();
        bool configured;
        try
        {
            File.SetUnixFileMode(wgConfigFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.WriteAllText(wgConfigFile, wgConfig.ToString());
            configured = _libWrapper.SetDevice(name, wgConfigFile);
        }
        finally
        {
            File.Delete(wgConfigFile);
        }

        // Default routes (prefix 0) are the management service's business (table 2468).
        configured = configured
                     && addresses.All(address => _libWrapper.AddAddress(name, address))
                     && _libWrapper.SetUp(name, mtu > 0 ? mtu : DefaultMtu)
                     && allowedIps.Where(cidr => !cidr.EndsWith("/0")).All(cidr => _libWrapper.AddRoute(name, cidr));

        if (!configured)
        {
            _libWrapper.DeleteDevice(name);
            response.ErrorMessage = "Cannot configure the WireGuard interface " + name;
            return response;
        }

        _logger.LogInformation($"WireGuard interface {name} is up");
        response.Interface = name;
        response.ResponseCommon.Succeeded = true;
        return response;
    }

    /// <summary>
    /// Tunnel services are a Windows matter.
    /// </summary>
    public ConnectVpnResponse Run(string configFile)
    {
        var response = ConnectVpnResponse.CreateInstance();
        response.ResponseCommon.Succeeded = false;
        response.ErrorMessage = "WireGuard tunnel services run only on Windows";
        return response;
    }

    /// <summary>
    /// Takes the configuration file or the interface name; an interface that is already gone
    /// counts as stopped.
    /// </summary>
    public ConnectVpnResponse Stop(string configFile, bool ephemeral)
    {
        var response = ConnectVpnResponse.CreateInstance();
        var name = InterfaceName(configFile);
        if (_libWrapper.ExistDevice(name))
        {
            _libWrapper.DeleteDevice(name);
        }

        response.ResponseCommon.Succeeded = !_libWrapper.ExistDevice(name);
        return response;
    }

    private static string InterfaceName(string configFileOrInterface)
    {
        var name = Path.GetFileName(configFileOrInterface);
        return name.EndsWith(".conf", StringComparison.OrdinalIgnoreCase) ? name[..^".conf".Length] : name;
    }
}
