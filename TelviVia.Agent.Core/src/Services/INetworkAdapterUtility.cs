/*
 * Renews the network adapter with the given interface name and returns a bool result.
 */
namespace TelviVia.Agent.Core.Services
{
    public interface INetworkAdapterUtility
    {
        bool RenewAdapter(string interfaceName);
    }
}
