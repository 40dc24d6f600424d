using TelviVia.Agent.Grpc.Service;
using System;

namespace TelviVia.Agent.Vpn.WireGuard
{
    /// <summary>
    /// Service layer enveloping embeded wireguard
    /// </summary>
    public interface IWireGuardEmbeddedService
    {
        /// <summary>
        /// Latest is a point in time, while Rx and Tx are traffic counters exposed as strings, not
        /// numbers.
        /// </summary>
        DateTime Latest { get; }
        string Rx { get; }
        string Tx { get; }
        /// <summary>
        /// Reports whether the tunnel interface currently exists.
        /// </summary>
        bool ExistInterface { get; }

        // Add profile without running
        ConnectVpnResponse Add(string configFile, bool ephemeral);
        
        // Run profile routines
        ConnectVpnResponse Run(string configFile);
        
        // Stop profile routines
        ConnectVpnResponse Stop(string configFile, bool ephemeral);
    }
}
