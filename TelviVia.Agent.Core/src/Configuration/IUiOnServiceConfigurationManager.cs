/*
 * Adds the app settings path and applying a configuration from a service notification to the base
 * contract.
 */
using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Core.Configuration
{
    public interface IUiOnServiceConfigurationManager : IBaseConfigurationManager
    {
        string GetAppSettingsPath();
        bool SetConfiguration(IServiceNotification configurationReceived);
    }
}
