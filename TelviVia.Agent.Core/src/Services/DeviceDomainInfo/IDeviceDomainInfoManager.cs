/*
 * Declares one asynchronous Parse method whose awaited result is a DeviceState.
 */
namespace TelviVia.Agent.Core.Services.DeviceDomainInfo
{
    public interface IDeviceDomainInfoManager
    {
        Task<DeviceState> Parse();
    }
}
