namespace TelviVia.Agent.Vpn.Linux.Tunnel;

using Core.Executor;
using Microsoft.Extensions.Logging;

/// <summary>
/// The kernel WireGuard module is not needed: wireguard-go provides the interface in userspace
/// (it runs in the background until the interface is deleted), wg configures it and reads it back,
/// ip gives it addresses and routes.
/// </summary>
public class LinuxWireGuardLibWrapper : ILinuxWireGuardLibWrapper
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);
    private readonly ILogger<LinuxWireGuardLibWrapper> _logger;
    private readonly IProcessExecutor _processExecutor;

    public LinuxWireGuardLibWrapper(ILogger<LinuxWireGuardLibWrapper> logger, IProcessExecutor processExecutor)
    {
        _logger = logger;
        _processExecutor = processExecutor;
    }

    public bool AddDevice(string name) => Run("wireguard-go", name);

    public bool SetDevice(string name, string wgConfigFile) => Run("wg", $"setconf {name} {wgConfigFile}");

    public bool AddAddress(string name, string address) => Run("ip", $"address add {address} dev {name}");

    public bool SetUp(string name, int mtu) => Run("ip", $"link set mtu {mtu} up dev {name}");

    // "replace" also covers a route the kernel already made for the interface's own subnet.
    public bool AddRoute(string name, string cidr) => Run("ip", $"route replace {cidr} dev {name}");

    public bool DeleteDevice(string name) => Run("ip", $"link delete dev {name}");

    public bool ExistDevice(string name) => Directory.Exists(Path.Combine("/sys/class/net", name));

    public (DateTime LatestHandshake, long Rx, long Tx) GetDevice(string name)
    {
        var latest = 0L;
        var rx = 0L;
        var tx = 0L;
        var result = _processExecutor.Execute("wg", $"show {name} dump", timeout: CommandTimeout);
        if (result.Code == 0 && result.Output != null)
        {
            // The first line is the interface; each peer line is: public-key, preshared-key,
            // endpoint, allowed-ips, latest-handshake (epoch seconds, 0 = never), rx, tx, keepalive.
            foreach (var line in result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                var fields = line.Split('\t');
                if (fields.Length >= 7)
                {
                    latest = Math.Max(latest, long.Parse(fields[4]));
                    rx += long.Parse(fields[5]);
                    tx += long.Parse(fields[6]);
                }
            }
        }
        else
        {
            _logger.LogWarning($"Cannot read WireGuard interface {name}: {result.Error}");
        }

        return (latest == 0 ? DateTime.MinValue : DateTimeOffset.FromUnixTimeSeconds(latest).UtcDateTime, rx, tx);
    }

    private bool Run(string command, string arguments)
    {
        var result = _processExecutor.Execute(command, arguments, timeout: CommandTimeout);
        if (result.Code != 0)
        {
            _logger.LogError($"Command failed: {command} {arguments} ({result.Code}): {result.Error}{result.ExecException?.Message}");
        }

        return result.Code == 0;
    }
}
