/*
 * Declares DNS handling: creating and removing a backup, restoring from it, setting servers,
 * reading the servers in use, and starting or stopping a checker task.
 */
namespace TelviVia.Agent.Core.Services.DnsManager
{
    public interface IDnsManager
    {
        void CreateDnsBackupIfNecessary(List<string>? wireGuardServersList = null);
        Task<bool> RestoreDnsFromBackup();
        Task<bool> SetDnsServers(List<string> serversList,
                               string? interfaceName = null,
                               string? address = null,
                               List<string>? allowedIps = null);
        string[] GetUsingDnsServers();
        void RemoveDnsBackup();
        void StopDnsCheckerTask();
        /// <summary>
        /// When the argument is omitted, delayBetweenAttempts arrives as int.MinValue rather than a
        /// real delay.
        /// </summary>
        void StartDnsCheckerTask(int delayBetweenAttempts = int.MinValue);
    }
}
