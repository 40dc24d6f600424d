/*
 * Log bundle for upload: agent id, time stamp and action as strings, plus two string lists, one
 * under DAEMON and one under TASKBAR.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TelviVia.Agent.Core.Models.Payload
{
	public class PayloadLogs
	{
		#region Json members
		[JsonProperty("UID")]
		public string Uid { get; set; }

		[JsonProperty("TIMESTAMP")]
		public string Timestamp { get; set; }

		[JsonProperty("ACTION")]
		public string Action { get; set; }

		[JsonProperty("DAEMON")]
		public List<string> Daemon { get; set; }

		[JsonProperty("TASKBAR")]
		public List<string> Taskbar { get; set; }

		#endregion
	}
}
