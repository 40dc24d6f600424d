/*
 * Notification tagged UiConfigurationReceived with settings for the user interface. It carries the
 * ingestion address, language, authentication client switch, VPN and WireGuard welcome URLs,
 * auto-connect option, SAML timeout, VPN notification settings, OAuth configuration, gRPC
 * connection check timeout and pause mode.
 */
using TelviVia.Agent.Core.Models.Payload;

namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class UiConfigurationReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.UiConfigurationReceived;

        public string IngestionIp { get; set; }
        public bool UseWireGuard { get; set; }
        public bool EnableAuthenticationClient { get; set; }
        public bool PluginVpnEnableWelcomeUrl { get; set; }
        public bool PluginWireGuardEnableWelcomeUrl { get; set; }
        public string PluginVpnWelcomeUrl { get; set; }
        public string PluginWireGuardWelcomeUrl { get; set; }
        public string PluginWireGuardAutoConnectFeatureOption { get; set; }
        public int PluginWireGuardSamlTimeoutInMinutes { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Nullable, so an omitted notification setting stays null, while the plain bool and int
        /// fields default to false and zero.
        /// </summary>
        public bool? EnableVpnNotifications { get; set; }
        public int? TtlVpnNotificationsInMinutes { get; set; }
        public string WireGuardVpnFlow { get; set; }
        public AgentOauthConfig AgentOauthConfig { get; set; }
        public int? TimeoutToCheckConnectionWithGrpcServerInSeconds { get; set; }
        public string PauseMode { get; set; }
    }
}
