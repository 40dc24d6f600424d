/*
 * Declares reloading the logging configuration and checking whether debug logging is enabled.
 */
namespace TelviVia.Agent.Core.Services.Log
{
    public interface ILogManagerWrapper
    {
        void ReloadConfiguration();
        bool IsDebugEnabled();
    }
}
