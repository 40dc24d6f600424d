/*
 * Holds a string-keyed collection of local proxy setups, starting empty rather than null.
 */
using System.Collections.Generic;

namespace TelviVia.Agent.Core.Services.LocalProxy
{
    public class LocalProxyBackup
    {
        public Dictionary<string, ILocalProxySetup> ProxyBackups { get; set; }

        public LocalProxyBackup()
        {
            ProxyBackups = new Dictionary<string, ILocalProxySetup>();
        }
    }
}
