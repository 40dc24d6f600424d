/*
 * Declares proxy activation for a Server, with an optional backup flag and delay, plus controls
 * for the status checker and backup restore tasks.
 */
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Services.LocalProxy
{
    public interface ILocalProxyManager
    {
        Task ActivateProxyIfNecessary(Server server, bool makeBackup = true, int delayBetweenAttempts = int.MinValue);
        void StopProxyStatusCheckerTask();
        void StartLocalProxyBackupRestoreTask();
    }
}
