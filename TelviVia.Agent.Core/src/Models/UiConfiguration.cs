/*
 * Settings for the user interface side behind IUiConfiguration: how often VPN, server and sign-in
 * state are checked, and VPN and WireGuard flow and welcome pages. It also covers auto-connect
 * retry limits, terms of use, language, notifications and pause mode. It has no logic, and the
 * time units named in each property differ (seconds, minutes), so values must be converted with
 * care.
 */
namespace TelviVia.Agent.Core.Models
{
    public class UiConfiguration : IUiConfiguration
    {
        public bool QAHttp { get; set; }
        public int VpnMonitorPeriodInSeconds { get; set; }
        public int VpnConnectionTimeoutInMinutes { get; set; }
        public int SaveServerTimeoutInSeconds { get; set; }
        public int TelrevoMonitorPeriodInSeconds { get; set; }
        public int AuthenticationMonitorPeriodInSeconds { get; set; }
        public bool UseWireGuard { get; set; }
        public string WireGuardVpnFlowType { get; set; }
        public bool PluginVpnEnableWelcomeUrl { get; set; }
        public string PluginVpnWelcomeUrl { get; set; }
        public bool PluginWireGuardEnableWelcomeUrl { get; set; }
        public string PluginWireGuardWelcomeUrl { get; set; }
        public string PluginWireGuardAutoConnectFeatureOption { get; set; }
        public int PluginWireGuardAutoConnectMaxRetries { get; set; }
        /// <summary>
        /// The minimum and maximum bound the wait between auto-connect retries, both in seconds,
        /// while the overall timeout below is in minutes.
        /// </summary>
        public int PluginWireGuardAutoConnectMinDelayBetweenRetriesInSeconds { get; set; }
        public int PluginWireGuardAutoConnectMaxDelayBetweenRetriesInSeconds { get; set; }
        public int PluginWireGuardAutoConnectTimeoutInMinutes { get; set; }
        public bool ShowTermsOfUse { get; set; }
        public string Language { get; set; }
        public bool EnableAuthClient { get; set; }
        public bool NotifyUserAgentNotConnected { get; set; }
        public bool NotifyVpnDisconnected { get; set; }
        public int DelayBetweenDisconnectedVpnNotificationsInMinutes { get; set; }
        public int TimeoutToCheckConnectionWithGrpcServerInSeconds { get; set; }
        public string PauseMode { get; set; }
        public bool PauseModeUserOption { get; set; }
    }
}
