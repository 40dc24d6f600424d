/*
 * Finds, within a timeout, which network interface is used to reach a host or address, returning
 * either the interface or its name. It also reads a MAC address as raw bytes for a server IP and
 * looks up an interface by its IP address.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Services
{
    public interface INetworkHelper
    {
        Task<NetworkInterface> GetInterfaceUsedToConnectTo(string hostnameOrAddress, TimeSpan timeout);
        Task<string> GetNameForInterfaceUsedToConnectTo(string hostnameOrAddress, TimeSpan timeout);
        Task<byte[]> GetMacAddress(TimeSpan timeout, string serverIp);
        NetworkInterface GetInterfaceFromIp(string interfaceIpAddress);
    }
}
