/*
 * One kind of upload result. On top of PayloadUploadResult, it carries the agent's config,
 * connection and taskbar settings, queries to run, USB class and product lists, OAuth, VPN and
 * WireGuard settings and farm, and update and policy texts. It also holds VLAN ids, an
 * authentication flag and lateral visibility, all read from the keys given.
 */
using Newtonsoft.Json;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Models.Payload;
using Polly;
using System.Collections.Generic;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class PayloadSuccessResult : PayloadUploadResult
    {
        #region Json members
        [JsonProperty("AGENT_CONFIG")]
        public AgentConfig AgentConfig { get; set; }

        [JsonProperty("AGENT_CONNECTION")]
        public AgentConnection AgentConnection { get; set; }

        [JsonProperty("AGENT_TASKBAR_CONFIG")]
        public AgentTaskbarConfig AgentTaskbarConfig { get; set; }

        /// <summary>
        /// A fixed array, unlike the List used for AGENT_OSQUERIES just below.
        /// </summary>
        [JsonProperty("AGENT_QUERY")]
        public AgentQuery[] AgentQuery { get; set; }

        [JsonProperty("AGENT_OSQUERIES")]
        public List<OsQueryQuery> AgentOsqueries { get; set; }

        /// <summary>
        /// The three object[] lists are untyped, so Newtonsoft.Json fills them with raw values
        /// (JObject for objects, .NET primitives for scalars). Only the product blacklist uses a
        /// typed element class.
        /// </summary>
        [JsonProperty("USB_POLICY_CLASS_WHITELIST")]
        public object[] UsbPolicyClassWhitelist { get; set; }

        [JsonProperty("USB_POLICY_CLASS_BLACKLIST")]
        public object[] UsbPolicyClassBlacklist { get; set; }

        [JsonProperty("USB_POLICY_PRODUCT_WHITELIST")]
        public object[] UsbPolicyProductWhitelist { get; set; }

        [JsonProperty("USB_POLICY_PRODUCT_BLACKLIST")]
        public UsbPolicyProductBlacklist[] UsbPolicyProductBlacklist { get; set; }

        [JsonProperty("AGENT_HASH_QUERY")]
        public string AgentHashQuery { get; set; }

        [JsonProperty("AGENT_OAUTH2_WIREGUARD_CONFIG")]
        public AgentOauthConfig AgentOauthConfig { get; set; }

        [JsonProperty("AGENT_VPN_CONFIG")]
        public AgentVpnConfig AgentVpnConfig { get; set; }

        /// <summary>
        /// Same AgentVpnConfig type as the property above, but read from its own key, so the two
        /// can differ.
        /// </summary>
        [JsonProperty("AGENT_VPN_WIREGUARD_CONFIG")]
        public AgentVpnConfig AgentVpnWireguardConfig { get; set; }

        [JsonProperty("AGENT_VPN_WIREGUARD_FARM")]
        public AgentVpnFarm AgentVpnWireGuardFarm { get; set; }

        [JsonProperty("AGENT_UPDATE")]
        public string AgentUpdate { get; set; }

        [JsonProperty("AGENT_POLICY_NAME")]
        public string AgentPolicyName { get; set; }
        
        [JsonProperty("AGENT_POLICY_USER_MESSAGE")]
        public string AgentPolicyUserMessage { get; set; }

        /// <summary>
        /// Unlike most keys here, these and aglvisibility are lower case; the attribute text is the
        /// JSON name, so it has to stay as written.
        /// </summary>
        [JsonProperty("vlanid")]
        public string VlanId { get; set; }
        
        [JsonProperty("vlanidnext")]
        public string VlanIdNext { get; set; }

        [JsonProperty("AGENT_USER_AUTHENTICATED")]
        public bool? AgentUserAuthenticated { get; set; }

        [JsonProperty("aglvisibility")]
        public AgentLateralVisibility AgentLateralVisibility { get; set; }

        #endregion
    }
}
