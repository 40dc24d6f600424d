/*
 * Extends the base connection data with named WireGuard parameters, a server address and a
 * DNS-overwrite flag.
 */
using System.Collections.Generic;
using System.Security;

namespace TelviVia.Agent.Vpn.WireGuard;

public class WireGuardVpnConnectionData : VpnConnectionDataBase
{     
   public List<WireGuardVpnConnectionParameter> Parameters { get; set; }
   public bool OverwriteDnsServer { get; set; }
   public string ServerAddress { get; set; }
}
