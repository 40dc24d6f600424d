/*
 * Settings for sending data to the ingestion server: the address and endpoint, secure mode, proxy
 * URL and credentials, a tag, retry counts and intervals for failed payloads and network
 * resolution, connection and send timeouts, and the endpoints for terms of use and install
 * confirmation.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Configuration.Models
{
	public class IngestionConfiguration
    {

        /// <summary>
        /// Newtonsoft serializes this property under the JSON name IP rather than Ip.
        /// </summary>
        [JsonProperty(PropertyName = "IP")]
		public string Ip { get; set; }
		public string Endpoint { get; set; }
        public bool SecureMode { get; set; }
        public string ProxyUrl { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public string TelrevoTag { get; set; }
        public int RetryIntervalSecondsTimeout { get; set; }
        public bool PreventSendGatherInfo { get; set; }
        public int MaximumFailedPayloadRetries { get; set; }
        public int RetryNetworkResolutionSecondsTimeout { get; set; }
        public int MaximumNetworkResolutionRetries { get; set; }
        public int ClientConnectionTimeoutInSeconds { get; set; }
        public int PayloadSendTimeoutInSeconds { get; set; }
        public bool RetryPayloadOnOverloadedServerAfterCooldown { get; set; }
        public string TermsOfUseApiEndpoint { get; set; }
        public string ConfirmAgentInstalledEndpoint { get; set; }
    }
}
