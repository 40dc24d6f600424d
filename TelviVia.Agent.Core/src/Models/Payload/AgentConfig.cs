/*
 * Agent settings exchanged as JSON, each property bound by JsonProperty to an upper-case,
 * underscore-separated key. Intervals, mode switches, logging, proxy and profile values are
 * strings, so the exact text from the JSON is kept and any parsing happens in the reader. Event
 * flags, retry counts, timeouts and network renewal values are nullable. A key missing from the
 * JSON therefore leaves null rather than false or 0, letting a consumer tell an unset value from a
 * real one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TelviVia.Agent.Core.Models.OsQuery;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class AgentConfig
    {
        /// <summary>
        /// The interval values are strings, and this type fixes no unit or format, so readers must
        /// parse them and cope with text that is not a number.
        /// </summary>
        [JsonProperty("INTERVAL")]
        public string Interval { get; set; }

        [JsonProperty("FULL_INTERVAL")]
        public string FullInterval { get; set; }

        [JsonProperty("START_MODE_INTERVAL")]
        public string StartModeInterval { get; set; }

        [JsonProperty("IGNORE_SC_STATUS_INTERVAL")]
        public string IgnoreScStatusInterval { get; set; }

        [JsonProperty("INTERVAL_BETWEEN_USER_SESSION_EVENTS")]
        public string IntervalBetweenUserSessionEvents { get; set; }

        /// <summary>
        /// These are kept as strings rather than bools, so whatever text the JSON carried is stored
        /// unchanged.
        /// </summary>
        [JsonProperty("DISCOVERY")]
        public string Discovery { get; set; }

        [JsonProperty("DEBUG")]
        public string Debug { get; set; }

        [JsonProperty("LOG_LEVEL")]
        public string LogLevel { get; set; }

        /// <summary>
        /// These three property names follow their keys' run-together spelling instead of splitting
        /// words like the other properties.
        /// </summary>
        [JsonProperty("SENDLOGSTOSERVER")]
        public string Sendlogstoserver { get; set; }

        [JsonProperty("MAXLOGSIZE")]
        public string Maxlogsize { get; set; }

        [JsonProperty("MAXCOMPRESSEDLOGS")]
        public string Maxcompressedlogs { get; set; }

        [JsonProperty("SECURE_MODE")]
        public string SecureMode { get; set; }

        /// <summary>
        /// The proxy credentials are plain string properties, so serializing this object writes the
        /// password into the output with everything else.
        /// </summary>
        [JsonProperty("PROXY_URL")]
        public string ProxyUrl { get; set; }

        [JsonProperty("PROXY_USERNAME")]
        public string ProxyUsername { get; set; }

        [JsonProperty("PROXY_PASSWORD")]
        public string ProxyPassword { get; set; }

        /// <summary>
        /// A missing key leaves null while an explicit false is kept, so a default can be applied
        /// only when nothing was sent.
        /// </summary>
        [JsonProperty("EVENT_PRODUCT_CHANGED")]
        public bool? EventProductChanged { get; set; }

        [JsonProperty("EVENT_FIREWALL_CHANGED")]
        public bool? EventFirewallChanged { get; set; }

        [JsonProperty("EVENT_SECURITY_CENTER_CHANGED")]
        public bool? EventSecurityCenterChanged { get; set; }

        [JsonProperty("EVENT_NETWORK_CHANGED")]
        public bool? EventNetworkChanged { get; set; }

        [JsonProperty("EVENT_USER_SESSION_CHANGED")]
        public bool? EventUserSessionChanged { get; set; }

        [JsonProperty("EVENT_ON_CLOSE")]
        public bool? EventOnClose { get; set; }

        [JsonProperty("EVENT_ON_UNINSTALL")]
        public bool? EventOnUninstall { get; set; }

        /// <summary>
        /// Retry counts and timeouts are nullable ints with no unit fixed here; null means the key
        /// was absent.
        /// </summary>
        [JsonProperty("RETRY_INTERVAL_TIMEOUT")]
        public int? RetryIntervalTimeout { get; set; }

        [JsonProperty("MAX_FAILED_PAYLOAD_RETRIES")]
        public int? MaxFailedPayloadRetries { get; set; }

        [JsonProperty("RETRY_NETWORK_RESOLUTION_TIMEOUT")]
        public int? RetryNetworkResolutionTimeout { get; set; }

        [JsonProperty("MAX_NETWORK_RESOLUTION_RETRIES")]
        public int? MaxNetworkResolutionRetries { get; set; }

        [JsonProperty("CLIENT_CONNECTION_TIMEOUT")]
        public int? ClientConnectionTimeout { get; set; }

        [JsonProperty("WINDOWS_NETWORK_EVENT_DELAY")]
        public int? WindowsNetworkEventDelay { get; set; }

        /// <summary>
        /// This is the network renewal group: an on/off flag followed by attempt counts, delays and
        /// timeouts, each null when its key is absent.
        /// </summary>
        [JsonProperty("NET_RENEWAL_ENABLED")]
        public bool? NetRenewalEnabled { get; set; }

        [JsonProperty("NET_RENEWAL_MAX_ATTEMPTS_SERVER_NOT_AVAILABLE")]
        public int? NetRenewalMaxAttemptsServerNotAvailable { get; set; }

        [JsonProperty("NET_RENEWAL_DELAY_BEFORE_CHECK_SERVER_STATUS")]
        public int? NetRenewalDelayBeforeCheckServerStatus { get; set; }

        [JsonProperty("NET_RENEWAL_IP_RELEASE_EXECUTION_TIMEOUT")]
        public int? NetRenewalIpReleaseExecutionTimeout { get; set; }

        [JsonProperty("NET_RENEWAL_IP_RENEW_EXECUTION_TIMEOUT")]
        public int? NetRenewalIpRenewExecutionTimeout { get; set; }

        [JsonProperty("NET_RENEWAL_INITIAL_DELAY_ON_PAYLOAD_REQUEST")]
        public int? NetRenewalInitialDelayOnPayloadRequest { get; set; }

        [JsonProperty("NET_RENEWAL_MAX_RESOLUTION_TIMEOUT_ON_PAYLOAD_REQUEST")]
        public int? NetRenewalMaxResolutionTimeoutOnPayloadRequest { get; set; }

        [JsonProperty("NET_RENEWAL_INTERVAL_BETWEEN_CHECKS_ON_PAYLOAD_REQUEST")]
        public int? NetRenewalIntervalBetweenChecksOnPayloadRequest { get; set; }

        [JsonProperty("NET_RENEWAL_MAX_SERVER_RESOLUTION_TIMEOUT_ON_SUSPENSION")]
        public int? NetRenewalMaxServerResolutionTimeoutOnSuspension { get; set; }

        [JsonProperty("NET_RENEWAL_INTERVAL_BETWEEN_CHECKS_ON_SUSPENSION")]
        public int? NetRenewalIntervalBetweenChecksOnSuspension { get; set; }

        [JsonProperty("NET_RENEWAL_INTERVAL_CHECK_DEVICE_ON_SUSPENSION")]
        public int? NetRenewalIntervalCheckDeviceOnSuspension { get; set; }

        [JsonProperty("NET_RENEWAL_TIMEOUT_CHECK_DEVICE_ON_SUSPENSION")]
        public int? NetRenewalTimeoutCheckDeviceOnSuspension { get; set; }

        [JsonProperty("NET_RENEWAL_CLIENT_TIMEOUT")]
        public int? NetRenewalClientTimeout { get; set; }

        [JsonProperty("PROFILE_ID")]
        public string ProfileId { get; set; }

        /// <summary>
        /// The enable and force switches are nullable ints rather than the bool? used by the other
        /// flags, so any integer in the JSON is kept as is.
        /// </summary>
        [JsonProperty("LOCAL_PROXY_ENABLED")]
        public int? LocalProxyEnabled { get; set; }

        [JsonProperty("LOCAL_PROXY_FORCE")]
        public int? LocalProxyForce { get; set; }

        /// <summary>
        /// The address and the exception list are strings, and the port is a nullable int.
        /// </summary>
        [JsonProperty("LOCAL_PROXY_IP")]
        public string LocalProxyIp { get; set; }

        [JsonProperty("LOCAL_PROXY_PORT")]
        public int? LocalProxyPort { get; set; }

        [JsonProperty("LOCAL_PROXY_EXCEPTIONS")]
        public string LocalProxyExceptions { get; set; }

        /// <summary>
        /// The update check settings are a bool? switch, a string URL and two nullable int
        /// timeouts.
        /// </summary>
        [JsonProperty("SYSTEM_UPDATES_ENABLED")]
        public bool? SystemUpdatesEnabled { get; set; }
        
        [JsonProperty("SYSTEM_UPDATES_CHECK_URL")]
        public string SystemUpdatesCheckUrl { get; set; }
        
        [JsonProperty("SYSTEM_UPDATES_CHECK_URL_TIMEOUT")]
        public int? SystemUpdatesCheckUrlTimeout { get; set; }
        
        [JsonProperty("SYSTEM_UPDATES_SCRIPT_EXECUTION_TIMEOUT")]
        public int? SystemUpdatesScriptExecutionTimeout { get; set; }
        
    }
}
