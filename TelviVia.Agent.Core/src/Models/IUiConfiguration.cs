namespace TelviVia.Agent.Core.Models
{
    public interface IUiConfiguration
    {
        // QA

        bool QAHttp { get; set; }

        // Common

        int VpnMonitorPeriodInSeconds { get; set; }
        /// <summary>
        /// Units are carried in the names: seconds, minutes and so on, which must be kept when
        /// values are set.
        /// </summary>
        int VpnConnectionTimeoutInMinutes { get; set; }       
        int SaveServerTimeoutInSeconds { get; set; }        
        int TelrevoMonitorPeriodInSeconds { get; set; }
        int AuthenticationMonitorPeriodInSeconds { get; set; }
        /// <summary>
        /// UseWireGuard chooses WireGuard over the captive VPN, and its flow type is a free-form
        /// string.
        /// </summary>
        bool UseWireGuard { get; set; }
        string WireGuardVpnFlowType { get; set; }
        string Language { get; set; }

        // Plugin specific configuration

        // Captive VPN
        bool PluginVpnEnableWelcomeUrl { get; set; }
        /// <summary>
        /// The welcome URL is read only when the matching Enable flag is true.
        /// </summary>
        string PluginVpnWelcomeUrl { get; set; }

        // WireGuard
        bool PluginWireGuardEnableWelcomeUrl { get; set; }
        string PluginWireGuardWelcomeUrl { get; set; }

        string PluginWireGuardAutoConnectFeatureOption { get; set; }

        //Auto-Connect: maximum number of retries when connection attempt fails
        int PluginWireGuardAutoConnectMaxRetries { get; set; }

        // Auto-Connect: minimum time (in seconds) to wait between retries
        int PluginWireGuardAutoConnectMinDelayBetweenRetriesInSeconds { get; set; }

        // Auto-Connect: maximum time (in seconds) to wait between retries
        int PluginWireGuardAutoConnectMaxDelayBetweenRetriesInSeconds { get; set; }

        // Auto-Connect: timeout to stop retries
        int PluginWireGuardAutoConnectTimeoutInMinutes { get; set; }

        bool ShowTermsOfUse { get; set; }
        bool EnableAuthClient { get; set; }
        bool NotifyUserAgentNotConnected { get; set; }
        bool NotifyVpnDisconnected { get; set; }

        /// <summary>
        /// Spaces out repeated VPN-disconnected notifications, so 10 gives at most one every 10
        /// minutes.
        /// </summary>
        int DelayBetweenDisconnectedVpnNotificationsInMinutes { get; set; }

        int TimeoutToCheckConnectionWithGrpcServerInSeconds { get; set; }
        /// <summary>
        /// Stored as a string, presumably a PauseModeEnum name.
        /// </summary>
        string PauseMode { get; set; }
        /// <summary>
        /// Whether the user may change the pause mode.
        /// </summary>
        bool PauseModeUserOption { get; set; }
    }
}
