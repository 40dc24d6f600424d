/*
 * Pairs an optional name with an optional value held as a SecureString.
 */
using System.Security;

namespace TelviVia.Agent.Vpn.WireGuard;

public class WireGuardVpnConnectionParameter
{
   public string? Name { get; set; }
   public SecureString? Value { get; set; }
}
