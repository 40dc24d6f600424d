/*
 * One trigger, given as a cron expression and an interval in seconds.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
    public class SchedulerTrigger
    {
        public string Cron { get; set; }
        public int IntervalInSeconds { get; set; }
    }
}
