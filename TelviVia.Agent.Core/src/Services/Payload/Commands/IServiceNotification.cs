/*
 * Defines the notification type that IPayloadParser returns: each notification exposes a settable
 * kind taken from ServiceNotificationEnum.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public interface IServiceNotification
    {
        ServiceNotificationEnum ServiceNotificationType { get; set; }
    }

    /// <summary>
    /// Members take implicit values from 0 upward in declaration order, so PolicyChanged is 0 and
    /// the default; inserting a member shifts every later value wherever these are stored as
    /// numbers.
    /// </summary>
    public enum ServiceNotificationEnum
    {
        PolicyChanged,
        VlanInformationReceived,
        PayloadTimeChanged,
        AuthenticationFeatureReceived,
        LogSettingsReceived,
        EventsConfigurationReceived,
        WireGuardVpnConfigurationReceived,
        WireGuardVpnConfigurationChanged,
        WireGuardVpnFeatureReceived,
        SchedulerConfigurationReceived,
        ServerConfigurationReceived,
        ServerStatusReceived,
        ServiceConfigurationReceived,
        UiConfigurationReceived,
        UpdateInformationReceived,
        SendUserAlert,
        GlobalizationConfigurationReceived,
        AgentLateralVisibilityScanReceived,
        PolicyUserMessageChanged,
        OpenVpnConfigurationReceived,
        OpenVpnConfigurationChanged,
        OpenVpnFeatureReceived
    }
}
