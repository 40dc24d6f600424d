/*
 * Separate trigger settings for the light payload and the full payload.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
	public class SchedulerTriggers
	{
		public SchedulerTrigger LightPayload { get; set; }
		public SchedulerTrigger FullPayload { get; set; }
	}
}
