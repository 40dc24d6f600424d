/*
 * Specializes the generic VPN service contract to WireGuard configuration and adds a call to
 * cancel auto-connect.
 */
using TelviVia.Agent.Core;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Vpn.WireGuard
{
    public interface IWireGuardVpnService : IVpnService<WireGuardVpnConfiguration, VpnConnectionProfileBase, VpnConfigurationChanged>, INotificationAwareService
    {
        void CancelAutoConnect();
    }
}
