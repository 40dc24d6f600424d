/*
 * Manages the UI settings file from the service side. Configure works out the UI config folder
 * from the execution mode and the platform, hands it to the base class, then loads the file into
 * LastConfiguration. SetConfiguration merges a UI configuration notification into a clone of the
 * current InterfaceConfiguration and writes it through the base Set only when the serialized
 * result differs. ReadFile logs read and parse failures instead of throwing them, and the backup
 * folder depends on the platform.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.Payload.Commands;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TelviVia.Agent.Core.Configuration
{
	public class UiOnServiceConfigurationManager : ServiceConfigurationManager, IUiOnServiceConfigurationManager
	{
		private readonly ILogger<UiOnServiceConfigurationManager> _logger;
		private readonly IPlatformManager _platformManager;

        /// <summary>
        /// The logger and the platform manager come from Di.Get at construction rather than from
        /// constructor parameters.
        /// </summary>
        public UiOnServiceConfigurationManager()
        {
            _logger = Di.Get<ILogger<UiOnServiceConfigurationManager>>();
            _platformManager = Di.Get<IPlatformManager>();
        }

        /// <summary>
        /// Calls the base implementation explicitly; the Windows backup folder below also uses it.
        /// </summary>
        public string GetAppSettingsPath() => base.GetAppSettingsPath();

		/// <summary>
		/// Returns true only when the notification is a UiConfigurationReceived, a value actually
		/// changed and the base Set reports success; any exception is logged and yields false.
		/// </summary>
		public bool SetConfiguration(IServiceNotification configurationReceived)
		{
			if (!(configurationReceived is UiConfigurationReceived config))
				return false;

			try
			{
				// Try to read current file to compare if there's any change to rewrite the flags on the new file
				var ingestionIp = config.IngestionIp;
				var useWireGuard = config.UseWireGuard;
				var pluginVpnEnableWelcomeUrl = config.PluginVpnEnableWelcomeUrl;
				string incommingUrl = "://"+ ingestionIp;
				string pluginVpnWelcomeUrl = !string.IsNullOrEmpty(config.PluginVpnWelcomeUrl) ? config.PluginVpnWelcomeUrl : "https"+ incommingUrl;
				var pluginWireGuardEnableWelcomeUrl = config.PluginWireGuardEnableWelcomeUrl;
				string pluginWireGuardWelcomeUrl = !string.IsNullOrEmpty(config.PluginWireGuardWelcomeUrl) ? config.PluginWireGuardWelcomeUrl : "https"+ incommingUrl;
				// Only an exactly empty Language falls back to en; a null Language passes through
				// as null.
				var language = config.Language != string.Empty ? config.Language : "en";
				var enableAuthClient = config.EnableAuthenticationClient;
				var pluginWireGuardAutoConnectFeatureOption = config.PluginWireGuardAutoConnectFeatureOption;
				var pluginWireGuardSamlTimeoutInMinutes = config.PluginWireGuardSamlTimeoutInMinutes;

				// oldValues is the baseline for the comparison below, and edits go only to
				// newValues.
				var oldValues = JsonHelper.Clone(GetAll<InterfaceConfiguration>());
				var newValues = JsonHelper.Clone(GetAll<InterfaceConfiguration>());

				// These fields are always overwritten from the notification, even when the value
				// sent is null or false.
				newValues.UiConfiguration.Language = language;
				newValues.UiConfiguration.WireGuardVpnFlowType = config.WireGuardVpnFlow;
				newValues.UiConfiguration.PluginVpnEnableWelcomeUrl = pluginVpnEnableWelcomeUrl;
				newValues.UiConfiguration.PluginWireGuardEnableWelcomeUrl = pluginWireGuardEnableWelcomeUrl;
				newValues.UiConfiguration.PluginVpnWelcomeUrl = pluginVpnWelcomeUrl;
				newValues.UiConfiguration.PluginWireGuardWelcomeUrl = pluginWireGuardWelcomeUrl;
				newValues.UiConfiguration.UseWireGuard = useWireGuard;
				newValues.UiConfiguration.EnableAuthClient = enableAuthClient;

				// From here on, fields change only when the notification carries a value, so
				// absent values keep the current settings.
				if (config.PauseMode != null)
				{
					newValues.UiConfiguration.PauseMode = config.PauseMode;
				}

                if (!string.IsNullOrEmpty(pluginWireGuardAutoConnectFeatureOption))
				{
					newValues.UiConfiguration.PluginWireGuardAutoConnectFeatureOption = pluginWireGuardAutoConnectFeatureOption;
				}

				if (config.EnableVpnNotifications != null)
				{
					newValues.UiConfiguration.NotifyVpnDisconnected = config.EnableVpnNotifications.Value;
				}
				// The pattern is false for null as well as for zero or negative values, so those
				// leave the current delay in place.
				if(config.TtlVpnNotificationsInMinutes is > 0)
				{
					newValues.UiConfiguration.DelayBetweenDisconnectedVpnNotificationsInMinutes = config.TtlVpnNotificationsInMinutes.Value;
				}

				// When OAuth settings are present, their Timeout sets the VPN connection timeout
				// and the SAML timeout is ignored; otherwise a positive SAML timeout applies.
				if (config.AgentOauthConfig != null)
				{
					var oauthConfig = config.AgentOauthConfig;

					newValues.KeycloakConfiguration.RedirectUri = oauthConfig.RedirectUri;
					newValues.KeycloakConfiguration.ClientSecret = oauthConfig.ClientSecret;
					newValues.KeycloakConfiguration.ClientId = oauthConfig.ClientId;
					newValues.KeycloakConfiguration.Realm = oauthConfig.Realm;
					newValues.KeycloakConfiguration.ClientIp = oauthConfig.ClientIp;
					newValues.KeycloakConfiguration.OAuthObjectId = oauthConfig.Id;

					newValues.UiConfiguration.VpnConnectionTimeoutInMinutes = oauthConfig.Timeout;
                }
                else if (pluginWireGuardSamlTimeoutInMinutes > 0)
                {
                    newValues.UiConfiguration.VpnConnectionTimeoutInMinutes = pluginWireGuardSamlTimeoutInMinutes;
                }
                
                // As with the TTL above, a null or non-positive value keeps the current setting.
                if (config.TimeoutToCheckConnectionWithGrpcServerInSeconds is > 0)
                {
                    newValues.UiConfiguration.TimeoutToCheckConnectionWithGrpcServerInSeconds = config.TimeoutToCheckConnectionWithGrpcServerInSeconds.Value;
                }

                // Compares the JSON text of the baseline and the edited object; identical text
                // means nothing changed, so nothing is written and false is returned.
                if (JsonConvert.SerializeObject(oldValues).Equals(JsonConvert.SerializeObject(newValues)))
					return false;

				// The result of the base Set becomes the return value.
				return Set(newValues);
			}
			catch (Exception ex)
			{
				// If UiConfiguration or KeycloakConfiguration is null, the resulting exception
				// ends up here, is logged, and false is returned.
				_logger.LogException(ex);
			}

			return false;
		}

		/// <summary>
		/// Console mode points at the UI project's Debug output, relative to the working directory;
		/// service mode resolves paths from the executing assembly's folder.
		/// </summary>
		public override void Configure(bool supportBackupConfigurationFile = true)
		{
            // Stays null when the mode is neither console nor service, or when no platform matches
            // in console mode; Path.GetFullPath then throws ArgumentNullException.
            string configFolderPath = null;
            if(ExecutionMode.Equals("console", StringComparison.OrdinalIgnoreCase))
            {
                // Linux climbs one more parent level than Windows and macOS to reach the UI output
                // folder.
                if(_platformManager.IsLinux())            
                    configFolderPath = Path.Combine("../../../../../TelviVia.Agent.UI/bin/Debug/net6.0", "config");
                else if(_platformManager.IsWindows())
                    configFolderPath = Path.Combine("../../../../TelviVia.Agent.UI/bin/Debug/net6.0-windows10.0.22000.0", "config");
                else if (_platformManager.IsMacOs())
                    configFolderPath = Path.Combine("../../../../TelviVia.Agent.UI/bin/Debug/net6.0", "config");
            }else if(ExecutionMode.Equals("service", StringComparison.OrdinalIgnoreCase))
            {
                // Anchoring on the assembly folder keeps service-mode paths independent of the
                // working directory.
                var currentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly()!.Location);

                if (_platformManager.IsWindows())
                {
                    // Unlike the mode checks, this comparison is case-sensitive, so Production
                    // takes the development path.
                    if (EnvironmentName.Equals("production"))
                    {
                        var uiExecutableName = ProductHelper.GetUiName();
                        // Production uses a sibling folder named after the UI executable, one
                        // level above the assembly folder.
                        configFolderPath = "../"+uiExecutableName;

                    }
                    else
                    {
                        configFolderPath = "../../../../TelviVia.Agent.UI/bin/Debug/net6.0-windows10.0.22000.0";
                    }

                    
                }
                else if (_platformManager.IsLinux())
                {
                    configFolderPath = "../telvivia.agent.ui";
                }
                else if (_platformManager.IsMacOs())
                {
                    // This path is absolute, so the Path.Combine below discards the assembly
                    // folder and appends only config.
                    configFolderPath = "/Applications/TelreVoAgent.app/Contents/MacOS";
                }
                else
                {
                    // An unknown platform stops configuration with an exception that reports the
                    // architecture and the OS description.
                    throw new PlatformNotSupportedException($"Platform not supported: Architecture: {RuntimeInformation.OSArchitecture}, Description: {RuntimeInformation.OSDescription}");
                }

                // Example: assembly folder /opt/agent/bin on Linux gives
                // /opt/agent/bin/../telvivia.agent.ui/config, which GetFullPath below turns into
                // /opt/agent/telvivia.agent.ui/config.
                configFolderPath = Path.Combine(currentFolder, configFolderPath, "config");
            }

            configFolderPath = Path.GetFullPath(configFolderPath);

            // ReadFile runs after ConfigureInternal because it reads ResultantAppSettingsFilePath,
            // which this class never sets itself.
            ConfigureInternal(configFolderPath, supportBackupConfigurationFile);

            ReadFile();

        }

		/// <summary>
		/// Windows reuses the settings path from GetAppSettingsPath, macOS and Linux use a fixed
		/// folder under /tmp, and any other platform gets an empty string.
		/// </summary>
		protected override string GetBackupAppSettingsFolderPath()
		{
			var backupFolderPath = String.Empty;
            if(_platformManager.IsWindows())
            {
                backupFolderPath = GetAppSettingsPath();

            }else if(_platformManager.IsMacOs() || _platformManager.IsLinux())
            {
                backupFolderPath = "/tmp/telrevoagentbkp/ui";
            }
            
            return backupFolderPath;
		}

		/// <summary>
		/// Replaces LastConfiguration with the file contents parsed as InterfaceConfiguration; if
		/// reading or parsing fails, the exception is logged and LastConfiguration keeps its
		/// previous value.
		/// </summary>
		protected override void ReadFile()
		{
			try
			{
				var json = File.ReadAllText(ResultantAppSettingsFilePath);
				LastConfiguration = JsonConvert.DeserializeObject<InterfaceConfiguration>(json);
			} catch (Exception ex)
			{
				_logger.LogException(ex);
			}
		}
	}
}
