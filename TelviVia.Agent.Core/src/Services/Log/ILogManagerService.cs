/*
 * Declares moving the UI logger location and registering a callback that takes a boolean.
 */
namespace TelviVia.Agent.Core.Services.Log
{
    public interface ILogManagerService : INotificationAwareService
    {
        void ChangeUILoggerFromAppDataToUserProfile();
        void ConfigureCallbacks(Action<bool> uiLoggerChangedCallback);
    }
}
