/*
 * Wraps NLog so callers can check the debug level and reload the logging configuration through an
 * interface.
 */
using NLog;

namespace TelviVia.Agent.Core.Services.Log
{
    public class LogManagerWrapper : ILogManagerWrapper
    {
        public bool IsDebugEnabled()
        {
            return LogManager.GetLogger("*").IsDebugEnabled;
        }
        public void ReloadConfiguration()
        {
            LogManager.Configuration = LogManager.Configuration.Reload();
            // Applies the reloaded rules to loggers that already exist, which would otherwise keep
            // their old levels.
            NLog.LogManager.ReconfigExistingLoggers();
        }
    }
}
