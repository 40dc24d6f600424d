/*
 * Describes the reporting agent and its state for the header of a payload: identity, time stamp,
 * platform and version, the interface address used, the chosen server, service and update states,
 * and tokens. Time stamp and build number stay strings, so whoever fills them sets their format.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class PayloadHeader
    {
        #region Json members
        [JsonProperty("UID")] 
        public string Uid { get; set; }

        [JsonProperty("TIMESTAMP")] 
        public string Timestamp { get; set; }

        [JsonProperty("TYPE")]
        public string Type { get; set; }

        [JsonProperty("PLATFORM")]
        public string Platform { get; set; }

        [JsonProperty("VERSION")]
        public string Version { get; set; }

        [JsonProperty("MONITOR_TYPE")]
        public string MonitorType { get; set; }

        [JsonProperty("USED_INTERFACE_IP")]
        public string UsedInterfaceIp { get; set; }

        [JsonProperty("TOKEN")]
        public string Token { get; set; }

        /// <summary>
        /// The three service flags are plain bool, so they always have a value, and false is sent
        /// when nothing set them.
        /// </summary>
        [JsonProperty("SERVICE_STOPPED")]
        public bool ServiceStopped { get; set; }

        [JsonProperty("SERVICE_INSTALLED")]
        public bool ServiceInstalled { get; set; }

        [JsonProperty("SERVICE_PAUSED")]
        public bool ServicePaused { get; set; }

        /// <summary>
        /// Nullable flags such as this one have a third state, null, which is distinct from false;
        /// whether null is written or dropped depends on the serializer settings in use.
        /// </summary>
        [JsonProperty("AGENT_UPDATE_FAILED")]
        public bool? AgentUpdateFailed { get; set; }

        [JsonProperty("CHOSEN_SERVER")]
        public string? ChosenServer { get; set; }

        [JsonProperty("SYSTEM_UPDATES_ACTIVE")]
        public bool? SystemUpdatesActive { get; set; }

        [JsonProperty("SYSTEM_UPDATED")]
        public bool? SystemUpdated { get; set; }

        [JsonProperty("SYSTEM_BUILD_NUMBER")]
        public string? SystemBuildNumber { get; set; }

        /// <summary>
        /// Same JSON key as the dictionary in FullPayload, but here it is only a yes or no flag.
        /// </summary>
        [JsonProperty("SCRIPTS_MODIFICATIONS")]
        public bool ScriptsModifications { get; set; }

        [JsonProperty("POWER_SHELL_DISABLED")]
        public bool? PowerShellDisabled { get; set; }

        [JsonProperty("VPN_TOKEN")]
        public string? VpnToken { get; set; }

        #endregion

        #region Constructor
        public PayloadHeader()
        {
            
        }
        #endregion
    }
}
