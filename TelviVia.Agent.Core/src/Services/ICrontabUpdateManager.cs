/*
 * Restores the crontab file and returns a bool result.
 */
namespace TelviVia.Agent.Core.Services
{
    public interface ICrontabUpdateManager
    {
        bool RecoverCrontabFile();
    }
}
