/*
 * Declares server handling: configuring servers from one string, reading them as a queue, checking
 * availability and states, and registering callbacks for status and configuration changes.
 */
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Services
{
    public interface IServerManager : INotificationAwareService
    {
        /// <summary>
        /// ConfigureServers and GetServerStates both return their results as a List of booleans.
        /// </summary>
        Task<List<bool>> ConfigureServers(string servers, bool checkServerStatus = false);
        void ConfigureCallbacks(Action<List<Server>> serverStatusReceivedCallback,
                              Func<List<bool>, string, Task> serverConfigurationChangedCallback);
        Task<Queue<Server>> GetServers(bool onlyActiveServer = false, int clientTimeoutInSeconds = 0);
        Task<bool> HasAvailableServer();
        Task<List<bool>> GetServerStates(string? servers = null);
    }
}
