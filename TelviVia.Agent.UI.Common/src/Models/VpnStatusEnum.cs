/*
 * Lists VPN connection states; Disconnected is the default value, zero.
 */
namespace TelviVia.Agent.UI.Common.Models;

public enum VpnStatusEnum
{
    Disconnected,
    Connected,
    Error,
    Authenticating,
    Connecting,
    Disconnecting,
    Canceling
}
