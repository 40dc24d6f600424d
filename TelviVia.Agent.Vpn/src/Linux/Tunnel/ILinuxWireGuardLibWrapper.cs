namespace TelviVia.Agent.Vpn.Linux.Tunnel;

/// <summary>
/// One call per change to a userspace WireGuard interface, made with the WireGuard tools
/// (wireguard-go, wg) and ip. The name is the interface name.
/// </summary>
public interface ILinuxWireGuardLibWrapper
{
    bool AddDevice(string name);

    /// <summary>
    /// Applies a configuration in wg's own format (no wg-quick keys) to the interface.
    /// </summary>
    bool SetDevice(string name, string wgConfigFile);

    bool AddAddress(string name, string address);

    bool SetUp(string name, int mtu);

    bool AddRoute(string name, string cidr);

    bool DeleteDevice(string name);

    bool ExistDevice(string name);

    /// <summary>
    /// Latest handshake of any peer (DateTime.MinValue when none) and the bytes received and sent
    /// over all peers.
    /// </summary>
    (DateTime LatestHandshake, long Rx, long Tx) GetDevice(string name);
}
