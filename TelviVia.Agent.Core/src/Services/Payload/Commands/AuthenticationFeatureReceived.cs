/*
 * Notification tagged AuthenticationFeatureReceived: a required Enabled flag, plus a nullable
 * UserAuthenticated that can stay unset.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class AuthenticationFeatureReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.AuthenticationFeatureReceived;

        public bool Enabled { get; set; }
        public bool? UserAuthenticated { get; set; }
    }
}
