/*
 * Extends the base profile with an optional Username and SessionId held as SecureStrings, an
 * optional Server and a name/value parameter list.
 */
using System.Collections.Generic;
using System.Security;
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Vpn.WireGuard;

public class WireGuardVpnSamlConnectionProfile : VpnConnectionProfileBase
{
   public SecureString? Username { get; set; }
   public SecureString? SessionId { get; set; }
   public List<WireGuardVpnConnectionParameter>? Parameters { get; set; }

   public Server? Server { get; set; }
}
