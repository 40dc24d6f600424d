/*
 * Notification tagged LogSettingsReceived with debug switches, NLog levels and log size and
 * archive count limits, each given separately for the daemon and the taskbar where the fields are
 * split.
 */
using NLog;

namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class LogSettingsReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } = ServiceNotificationEnum.LogSettingsReceived;
        public bool DaemonDebugModeEnabled { get; set; }
        public bool TaskbarDebugModeEnabled { get; set; }
        public LogLevel DaemonLogLevel { get; set; }
        public LogLevel TaskBarLogLevel { get; set; }
        public long MaxLogSize { get; set; }
        public int MaxArchiveFiles { get; set; }
    }
}
