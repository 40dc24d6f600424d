/*
 * Base class for VPN connection data that names a configuration file.
 */
namespace TelviVia.Agent.Vpn
{
    public abstract class VpnConnectionDataBase
    {
        public string ConfigFileName { get; set; }
    }
}
