namespace TelviVia.Agent.Vpn.Windows.Tunnel;

using System.Runtime.InteropServices;

/// <summary>
/// tunnel.dll ships beside the executable on Windows. Its WireGuardTunnelService takes the path of
/// the configuration file (UTF-16); the tunnel is named after the file.
/// </summary>
public class TunnelServiceWrapper : ITunnelServiceWrapper
{
    [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool WireGuardTunnelService([MarshalAs(UnmanagedType.LPWStr)] string configFile);

    public bool Run(string configFile) => WireGuardTunnelService(configFile);
}
