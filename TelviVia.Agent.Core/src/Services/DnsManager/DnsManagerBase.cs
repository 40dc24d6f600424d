/*
 * Keeps DNS servers pinned to a target list with a background loop that compares the servers in
 * use against DnsValuesToBeSet and reapplies the target when they differ. Derived classes supply
 * the platform-specific reading, setting, backup and restore, and this class limits backup and
 * restore to macOS. StartDnsCheckerTask and StopDnsCheckerTask share one CancellationTokenSource
 * field, and each start cancels the old source and replaces it with a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Services.PlatformManager;
using SystemWrapper.IO;

namespace TelviVia.Agent.Core.Services.DnsManager
{
    public abstract class DnsManagerBase : IDnsManager
    {
        private const int LocksTimeoutInSeconds = 30;
        /// <summary>
        /// Milliseconds between checks when the caller passes a negative delay, including the
        /// int.MinValue default.
        /// </summary>
        private const int DelayBetweenDnsCheckAttempts = 10000;
        private readonly ILogger<DnsManagerBase> _logger;
        private readonly IFileWrap _fileWrap;
        private readonly IPlatformManager _platformManager;
        private readonly object _dnsCheckerTaskLockObject = new object();
        private Task _dnsCheckerTask;
        /// <summary>
        /// Set and cleared inside DoDnsCheck, so it tracks the loop itself rather than the task
        /// returned by StartNew.
        /// </summary>
        private bool _dnsCheckerTaskRunning;
        private CancellationTokenSource _dnsCheckerTaskCancellationTokenSource;
        protected const string DnsBackupFileName = "Dns.backup";
        protected string DnsBackupFilePath;

        /// <summary>
        /// Not assigned in this class; when it is null, the checker loop exits at its next pass.
        /// </summary>
        protected List<string> DnsValuesToBeSet;
        
        public abstract Task<bool> SetDnsServers(List<string> serversList, string interfaceName = null, string address = null, List<string> allowedIps = null);
        public abstract string[] GetUsingDnsServers();
        protected abstract void SaveCurrentDnsSetup(List<string> wireGuardServersList = null);
        protected abstract Task<bool> RestoreDns();

        protected DnsManagerBase(
            ILogger<DnsManagerBase> logger,
            IFileWrap fileWrap,
            IPlatformManager platformManager)
        {
            _logger = logger;
            _fileWrap = fileWrap;
            _platformManager = platformManager;

            _dnsCheckerTaskCancellationTokenSource = new CancellationTokenSource();
        }
        
        /// <summary>
        /// Cancels the current token without taking the start lock; a null or already cancelled
        /// source makes this a no-op. The loop then ends either at its pending Task.Delay, which
        /// throws on cancellation, or at its next token check.
        /// </summary>
        public void StopDnsCheckerTask()
        {
            var cancellationTokenSource = _dnsCheckerTaskCancellationTokenSource;
            if (cancellationTokenSource == null || cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            
            _dnsCheckerTaskCancellationTokenSource.Cancel();
            _logger.LogInformation("Cancelling Dns checker task");
        }

        public void StartDnsCheckerTask(int delayBetweenAttempts = int.MinValue)
        {
            // Waits up to 30 seconds for the lock and silently gives up if another start holds it
            // that long.
            if (!Monitor.TryEnter(_dnsCheckerTaskLockObject, TimeSpan.FromSeconds(LocksTimeoutInSeconds)))
            {
                return;
            }
            
            try
            {
                // A second start is ignored while the loop is alive. The outer task from StartNew
                // completes once the async lambda first yields, so the running flag is what
                // decides.
                if (_dnsCheckerTask != null
                    && _dnsCheckerTask.Status != TaskStatus.Canceled
                    && _dnsCheckerTask.Status != TaskStatus.Faulted
                    && _dnsCheckerTaskRunning)
                {
                    _logger.LogWarning("Local dns check task running");
                    return;
                }

                var cancellationTokenSource = _dnsCheckerTaskCancellationTokenSource;
                if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
                {
                    // An earlier loop is told to stop before its replacement is created.
                    _dnsCheckerTaskCancellationTokenSource.Cancel();
                }

                if (delayBetweenAttempts < 0)
                {
                    // For example, StartDnsCheckerTask() uses 10000 ms, StartDnsCheckerTask(5000)
                    // keeps 5000, and 0 checks without waiting.
                    delayBetweenAttempts = DelayBetweenDnsCheckAttempts;
                }
                        
                _dnsCheckerTaskCancellationTokenSource = new CancellationTokenSource();
                _logger.LogInformation("Local dns check task initialized");
                // The loop keeps its own token, not the field that a later start replaces.
                var cancellationToken = _dnsCheckerTaskCancellationTokenSource.Token;
                _dnsCheckerTask = new TaskFactory().StartNew(async() => await DoDnsCheck(delayBetweenAttempts, cancellationToken), 
                    cancellationToken, 
                    TaskCreationOptions.LongRunning, 
                    TaskScheduler.Default);
            }
            finally
            {
                Monitor.Exit(_dnsCheckerTaskLockObject);
            }
        }

        public void CreateDnsBackupIfNecessary(List<string> wireGuardServersList = null)
        {
            // Backups are made only on macOS; elsewhere the call just logs.
            if (!_platformManager.IsMacOs())
            {
                _logger.LogInformation("Dns manager not supported on this platform");
                return;
            }
            
            SaveCurrentDnsSetup(wireGuardServersList);
        }

        public async Task<bool> RestoreDnsFromBackup()
        {
            if (_platformManager.IsMacOs())
            {
                return await RestoreDns();
            }
            
            _logger.LogInformation("Dns manager not supported on this platform");
            // There is nothing to restore on other platforms, so the call reports success.
            return true;
        }

        public void RemoveDnsBackup()
        {
            // This has no platform check; DnsBackupFilePath is whatever path a derived class
            // stored, and a missing file is ignored.
            if (!_fileWrap.Exists(DnsBackupFilePath))
            {
                return;
            }
            
            _fileWrap.Delete(DnsBackupFilePath);
            _logger.LogInformation("Dns backup file successfully deleted");
        }
        
        private async Task DoDnsCheck(int delayBetweenAttempts, CancellationToken cancellationToken)
        {
            try
            {
                _dnsCheckerTaskRunning = true;

                while (true)
                {
                    _logger.LogDebug($"Waiting {delayBetweenAttempts}ms to retry dns check.");
                    // The loop waits first, so the first comparison comes one full delay after
                    // start; cancellation makes Task.Delay throw, which ends the loop through the
                    // finally block.
                    await Task.Delay(delayBetweenAttempts, cancellationToken);

                    if (cancellationToken.IsCancellationRequested || DnsValuesToBeSet == null)
                    {
                        break;
                    }

                    var usingDnsServers = GetUsingDnsServers();
                    _logger.LogDebug("Using Dns servers: " + string.Join(';', usingDnsServers) + 
                                     " Dns servers to set: " + string.Join(';', DnsValuesToBeSet));
                    
                    if (!string.Join(';', usingDnsServers).Equals(string.Join(';', DnsValuesToBeSet)))
                    {
                        _logger.LogWarning("Dns is not configured correctly. Modifying servers to " +
                                           string.Join(';', DnsValuesToBeSet));

                        // This is re-checked right before writing, so a stop or a cleared target
                        // list arriving after the comparison prevents one more write.
                        if (cancellationToken.IsCancellationRequested || DnsValuesToBeSet == null)
                        {
                            break;
                        }

                        await SetDnsServers(DnsValuesToBeSet);
                    }
                }
            }
            finally
            {
                // The flag is reset on every exit, including cancellation and exceptions, so a
                // later start is not blocked by a stale value.
                _dnsCheckerTaskRunning = false;
            }
        }
    }
}
