/*
 * Extends the base profile with optional Username, Password and Otp held as SecureStrings, plus an
 * AutoConnect flag.
 */
using System.Security;

namespace TelviVia.Agent.Vpn.WireGuard;

public class WireGuardVpnConnectionProfile : VpnConnectionProfileBase
{
   public SecureString? Username { get; set; }
   public SecureString? Password { get; set; }
   public SecureString? Otp { get; set; }
   public bool AutoConnect { get; set; }
}
