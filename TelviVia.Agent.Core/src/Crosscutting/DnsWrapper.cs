/*
 * Puts DNS lookups behind IDnsWrapper; DnsWrapper passes each call straight to
 * Dns.GetHostAddressesAsync and adds nothing.
 */
using System.Net;

namespace TelviVia.Agent.Core.Crosscutting
{
    public interface IDnsWrapper
    {
        Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress);
    }

    public class DnsWrapper : IDnsWrapper
    {
        public Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress) =>
            Dns.GetHostAddressesAsync(hostNameOrAddress);
    }
}
