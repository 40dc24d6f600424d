/*
 * Base class for a VPN connection profile: a flow kind and a configuration file name.
 */
using TelviVia.Agent.Grpc.Service;

namespace TelviVia.Agent.Vpn
{
    public abstract class VpnConnectionProfileBase
    {
        public VpnFlowEnum VpnFlowEnum { get; set; }
        public string ConfigFileName { get; set; }
    }
}
