/*
 * Whether to skip the start-up trigger, plus the triggers for each payload type.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
	public class SchedulerConfiguration
	{
        public bool PreventOnStartUpTrigger { get; set; }
		public SchedulerTriggers SchedulerTriggers { get; set; }
		
	}
}
