/*
 * Taskbar settings bound to upper-case JSON keys. Most switches, including the plugin enables and
 * the welcome URL toggles, are strings, so the raw text is kept and interpretation is left to
 * whatever reads them. Only the trailing notification and connection values are nullable.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class AgentTaskbarConfig
    {
        /// <summary>
        /// String flags are not parsed here, so a value such as "1" and one such as "true" are both
        /// stored as given.
        /// </summary>
        [JsonProperty("ENABLED")]
        public string Enabled { get; set; }

        [JsonProperty("DEBUG")]
        public string Debug { get; set; }

        [JsonProperty("LOG_LEVEL")]
        public string LogLevel { get; set; }

        // Plugin Type Enablement
        [JsonProperty("PLUGIN_VPN")]
        public string PluginVpn { get; set; }

        [JsonProperty("PLUGIN_WIREGUARD")]
        public string PluginWireguard { get; set; }

        /// <summary>
        /// The property is spelled WireGuardAutoConnect here but Wireguard elsewhere; the JSON key,
        /// not the property name, decides binding.
        /// </summary>
        [JsonProperty("PLUGIN_WIREGUARD_AUTOCONNECT")]
        public string PluginWireGuardAutoConnect { get; set; }

        [JsonProperty("PLUGIN_WIREGUARD_WITH_SAML")]
        public string PluginWireguardWithSaml { get; set; }

        [JsonProperty("LANGUAGE")]
        public string Language { get; set; }

        [JsonProperty("PAUSE_AGENT")]
        public string PauseAgent { get; set; }

        [JsonProperty("MUI")]
        public string Mui { get; set; }

        [JsonProperty("PLUGIN_VPN_ENABLE_WELCOME_URL")]
        public string PluginVpnEnableWelcomeUrl { get; set; }

        [JsonProperty("PLUGIN_VPN_WELCOME_URL")]
        public string PluginVpnWelcomeUrl { get; set; }

        [JsonProperty("PLUGIN_WIREGUARD_ENABLE_WELCOME_URL")]
        public string PluginWireguardEnableWelcomeUrl { get; set; }

        [JsonProperty("PLUGIN_WIREGUARD_WELCOME_URL")]
        public string PluginWireguardWelcomeUrl { get; set; }

        [JsonProperty("ENABLE_AUTH_CLIENT")]
        public string EnableAuthClient { get; set; }

        /// <summary>
        /// This is a plain int, so a missing key gives 0 rather than null, unlike the nullable
        /// values below; the property name gives minutes as the unit.
        /// </summary>
        [JsonProperty("PLUGIN_WIREGUARD_SAML_TIMEOUT")]
        public int PluginWireGuardSamlTimeoutInMinutes { get; set; }

        [JsonProperty("ENABLE_VPN_NOTIFICATIONS")]
        public bool? EnableVpnNotifications { get; set; }

        [JsonProperty("TTL_VPN_NOTIFICATIONS")]
        public int? TtlVpnNotifications { get; set; }

        /// <summary>
        /// The key carries no unit; only the property name says seconds.
        /// </summary>
        [JsonProperty("TTL_GRPC_CONNECTION")]
        public int? TtlGrpcConnectionInSeconds { get; set; }
    }
}
