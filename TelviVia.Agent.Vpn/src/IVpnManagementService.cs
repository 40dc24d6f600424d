using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Grpc.Service;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelviVia.Agent.Vpn
{
    /// <summary>
    /// VPN management layer which communicates with the service's VPN service
    /// </summary>
    public interface IVpnManagementService<TVpnConfiguration, TVpnConnectionDataBase>
        where TVpnConfiguration : VpnConfigurationBase
        where TVpnConnectionDataBase : VpnConnectionDataBase
    {
        /// <summary>
        /// Configuration of VpnManagementService
        /// </summary>
        void ConfigureCallbacks(
            Func<Task> lostVpnConnectionCallback
        );

        /// <summary>
        /// Configuration of VPN
        /// </summary>
        VpnConfigureResult Configure(TVpnConfiguration configuration);

        /// <summary>
        /// Create VPN endpoint and start VPN connection
        /// </summary>
        /// <param name="connectionData">Data required for vpn set-up</param>
        Task<ConnectVpnResponse> Start(TVpnConnectionDataBase connectionData);

        /// <summary>
        /// Returns a success flag instead of a response object, unlike Start, so callers learn
        /// nothing beyond whether the stop went through.
        /// </summary>
        bool Stop();

        /// <summary>
        /// When force is true the caller asks for fresh state rather than any value the
        /// implementation may hold from before.
        /// </summary>
        Task<VpnManagementServiceState> GetState(bool force);

        /// <summary>
        /// Keep connected to VPN endpoint on set intervals.
        /// This routine will keep checking vpn connection since vpn connection may lost while instance is booting up.
        /// This will escape by vpn server's request to create connection.
        /// </summary>
        void StartVpnConnectivityHealthCheck(CancellationToken cancellationToken);

        /// <summary>
        /// Config, Endpoint and IsConnecting are settable by callers, so the implementation cannot
        /// assume it is the only writer of its connection state.
        /// </summary>
        string Config { get; set; }
        string Endpoint { get; set; }
        bool IsConnecting { get; set; }
    }
}
