/*
 * Turns a server reply to an upload into a list of notifications for the rest of the agent.
 * GetServiceNotifications always adds a server status notification first. Only when the reply is
 * exactly a PayloadSuccessResult does it go on: it records the current time and the policy name
 * and user message in the key-value store, then builds notifications for configuration, policy,
 * events, logging and VPN settings from the reply's fields. Stored values from earlier replies
 * decide which policy notifications are added. The service and UI configurations are also handed
 * to two configuration managers, and the UI notification is added only when its manager reports a
 * change. ConfigureCallbacks must run before parsing for the policy callback to fire.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NLog;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Services.Payload.Commands;
using LogLevel = NLog.LogLevel;

namespace TelviVia.Agent.Core.Services.Payload;

/// <summary>
/// A plain holder for an event name and a numeric timestamp, with no behaviour of its own.
/// </summary>
public class LostEvent
{
    public string? Name { get; set; }
    public long Timestamp { get; set; }
}

/// <summary>
/// The only state kept between calls is the callback. Everything compared from one reply to the
/// next lives in the key-value store under LastDateTime, Policy and PolicyUserMessage.
/// </summary>
public class PayloadParser : IPayloadParser
{
    /// <summary>
    /// Fixed day-first format; the same string is stored under LastDateTime and sent in
    /// PayloadTimeChanged, so both must stay in step.
    /// </summary>
    private const string DateFormat = "dd/MM/yyyy HH:mm:ss";
    private readonly ILogger<PayloadParser> _logger;
    /// <summary>
    /// The shared store holds the last reply time and the last seen policy name and user message,
    /// and change detection depends on these entries.
    /// </summary>
    private readonly IKvStore _kvStore;
    /// <summary>
    /// Receives the service configuration on every valid reply, with no change check here.
    /// </summary>
    private readonly IServiceConfigurationManager _serviceConfigurationManager;
    /// <summary>
    /// Receives the UI configuration, and its boolean result decides whether the UI notification
    /// joins the returned list.
    /// </summary>
    private readonly IUiOnServiceConfigurationManager _uiOnServiceConfigurationManager;
    /// <summary>
    /// Stays null until ConfigureCallbacks is called, and while it is null a policy change raises
    /// no callback.
    /// </summary>
    private Action? _payloadPolicyChangedCallback;


    /// <summary>
    /// Only stores the dependencies and reads nothing from the store, so the first comparison with
    /// stored policy values happens on the first parsed reply.
    /// </summary>
    public PayloadParser(ILogger<PayloadParser> logger, IKvStore kvStore,
        IServiceConfigurationManager serviceConfigurationManager,
        IUiOnServiceConfigurationManager uiOnServiceConfigurationManager)
    {
        _logger = logger;
        _kvStore = kvStore;
        _serviceConfigurationManager = serviceConfigurationManager;
        _uiOnServiceConfigurationManager = uiOnServiceConfigurationManager;
    }

    /// <summary>
    /// Replaces any earlier callback, and passing null turns the callback off. Only replies parsed
    /// after this call can invoke it.
    /// </summary>
    public void ConfigureCallbacks(Action? payloadPolicyChangedCallback)
    {
        _payloadPolicyChangedCallback = payloadPolicyChangedCallback;
    }

    /// <summary>
    /// The returned list keeps the order of the Add calls below, with server status first and the
    /// UI configuration last when present. A missing or non-numeric numeric field makes one of the
    /// Parse calls throw after the time and policy values have already been written to the store.
    /// </summary>
    public List<IServiceNotification> GetServiceNotifications(PayloadReceived payloadResult)
    {
        var serviceNotifications = new List<IServiceNotification>();


        // Added before validation so the server status is reported even when the reply is
        // rejected.
        var serverStatusReceived = new ServerStatusReceived
        {
            ServersStatus = payloadResult.ServersUsed
        };
        serviceNotifications.Add(serverStatusReceived);

        // Kept as the base type until the validity check, because the reply may be a different
        // result type.
        var payloadUploadResult = payloadResult.PayloadUploadResult;

        // Anything other than exactly a PayloadSuccessResult ends parsing here, and only the
        // server status notification is returned.
        if (!CheckIfReceivedPayloadIsValid(payloadUploadResult))
        {
            _logger.LogWarning("Payload result is not valid");
            return serviceNotifications;
        }

        // Drops cached time zone data so DateTime.Now reflects a time zone change made while the
        // agent runs.
        TimeZoneInfo.ClearCachedData();
        // The slashes and colons in DateFormat are .NET placeholders for the current culture's
        // date and time separators, so the stored text can differ between cultures. Day comes
        // before month.
        var actualDateTimeFormatted = DateTime.Now.ToString(DateFormat);
        // The update factory returns the new value, so the entry ends up set whether or not it
        // already existed.
        _kvStore.AddOrUpdate("LastDateTime", actualDateTimeFormatted, (_, _) => actualDateTimeFormatted);

        // The validation above guarantees this cast succeeds.
        var payloadUploadSuccessResult = payloadUploadResult as PayloadSuccessResult;

        var receivedPolicyName = payloadUploadSuccessResult.AgentPolicyName;
        var receivedPolicyUserMessage = payloadUploadSuccessResult.AgentPolicyUserMessage;

        // The ingestion server list is the connection Ip field passed through unchanged; see
        // GetReceivedIngestionServers.
        var receivedIngestionServers = GetReceivedIngestionServers(payloadUploadSuccessResult);
        var serverConfigurationReceived = new ServerConfigurationReceived
        {
            IngestionServers = receivedIngestionServers
        };
        serviceNotifications.Add(serverConfigurationReceived);

        // Both stored values are read as objects and compared through ToString with string.Equals.
        // That comparison is ordinal and case-sensitive, and a null received value never equals
        // the stored text, so it counts as a change on every reply.
        var policyStored = _kvStore.Get("Policy", false);
        var policyUserMessageStored = _kvStore.Get("PolicyUserMessage", false);
        // A missing stored value counts as a change, so the first reply always raises
        // PolicyChanged.
        var policyHasChanged = policyStored == null || !policyStored.ToString().Equals(receivedPolicyName);
        // The same rule applies to the message: a stored "Hello" against a received "hello" counts
        // as a change because case matters.
        var policyUserMessageHasChanged = policyUserMessageStored == null ||
                                          !policyUserMessageStored.ToString().Equals(receivedPolicyUserMessage);


        // The stores are updated before notifications are built, so a later reply with the same
        // values is not seen as a change again.
        if (policyHasChanged)
        {
            _kvStore.AddOrUpdate("Policy", receivedPolicyName, (_, _) => receivedPolicyName);
        }

        if (policyUserMessageHasChanged)
        {
            _kvStore.AddOrUpdate("PolicyUserMessage", receivedPolicyUserMessage, (_, _) => receivedPolicyUserMessage);
        }


        if (policyHasChanged)
        {
            // Only the new policy name is carried; the previous stored name is not passed on.
            var policyChangedCommand = new PolicyChanged { Policy = receivedPolicyName };
            serviceNotifications.Add(policyChangedCommand);
            // On a policy change the user message is sent along with it if non-empty, even when
            // the message text itself is unchanged.
            if (!string.IsNullOrEmpty(receivedPolicyUserMessage))
            {
                serviceNotifications.Add(new PolicyUserMessageChanged { PolicyUserMessage = receivedPolicyUserMessage });
            }

            // The callback fires only on a policy name change, not on a message-only change.
            _payloadPolicyChangedCallback?.Invoke();
        }
        else if (policyUserMessageHasChanged)
        {
            // Not display if empty because we print to much balloons!
            if (!string.IsNullOrEmpty(receivedPolicyUserMessage))
            {
                var policyUserMessageChangedCommand = new PolicyUserMessageChanged
                    { PolicyUserMessage = receivedPolicyUserMessage };
                serviceNotifications.Add(policyUserMessageChangedCommand);
            }
        }

        // Sent on every valid reply, whether or not the policy changed.
        var timeChangedCommand = new PayloadTimeChanged { Time = actualDateTimeFormatted, Policy = receivedPolicyName };
        serviceNotifications.Add(timeChangedCommand);

        // Both VLAN values are forwarded unchanged, with no comparison against earlier replies.
        var vlanInformationReceived = new VlanInformationReceived
        {
            VlanId = payloadUploadSuccessResult.VlanId,
            VlanIdNext = payloadUploadSuccessResult.VlanIdNext
        };
        serviceNotifications.Add(vlanInformationReceived);

        // AgentUpdate is forwarded unchanged as AppVersion on every valid reply.
        var updateInformationReceived = new UpdateInformationReceived { AppVersion = payloadUploadSuccessResult.AgentUpdate };
        serviceNotifications.Add(updateInformationReceived);

        // The same events object is added as its own notification and also read below to fill the
        // seven event flags of the service configuration, so both always carry identical flags.
        var eventsConfigurationReceived = GetEventsConfigurationReceived(payloadUploadSuccessResult);
        serviceNotifications.Add(eventsConfigurationReceived);

        // Most fields are copied unchanged. SendLogsToServer and IngestionSecureMode need exactly
        // "1", so values like "true" or "01" give false. Five fields are parsed from text and
        // throw on null or non-numeric input: IgnoreScStatusInterval as short, and FullInterval,
        // Interval, IntervalBetweenUserSessionEvents and StartModeInterval as int.
        // NetRenewalMaxAttemptsServerNotAvailable and NetRenewalDelayBeforeCheckServerStatus each
        // feed two target properties.
        var serviceConfigurationReceived = new ServiceConfigurationReceived
        {
            OsQueries = payloadUploadSuccessResult.AgentOsqueries,
            Language = payloadUploadSuccessResult.AgentTaskbarConfig.Language,
            FirewallEventEnabled = eventsConfigurationReceived.FirewallEventEnabled,
            CloseEventEnabled = eventsConfigurationReceived.CloseEventEnabled,
            ProductEventEnabled = eventsConfigurationReceived.ProductEventEnabled,
            NetworkEventEnabled = eventsConfigurationReceived.NetworkEventEnabled,
            SessionEventEnabled = eventsConfigurationReceived.SessionEventEnabled,
            SecurityCenterEventEnabled = eventsConfigurationReceived.SecurityCenterEventEnabled,
            UninstallEventEnabled = eventsConfigurationReceived.UninstallEventEnabled,
            IgnoreScEventsInterval = short.Parse(payloadUploadSuccessResult.AgentConfig.IgnoreScStatusInterval!),
            IngestionEndpoint = payloadUploadSuccessResult.AgentConnection.Action,
            IngestionTag = payloadUploadSuccessResult.AgentConnection.Tag,
            IngestionIp = payloadUploadSuccessResult.AgentConnection.Ip,
            ProxyUrl = payloadUploadSuccessResult.AgentConfig.ProxyUrl,
            ProxyUsername = payloadUploadSuccessResult.AgentConfig.ProxyUsername,
            ProxyPassword = payloadUploadSuccessResult.AgentConfig.ProxyPassword,
            SendLogsToServer = payloadUploadSuccessResult.AgentConfig.Sendlogstoserver == "1",
            FullPayloadCronInterval = int.Parse(payloadUploadSuccessResult.AgentConfig.FullInterval!),
            LightPayloadCronInterval = int.Parse(payloadUploadSuccessResult.AgentConfig.Interval!),
            RetryIntervalTimeoutInSeconds = payloadUploadSuccessResult.AgentConfig.RetryIntervalTimeout,
            MaxFailedPayloadRetries = payloadUploadSuccessResult.AgentConfig.MaxFailedPayloadRetries,
            ClientConnectionTimeoutInSeconds = payloadUploadSuccessResult.AgentConfig.ClientConnectionTimeout,
            RetryNetworkResolutionTimeoutInSeconds = payloadUploadSuccessResult.AgentConfig
                .RetryNetworkResolutionTimeout,
            MaxNetworkResolutionRetries = payloadUploadSuccessResult.AgentConfig.MaxNetworkResolutionRetries,
            MaximumIpRenewalAttemptsIfServerIsStillNotAvailable = payloadUploadSuccessResult.AgentConfig
                .NetRenewalMaxAttemptsServerNotAvailable,
            DelayBeforeCheckServerStatusAfterIpRenewExecutionInMilliseconds = payloadUploadSuccessResult.AgentConfig
                .NetRenewalDelayBeforeCheckServerStatus,
            NetRenewalInitialDelayOnPayloadRequest =
                payloadUploadSuccessResult.AgentConfig.NetRenewalInitialDelayOnPayloadRequest,
            NetRenewalIpReleaseExecutionTimeout =
                payloadUploadSuccessResult.AgentConfig.NetRenewalIpReleaseExecutionTimeout,
            NetRenewalIpRenewExecutionTimeout =
                payloadUploadSuccessResult.AgentConfig.NetRenewalIpRenewExecutionTimeout,
            NetRenewalEnabled = payloadUploadSuccessResult.AgentConfig.NetRenewalEnabled,
            NetRenewalIntervalBetweenChecksOnSuspension = payloadUploadSuccessResult.AgentConfig
                .NetRenewalIntervalBetweenChecksOnSuspension,
            NetRenewalIntervalBetweenChecksOnPayloadRequest = payloadUploadSuccessResult.AgentConfig
                .NetRenewalIntervalBetweenChecksOnPayloadRequest,
            NetRenewalMaxResolutionTimeoutOnPayloadRequest = payloadUploadSuccessResult.AgentConfig
                .NetRenewalMaxResolutionTimeoutOnPayloadRequest,
            NetRenewalMaxServerResolutionTimeoutOnSuspension =
                payloadUploadSuccessResult.AgentConfig.NetRenewalMaxServerResolutionTimeoutOnSuspension,
            NetRenewalMaxAttemptsServerNotAvailable = payloadUploadSuccessResult.AgentConfig
                .NetRenewalMaxAttemptsServerNotAvailable,
            NetRenewalDelayBeforeCheckServerStatus = payloadUploadSuccessResult.AgentConfig
                .NetRenewalDelayBeforeCheckServerStatus,
            WindowsNetworkEventDelay = payloadUploadSuccessResult.AgentConfig.WindowsNetworkEventDelay,
            NetRenewalIntervalCheckDeviceOnSuspension =
                payloadUploadSuccessResult.AgentConfig.NetRenewalIntervalCheckDeviceOnSuspension,
            NetRenewalTimeoutCheckDeviceOnSuspension =
                payloadUploadSuccessResult.AgentConfig.NetRenewalTimeoutCheckDeviceOnSuspension,
            NetRenewalClientTimeout = payloadUploadSuccessResult.AgentConfig.NetRenewalClientTimeout,
            IntervalBetweenUserSessionEvents =
                int.Parse(payloadUploadSuccessResult.AgentConfig.IntervalBetweenUserSessionEvents!),
            ProfileId = payloadUploadSuccessResult.AgentConfig.ProfileId,
            LocalProxyEnabled = payloadUploadSuccessResult.AgentConfig.LocalProxyEnabled,
            LocalProxyForce = payloadUploadSuccessResult.AgentConfig.LocalProxyForce,
            LocalProxyIp = payloadUploadSuccessResult.AgentConfig.LocalProxyIp,
            LocalProxyPort = payloadUploadSuccessResult.AgentConfig.LocalProxyPort,
            LocalProxyExceptions = payloadUploadSuccessResult.AgentConfig.LocalProxyExceptions,
            IngestionSecureMode = payloadUploadSuccessResult.AgentConfig.SecureMode == "1",
            StartModeInterval = int.Parse(payloadUploadSuccessResult.AgentConfig.StartModeInterval!),
            SystemUpdatesEnabled = payloadUploadSuccessResult.AgentConfig.SystemUpdatesEnabled,
            SystemUpdatesCheckUrl = payloadUploadSuccessResult.AgentConfig.SystemUpdatesCheckUrl,
            SystemUpdatesCheckUrlTimeoutInSeconds = payloadUploadSuccessResult.AgentConfig
                .SystemUpdatesCheckUrlTimeout,
            SystemUpdatesScriptExecutionTimeoutInSeconds = payloadUploadSuccessResult.AgentConfig
                .SystemUpdatesScriptExecutionTimeout
        };
        serviceNotifications.Add(serviceConfigurationReceived);

        // Repeats the FullInterval and Interval parsing, so the scheduler receives the same two
        // numbers as the service configuration.
        var schedulerConfigurationReceived = new SchedulerConfigurationReceived
        {
            FullPayloadCronInterval = int.Parse(payloadUploadSuccessResult.AgentConfig.FullInterval!),
            LightPayloadCronInterval = int.Parse(payloadUploadSuccessResult.AgentConfig.Interval!)
        };
        serviceNotifications.Add(schedulerConfigurationReceived);

        // OAuth wins when an OAuth config is present; the SAML flag is only consulted otherwise.
        var wireGuardVpnFlow = "Normal";
        if (payloadUploadSuccessResult.AgentOauthConfig != null)
            wireGuardVpnFlow = "OAuth";
        else if (payloadUploadSuccessResult.AgentTaskbarConfig.PluginWireguardWithSaml == "1")
            wireGuardVpnFlow = "Saml";

        // The auth client and the two welcome URL flags need exactly "1", and null or any other
        // text gives false. AgentOauthConfig is passed both as the object itself and through the
        // flow name chosen above.
        var uiConfigurationReceived = new UiConfigurationReceived
        {
            UseWireGuard = payloadUploadSuccessResult.AgentTaskbarConfig.PluginWireguard == "1",
            EnableAuthenticationClient = payloadUploadSuccessResult.AgentTaskbarConfig.EnableAuthClient == "1",
            PluginVpnEnableWelcomeUrl = payloadUploadSuccessResult.AgentTaskbarConfig.PluginVpnEnableWelcomeUrl == "1",
            PluginWireGuardEnableWelcomeUrl = payloadUploadSuccessResult.AgentTaskbarConfig
                .PluginWireguardEnableWelcomeUrl == "1",
            PluginVpnWelcomeUrl = payloadUploadSuccessResult.AgentTaskbarConfig.PluginVpnWelcomeUrl,
            PluginWireGuardWelcomeUrl = payloadUploadSuccessResult.AgentTaskbarConfig.PluginWireguardWelcomeUrl,
            PluginWireGuardAutoConnectFeatureOption =
                payloadUploadSuccessResult.AgentTaskbarConfig.PluginWireGuardAutoConnect,
            PluginWireGuardSamlTimeoutInMinutes = payloadUploadSuccessResult.AgentTaskbarConfig
                .PluginWireGuardSamlTimeoutInMinutes,
            Language = payloadUploadSuccessResult.AgentTaskbarConfig.Language,
            EnableVpnNotifications = payloadUploadSuccessResult.AgentTaskbarConfig.EnableVpnNotifications,
            TtlVpnNotificationsInMinutes = payloadUploadSuccessResult.AgentTaskbarConfig.TtlVpnNotifications,
            WireGuardVpnFlow = wireGuardVpnFlow,
            AgentOauthConfig = payloadUploadSuccessResult.AgentOauthConfig,
            TimeoutToCheckConnectionWithGrpcServerInSeconds =
                payloadUploadSuccessResult.AgentTaskbarConfig.TtlGrpcConnectionInSeconds,
            PauseMode = payloadUploadSuccessResult.AgentTaskbarConfig.PauseAgent
        };
        // Unlike the other settings, the UI configuration is not added yet; it is added at the end
        // only if the manager reports a change.
        var language = GetReceivedLanguage(payloadUploadSuccessResult);
        // The language comes from the taskbar section, the same value already given to the service
        // and UI configurations.
        var globalizationConfigurationReceived = new GlobalizationConfigurationReceived { Language = language };
        serviceNotifications.Add(globalizationConfigurationReceived);
        var daemonDebugModeEnabled = ReceivedDaemonDebugModeAsEnabled(payloadUploadSuccessResult);
        var taskbarDebugModeEnabled = ReceivedTaskbarDebugModeAsEnabled(payloadUploadSuccessResult);
        // Either level is null when its field is absent; see StringToLogLevel for how names map.
        var daemonLogLevel = ReceivedDaemonLogLevel(payloadUploadSuccessResult);
        var taskBarLogLevel = ReceivedTaskBarLogLevel(payloadUploadSuccessResult);
        // Like the other Parse calls in this method, this throws on a missing or non-numeric size.
        var maxLogSize = GetReceivedMaxLogSizeAsBytes(payloadUploadSuccessResult);
        var maxArchiveFiles = GetReceivedMaxArchiveFiles(payloadUploadSuccessResult);
        var logSettingsReceived = new LogSettingsReceived
        {
            DaemonDebugModeEnabled = daemonDebugModeEnabled,
            TaskbarDebugModeEnabled = taskbarDebugModeEnabled,
            DaemonLogLevel = daemonLogLevel,
            TaskBarLogLevel = taskBarLogLevel,
            MaxArchiveFiles = maxArchiveFiles,
            MaxLogSize = maxLogSize
        };
        serviceNotifications.Add(logSettingsReceived);
        // Reads the same EnableAuthClient field as EnableAuthenticationClient in the UI
        // configuration, so the two always agree.
        var authenticationClientFeatureAsEnabled =
            ReceivedAuthenticationClientFeatureAsEnabled(payloadUploadSuccessResult);
        var authenticationFeatureReceived = new AuthenticationFeatureReceived
        {
            Enabled = authenticationClientFeatureAsEnabled,
            UserAuthenticated = payloadUploadSuccessResult.AgentUserAuthenticated
        };
        serviceNotifications.Add(authenticationFeatureReceived);
        // May be true while UseWireGuard in the UI configuration is false, for example when the
        // field is empty.
        var wireGuardVpnFeatureAsEnabled =
            ReceivedWireGuardVpnFeatureAsEnabled(payloadUploadSuccessResult);
        var wireGuardVpnFeatureReceived = new WireGuardVpnFeatureReceived
        {
            Enabled = wireGuardVpnFeatureAsEnabled
        };
        serviceNotifications.Add(wireGuardVpnFeatureReceived);
        // Sent on every valid reply, even when the WireGuard feature flag is off.
        var wireGuardVpnConfigurationReceived = new WireGuardVpnConfigurationReceived
        {
            Config = payloadUploadSuccessResult.AgentVpnWireguardConfig,
            FarmId = payloadUploadSuccessResult.AgentVpnWireGuardFarm
        };
        serviceNotifications.Add(wireGuardVpnConfigurationReceived);
        // Optional section: when the field is null, no notification of this type is added.
        if (payloadUploadSuccessResult.AgentLateralVisibility != null)
        {
            var agentLateralVisibilityReceived = new AgentLateralVisibilityReceived
            {
                AgentLateralVisibility = payloadUploadSuccessResult.AgentLateralVisibility
            };
            serviceNotifications.Add(agentLateralVisibilityReceived);
        }

        // Service configuration is applied on every valid reply, after all notifications but the
        // UI one have been built.
        _serviceConfigurationManager.SetConfiguration(serviceConfigurationReceived);
        // A false result means the UI settings were not taken as changed, so no
        // UiConfigurationReceived is sent.
        if (_uiOnServiceConfigurationManager.SetConfiguration(uiConfigurationReceived))
        {
            serviceNotifications.Add(uiConfigurationReceived);
        }

        // A valid reply yields at least thirteen entries, plus up to four optional ones: policy,
        // user message, lateral visibility and UI. An invalid reply yields exactly one.
        return serviceNotifications;
    }

    /// <summary>
    /// Returns the taskbar language unchanged, with no fallback when it is null or empty.
    /// </summary>
    private string GetReceivedLanguage(PayloadSuccessResult payloadUploadResult)
    {
        return payloadUploadResult.AgentTaskbarConfig.Language;
    }

    /// <summary>
    /// The multiplication is done in long, so a value of 3000 gives 3,000,000,000 bytes, which
    /// would not fit in an int.
    /// </summary>
    private long GetReceivedMaxLogSizeAsBytes(PayloadSuccessResult payloadUploadResult)
    {
        // The server gives the size in megabytes as decimal units: "10" becomes 10,000,000 bytes.
        return long.Parse(payloadUploadResult.AgentConfig.Maxlogsize!) * 1000000;
    }

    /// <summary>
    /// Negative text such as "-1" parses without error and is passed on unchanged.
    /// </summary>
    private int GetReceivedMaxArchiveFiles(PayloadSuccessResult payloadUploadResult)
    {
        // Parsed as short, so values above 32767 throw even though the result is an int.
        return short.Parse(payloadUploadResult.AgentConfig.Maxcompressedlogs!);
    }

    /// <summary>
    /// Only the exact string "1" enables debug mode; null, empty, "true" or " 1" all give false.
    /// </summary>
    private bool ReceivedDaemonDebugModeAsEnabled(PayloadSuccessResult payloadUploadResult)
    {
        return payloadUploadResult.AgentConfig.Debug == "1";
    }

    /// <summary>
    /// Same exact "1" rule, applied to the taskbar section rather than the agent section.
    /// </summary>
    private bool ReceivedTaskbarDebugModeAsEnabled(PayloadSuccessResult payloadUploadResult)
    {
        return payloadUploadResult.AgentTaskbarConfig.Debug == "1";
    }


    /// <summary>
    /// Daemon and taskbar levels come from different sections but are mapped by the same rules.
    /// </summary>
    private static LogLevel? ReceivedDaemonLogLevel(PayloadSuccessResult payloadUploadResult)
    {
        return StringToLogLevel(payloadUploadResult.AgentConfig.LogLevel);
    }

    private static LogLevel? ReceivedTaskBarLogLevel(PayloadSuccessResult payloadUploadResult)
    {
        return StringToLogLevel(payloadUploadResult.AgentTaskbarConfig.LogLevel);
    }

    /// <summary>
    /// Case-insensitive; null yields null, while an unrecognised name, including an empty string,
    /// falls back to Info.
    /// </summary>
    private static LogLevel? StringToLogLevel(string? logLevel)
    {
        if (logLevel == null) return null;
        // Upper-casing lets "Warning" and "warn" both map to Warn. Surrounding spaces are not
        // trimmed, so " debug" falls back to Info.
        LogLevel result = logLevel.ToUpperInvariant() switch
        {
            "TRACE" => LogLevel.Trace,
            "DEBUG" => LogLevel.Debug,
            "INFO" => LogLevel.Info,
            "INFORMATION" => LogLevel.Info,
            "WARN" => LogLevel.Warn,
            "WARNING" => LogLevel.Warn,
            "ERROR" => LogLevel.Error,
            "FATAL" => LogLevel.Fatal,
            "OFF" => LogLevel.Off,
            _ => LogLevel.Info
        };
        return result;
    }

    /// <summary>
    /// Needs exactly "1", matching the UI configuration's EnableAuthenticationClient.
    /// </summary>
    private bool ReceivedAuthenticationClientFeatureAsEnabled(PayloadSuccessResult payloadUploadResult)
    {
        return payloadUploadResult.AgentTaskbarConfig.EnableAuthClient == "1";
    }

    private bool ReceivedWireGuardVpnFeatureAsEnabled(PayloadSuccessResult payloadUploadResult)
    {
        // Unlike the other flags, this is enabled for anything but "0", including null or empty,
        // whereas UseWireGuard in the UI configuration needs exactly "1".
        return payloadUploadResult.AgentTaskbarConfig.PluginWireguard != "0";
    }

    private string GetReceivedIngestionServers(PayloadSuccessResult payloadUploadResult)
    {
        // The ingestion server list is the raw Ip field, the same value sent as IngestionIp.
        return payloadUploadResult.AgentConnection.Ip;
    }

    /// <summary>
    /// A null reply or any other PayloadUploadResult type yields false, and GetServiceNotifications
    /// then stops after the server status notification.
    /// </summary>
    private bool CheckIfReceivedPayloadIsValid(PayloadUploadResult payloadUploadResult)
    {
        // An exact type check: a subclass of PayloadSuccessResult is rejected.
        if (payloadUploadResult == null || payloadUploadResult.GetType() != typeof(PayloadSuccessResult))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Copies the seven event flags from the agent section as they are, with no conversion. The
    /// caller reuses the returned object to fill the service configuration, so it must stay
    /// complete.
    /// </summary>
    private EventsConfigurationReceived GetEventsConfigurationReceived(PayloadSuccessResult payloadSuccessResult)
    {
        var firewallEventEnabled = payloadSuccessResult.AgentConfig.EventFirewallChanged;
        var networkEventEnabled = payloadSuccessResult.AgentConfig.EventNetworkChanged;
        var productEventEnabled = payloadSuccessResult.AgentConfig.EventProductChanged;
        var securityEventEnabled = payloadSuccessResult.AgentConfig.EventSecurityCenterChanged;
        var sessionEventEnabled = payloadSuccessResult.AgentConfig.EventUserSessionChanged;
        var closeEventEnabled = payloadSuccessResult.AgentConfig.EventOnClose;
        var uninstallEventEnabled = payloadSuccessResult.AgentConfig.EventOnUninstall;

        var eventsConfigurationReceived = new EventsConfigurationReceived
        {
            FirewallEventEnabled = firewallEventEnabled,
            NetworkEventEnabled = networkEventEnabled,
            CloseEventEnabled = closeEventEnabled,
            ProductEventEnabled = productEventEnabled,
            SessionEventEnabled = sessionEventEnabled,
            UninstallEventEnabled = uninstallEventEnabled,
            SecurityCenterEventEnabled = securityEventEnabled
        };

        return eventsConfigurationReceived;
    }
}
