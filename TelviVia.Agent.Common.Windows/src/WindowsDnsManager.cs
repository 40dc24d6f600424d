/*
 * Windows implementation of the DNS manager that changes nothing: setting servers always reports
 * false, reading the servers in use returns null, saving the current setup does nothing and
 * restoring reports success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Services.DnsManager;
using TelviVia.Agent.Core.Services.PlatformManager;
using SystemWrapper.IO;

namespace TelviVia.Agent.Common.Windows;

public class WindowsDnsManager : DnsManagerBase
{

    public WindowsDnsManager(
        ILogger<DnsManagerBase> logger,
        IFileWrap fileWrap,
        IPlatformManager platformManager
    ) : base(logger, fileWrap, platformManager)
    {
    }

    public override async Task<bool> SetDnsServers(List<string> serversList, string interfaceName = null,
        string address = null , List<string> allowedIps = null)
    {
        // Reports failure without touching any adapter, whatever list is passed.
        return await Task.FromResult(false);
    }

    public override string[] GetUsingDnsServers()
    {
        return null;
    }

    protected override void SaveCurrentDnsSetup(List<string> wireGuardServersList = null)
    {
    }

    protected override Task<bool> RestoreDns()
    {
        return Task.FromResult(true);
    }
}
