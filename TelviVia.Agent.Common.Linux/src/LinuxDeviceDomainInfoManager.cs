/*
 * Reports no device domain information on Linux: Parse always completes at once with a null
 * DeviceState.
 */
using TelviVia.Agent.Core.Services.DeviceDomainInfo;
using System.Threading.Tasks;

namespace TelviVia.Agent.Common.Linux
{
    public class LinuxDeviceDomainInfoManager : IDeviceDomainInfoManager
    {
        public Task<DeviceState> Parse()
        {
            return Task.FromResult<DeviceState>(null);
        }
    }
}
