/*
 * Client-side VPN service contract, generic over configuration, connection profile and
 * configuration-change types, and extending INotificationAwareService. Callers register callbacks,
 * apply a configuration, connect with a profile, read or refresh state and disconnect. Connection
 * details such as credentials, addresses and farm id are exposed as settable properties.
 */
using TelviVia.Agent.Core;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.Payload.Commands;
using TelviVia.Agent.Grpc.Service;
using TelviVia.Agent.Vpn.WireGuard;
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;

namespace TelviVia.Agent.Vpn
{
    /// <summary>
    /// Service layer for communicating with aws routine and vpn routine
    /// This service layer is for CLIENT connection
    /// </summary>
    public interface IVpnService<TVpnConfiguration, TVpnConnectionProfile, TVpnConfigurationChanged> : INotificationAwareService
        where TVpnConfiguration : VpnConfigurationBase
        where TVpnConnectionProfile : VpnConnectionProfileBase
        where TVpnConfigurationChanged : VpnConfigurationChanged
    {
        bool VpnEnabled { get; set; }
        /// <summary>
        /// Username and session id are held as SecureString rather than as plain strings.
        /// </summary>
        SecureString Username { get; set; }
        SecureString SessionId { get; set; }
        string Ip { get; set; }
        string Mac { get; set; }
        string FarmId { get; set; }
        string LastTelrevoServer { get; set; }
        bool TryingToConnect { get; set; }

        /// <summary>
        /// The first callback receives the typed configuration change, the second takes no
        /// arguments and the third receives a string.
        /// </summary>
        void ConfigureCallbacks(
            Action<TVpnConfigurationChanged> vpnConfigurationChangedCallback,
            Action wireGuardVpnAuthenticationPerformedCallback,
            Action<string> wireGuardVpnServerChosenCallback
        );

        VpnConfigureResult Configure(TVpnConfiguration configuration);

        Task<ConnectVpnResponse> ConnectAsync(TVpnConnectionProfile connectionProfile);

        /// <summary>
        /// Every parameter has a default, so a call with no arguments neither forces a refresh nor
        /// forces a disconnect.
        /// </summary>
        Task<VpnManagementServiceState> GetStateAsync(bool forceRefresh = false, bool forceDisconnect = false, string disconnectReason = "");

        string[] GetVpnConfigurations();

        Task<DisconnectVpnResponse> Disconnect(bool asyncWait = false);

        string GetFarmId(string configFileName);

        List<WireGuardVpnConnectionParameter> GetConnectionParameters(IDictionary<string, Newtonsoft.Json.Linq.JToken> parameters);
    }
}
