/*
 * Declares session tracking: initialization, getters for user and domain, a checker task, osquery
 * results for the active user, and handling of SessionChangeDescription values.
 */
using TelviVia.Agent.Core.Models.OsQuery;
using System.ServiceProcess;
using System.Threading;

namespace TelviVia.Agent.Core.Services.SessionData
{
    public interface ISessionDataManager
    {
        Task InitializeSessionData();
        string GetProcessOwnerName();
        string GetLoggedUserName();
        string GetLoggedDomain();
        /// <summary>
        /// The parameters come domain first, then userName, the reverse of the order in the method
        /// name.
        /// </summary>
        void SetLoggedUserNameAndDomain(string domain, string userName);
        /// <summary>
        /// The callback returns a Task, so the consumer can do asynchronous work for each
        /// SessionChangeEvent.
        /// </summary>
        void ConfigureCallbacks(Func<SessionChangeEvent, Task> sessionChangeCallback);
        void StartCheckerTask(CancellationToken cancellationToken);
        OsQueryResult GetUserActiveOsQueryResults();
        void OnSessionChange(SessionChangeDescription sessionChangeDescription);
    }
}
