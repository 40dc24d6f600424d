/*
 * Reports whether applying a VPN configuration succeeded, with an error code.
 */
using TelviVia.Agent.Grpc.Service;

namespace TelviVia.Agent.Vpn
{
    public class VpnConfigureResult
    {
        public bool Successful { get; set; }
        public VpnErrorEnum VpnErrorEnum { get; set; }
    }
}
