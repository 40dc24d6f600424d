/*
 * Whether a local proxy is enabled or forced, its IP and port, and its exceptions as one string.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
    public class LocalProxyConfiguration
    {
        public bool LocalProxyEnabled { get; set; }
        public bool LocalProxyForce { get; set; }
        public string LocalProxyIp { get; set; }
        public int LocalProxyPort { get; set; }
        public string LocalProxyExceptions { get; set; }
    }
}
