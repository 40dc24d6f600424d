/*
 * Gathers everything one agent report carries into a single object that Newtonsoft.Json writes
 * under upper-case keys. It holds the account key and header, gather timing, the trigger, script
 * results, tags, scanned networks, system updates, script changes, the agent update result and
 * iptables rules. Most parts beyond the first few are nullable collections or objects.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core.Models.OsQuery;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Services.NetworkScanner;

namespace TelviVia.Agent.Core.Models
{
    public class FullPayload
    {
        [JsonProperty("ACCOUNTINFO")]
        public PayloadAccountInfo AccountInfo { get; set; }

        [JsonProperty("TELREVO")]
        public PayloadHeader TelreVo { get; set; }

        /// <summary>
        /// This has no JsonProperty, so Newtonsoft.Json uses the property name QueryResults itself
        /// as the key.
        /// </summary>
        public Dictionary<string, OsQueryResult> QueryResults { get; set; }

        [JsonProperty("GATHEREVENTS")]
        public GatherEvent GatherEvents { get; set; }
        
        [JsonProperty("TRIGGERTYPE")]
        public AvailableProcessorEnum IngestTriggerType { get; set; }

        [JsonProperty("TRIGGERDATETIME")]
        public DateTime? IngestTriggerDateTime { get; set; }

        [JsonProperty("SCRIPTEXECUTIONRESULTS")]
        public IDictionary<string, JToken>? ScriptExecutionResults { get; set; }
        
        [JsonProperty("TAGS")]
        public List<string>? Tags { get; set; }

        [JsonProperty("SCANNED_NETWORKS")]
        public IList<ScannerNetwork>? ScannedNetworks { get; set; }

        /// <summary>
        /// Items may be update entries or error entries, since both implement IPendingSystemUpdate;
        /// Newtonsoft.Json writes each item with the properties of its runtime type.
        /// </summary>
        [JsonProperty("PENDING_SYSTEM_UPDATES")]
        public IList<IPendingSystemUpdate>? PendingSystemUpdates { get; set; }

        [JsonProperty("INSTALLED_SYSTEM_UPDATES")]
        public IList<PayloadInstalledSystemUpdate>? InstalledSystemUpdates { get; set; }

        [JsonProperty("SCRIPTS_MODIFICATIONS")]
        public IDictionary<string, string>? ScriptsModifications { get; set; }

        [JsonProperty("AGENT_UPDATE_RESULT")]
        public PayloadUpdateResult? AgentUpdateResult { get; set; }

        [JsonProperty("IPTABLES")]
        public IList<JToken>? IpTables { get; set; }
    }
}
