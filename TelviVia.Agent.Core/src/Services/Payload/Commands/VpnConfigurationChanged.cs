/*
 * VPN configuration change with changed and existing config file names; its type has no
 * initializer, so subclasses or senders set it.
 */
using System.Collections.Generic;

namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class VpnConfigurationChanged : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; }
        public List<string> ChangedVpnConfigFileNames { get; set; }
        public List<string> ExistingVpnConfigFileNames { get; set; }
    }
}
