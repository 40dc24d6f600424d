namespace TelviVia.Agent.Vpn.Windows.Tunnel;

/// <summary>
/// The WireGuard tunnel library (tunnel.dll) that runs a tunnel inside a Windows service.
/// </summary>
public interface ITunnelServiceWrapper
{
    /// <summary>
    /// Runs the tunnel described by the configuration file as the current service; returns when
    /// the service stops.
    /// </summary>
    bool Run(string configFile);
}
