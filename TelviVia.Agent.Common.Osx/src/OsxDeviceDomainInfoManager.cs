/*
 * Reports no device domain state on macOS; Parse always yields null.
 */
using TelviVia.Agent.Core.Services.DeviceDomainInfo;

namespace TelviVia.Agent.Common.Osx;

public class OsxDeviceDomainInfoManager : IDeviceDomainInfoManager
{
    public Task<DeviceState> Parse()
    {
        return Task.FromResult<DeviceState>(null);
    }
}
