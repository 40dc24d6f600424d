/*
 * Path of the root cron file and the command that applies crontab changes on Linux.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
    public class CrontabUpdateConfiguration
    {
        public string LinuxRootCronFilePath { get; set; }
        public string LinuxCronTabUpdateCommand { get; set; }
    }
}
