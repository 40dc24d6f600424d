/*
 * Adds writes to the base configuration contract: single values, the full and light payload cron
 * schedules, and a configuration from a service notification; HasUpdated is a settable flag.
 */
using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Core.Configuration
{
    public interface IServiceConfigurationManager : IBaseConfigurationManager
    {
        bool HasUpdated { get; set; }
        void SetValue<TEntity>(string key, TEntity value);
        void SetFullCrontabSchedulerConfiguration(string fullPayloadCronStr);
        void SetLightCrontabSchedulerConfiguration(string lightPayloadCronStr);
        bool SetConfiguration(IServiceNotification configurationReceived);
    }
}
