/*
 * Notification tagged VlanInformationReceived that carries two VLAN identifiers as strings, VlanId
 * and VlanIdNext.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class VlanInformationReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } = ServiceNotificationEnum.VlanInformationReceived;
        public string VlanId { get; set; }
        public string VlanIdNext { get; set; }
    }
}
