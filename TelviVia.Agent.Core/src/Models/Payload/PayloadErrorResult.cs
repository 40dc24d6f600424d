/*
 * An upload result that adds RESULT and MESSAGE strings to PayloadUploadResult's own members.
 */
using Newtonsoft.Json;
using TelviVia.Agent.Core.Services.NetworkScanner;

namespace TelviVia.Agent.Core.Models.Payload
{
	public class PayloadErrorResult : PayloadUploadResult
	{
		#region Json members
		[JsonProperty("RESULT")]
		public string Result { get; set; }

		[JsonProperty("MESSAGE")]
		public string Message { get; set; }
		#endregion
	}
}
