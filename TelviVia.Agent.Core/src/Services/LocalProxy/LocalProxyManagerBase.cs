/*
 * Applies a machine-level local proxy setting and undoes it when the proxy stops answering.
 * Activation reloads configuration, stops any running restore loop, saves the current setting per
 * logged-in user into a JSON backup file, applies the setup supplied by the derived class, and
 * starts a background loop. Every interval that loop probes the server's status URL through the
 * proxy. On success it re-applies the setting if it is missing or, with forcing on, if it drifted.
 * On failure it restores the backup. A separate restore loop retries restoring until it reaches a
 * final result, and both loops share token sources and running flags guarded by Monitor locks with
 * a 30 second timeout.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using SystemWrapper.IO;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Services.LocalProxy
{
    /// <summary>
    /// LocalProxyManagerBase
    /// </summary>
    public abstract class LocalProxyManagerBase : ILocalProxyManager
    {
        /// <summary>
        /// The max attempts to get configuration
        /// </summary>
        private const int MaxAttemptsToGetConfiguration = 20;

        /// <summary>
        /// The timeout between attempts to get a configuration in milliseconds
        /// </summary>
        private const int TimeoutBetweenAttemptsToGetConfigurationMs = 100;

        /// <summary>
        /// the proxy check HttpClient timeout in milliseconds
        /// </summary>
        private const int ProxyHttpClientTimeout = 5000;

        /// <summary>
        /// The delay between proxy connection attempts (in milliseconds)
        /// </summary>
        private const int DelayBetweenProxyConnectionAttempts = 10000;

        /// <summary>
        /// The delay between proxy restore attempts (in milliseconds)
        /// </summary>
        private const int DelayBetweenProxyRestoreAttempts = 10000;

        /// <summary>
        /// The locks timeout in seconds
        /// </summary>
        private const int LocksTimeoutInSeconds = 30;

        /// <summary>
        /// The local proxy backup file name
        /// </summary>
        protected const string LocalProxyBackupFileName = "LocalProxy.backup";

        /// <summary>
        /// The use automatic local proxy
        /// </summary>
        protected const bool UseAutomaticLocalProxy = false;

        /// <summary>
        /// The ingestion configuration
        /// </summary>
        protected IngestionConfiguration IngestionConfiguration;

        /// <summary>
        /// The local proxy configuration
        /// </summary>
        protected LocalProxyConfiguration LocalProxyConfiguration;

        /// <summary>
        /// The service configuration
        /// </summary>
        protected ServiceConfiguration ServiceConfiguration;

        /// <summary>
        /// The server manager
        /// </summary>
        protected readonly IServerManager ServerManager;

        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger<LocalProxyManagerBase> _logger;

        /// <summary>
        /// The service configuration manager
        /// </summary>
        private readonly IServiceConfigurationManager _serviceConfigurationManager;

        /// <summary>
        /// The file wrap
        /// </summary>
        private readonly IFileWrap _fileWrap;

        /// <summary>
        /// The HTTP client wrapper
        /// </summary>
        private readonly IHttpClientWrapper _httpClientWrapper;

        /// <summary>
        /// The is proxy configured
        /// </summary>
        private bool _isProxyConfigured;

        /// <summary>
        /// The local proxy status checker task
        /// </summary>
        private Task _proxyStatusCheckerTask;

        /// <summary>
        /// The local proxy status checker task is running
        /// </summary>
        private bool _proxyStatusCheckerTaskRunning;

        /// <summary>
        /// The local proxy status checker task cancellation token source
        /// </summary>
        private CancellationTokenSource _proxyStatusCheckerTaskCancellationTokenSource;

        /// <summary>
        /// The proxy backup restore task
        /// </summary>
        private Task _proxyBackupRestoreTask;

        /// <summary>
        /// The local proxy backup restore task is running
        /// </summary>
        private bool _proxyBackupRestoreTaskRunning;

        /// <summary>
        /// The local proxy backup restore task cancellation token source
        /// </summary>
        private CancellationTokenSource _proxyBackupRestoreTaskCancellationTokenSource;

        /// <summary>
        /// The last used server
        /// </summary>
        private Server _lastUsedServer;

        /// <summary>
        /// The _server status URL
        /// </summary>
        private string _serverStatusUrl = "";

        /// <summary>
        /// The local proxy backup file path
        /// </summary>
        protected string LocalProxyBackupFilePath;

        /// <summary>
        /// The proxy check request counter
        /// </summary>
        private int _proxyCheckRequestCounter;

        /// <summary>
        /// The proxy status checker task lock object
        /// </summary>
        private readonly object _proxyStatusCheckerTaskLockObject = new object();

        /// <summary>
        /// The proxy backup restore task lock object
        /// </summary>
        private readonly object _proxyBackupRestoreTaskLockObject = new object();

        /// <summary>
        /// Gets the local proxy setup.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <returns></returns>
        protected abstract ILocalProxySetup GetLocalProxySetup(Server server);

        /// <summary>
        /// Gets the current local proxy setup.
        /// </summary>
        /// <returns></returns>
        protected abstract ILocalProxySetup GetCurrentLocalProxySetup();

        /// <summary>
        /// Gets the name of the logged user.
        /// </summary>
        /// <returns></returns>
        protected abstract string GetLoggedUserName();

        /// <summary>
        /// Sets the local proxy setup.
        /// </summary>
        /// <param name="localProxySetup">The local proxy setup.</param>
        /// <returns></returns>
        protected abstract bool SetLocalProxySetup(ILocalProxySetup localProxySetup);

        /// <summary>
        /// CLeans the local proxy setup.
        /// </summary>
        /// <returns>LocalProxySetup</returns>
        protected abstract ILocalProxySetup CleanLocalProxySetup();

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalProxyManagerBase" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="serviceConfigurationManager">The service configuration manager</param>
        /// <param name="serverManager">The server manager</param>
        /// <param name="fileWrap">The file wrap</param>
        /// <param name="httpClientWrapper">The HTTP client wrapper</param>
        protected LocalProxyManagerBase(ILogger<LocalProxyManagerBase> logger, IServiceConfigurationManager serviceConfigurationManager, IServerManager serverManager, IFileWrap fileWrap, IHttpClientWrapper httpClientWrapper)
        {
            this._logger = logger;
            this._serviceConfigurationManager = serviceConfigurationManager;
            this.ServerManager = serverManager;
            this._fileWrap = fileWrap;
            this._httpClientWrapper = httpClientWrapper;
            // Both token sources start uncancelled, so the cancel paths and the first start of
            // each loop always find a live source to cancel and replace.
            this._proxyStatusCheckerTaskCancellationTokenSource = new CancellationTokenSource();
            this._proxyBackupRestoreTaskCancellationTokenSource = new CancellationTokenSource();

            // Each GetConfiguration call can block this thread for about 2 seconds while the value
            // is null, so construction can take around 6 seconds when configuration is not yet
            // available; these fields are loaded again on every ActivateProxyIfNecessary call.
            this.LocalProxyConfiguration = this.GetConfiguration<LocalProxyConfiguration>();
            this.IngestionConfiguration = this.GetConfiguration<IngestionConfiguration>();
            this.ServiceConfiguration = this.GetConfiguration<ServiceConfiguration>();
        }

        /// <summary>
        /// Activates the proxy.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="makeBackup">if set to <c>true</c> [make backup].</param>
        /// <param name="delayBetweenAttempts">The delay between attempts.</param>
        public async Task ActivateProxyIfNecessary(Server server, bool makeBackup = true, int delayBetweenAttempts = int.MinValue)
        {
            // Every failure below is logged and swallowed, so callers, including the status loop
            // that calls back into this method, never receive an exception from it.
            try
            {
                // Get configurations
                LocalProxyConfiguration = GetConfiguration<LocalProxyConfiguration>();
                IngestionConfiguration = GetConfiguration<IngestionConfiguration>();
                ServiceConfiguration = GetConfiguration<ServiceConfiguration>();

                // Cancel Proxy restore task
                if (_proxyBackupRestoreTask != null && _proxyBackupRestoreTask.Status != TaskStatus.Canceled && _proxyBackupRestoreTask.Status != TaskStatus.Faulted)
                {
                    // The restore loop is cancelled only while its running flag is set, because
                    // activating the proxy and restoring the backup would otherwise fight over the
                    // same setting; cancelling makes its pending Task.Delay throw or its next
                    // iteration stop.
                    if (_proxyBackupRestoreTaskRunning)
                    {
                        if (_proxyBackupRestoreTaskCancellationTokenSource is { IsCancellationRequested: false })
                        {
                            _proxyBackupRestoreTaskCancellationTokenSource.Cancel();
                            _logger.LogInformation("Cancelling Proxy restore task");
                        }
                    }
                }

                // Base behaviour
                if (this.LocalProxyConfiguration == null)
                {
                    this._logger.LogError("LocalProxyConfiguration with null value.");
                    return;
                }

                // When disabled, the method returns before touching the backup, the setting or the
                // status loop, so a loop started earlier keeps running with its previous URL.
                if (!this.LocalProxyConfiguration.LocalProxyEnabled)
                {
                    this._logger.LogDebug("Proxy not configured because it is disabled.");
                    return;
                }

                // The derived class computes the setup for this server; a null result aborts
                // before _lastUsedServer and the status URL are changed.
                var localProxyConfigurationToSet = this.GetLocalProxyConfigurationToSet(server);

                if (localProxyConfigurationToSet == null)
                {
                    this._logger.LogError("Proxy is not configured because the required configuration cannot be calculate.");
                    return;
                }

                // The status loop re-activates with this stored server, so it is set before the
                // loop can call back into this method.
                this._lastUsedServer = server;
                // The probe URL is the https scheme, the scheme delimiter, the server's Address as
                // given and a fixed status path; an Address of host:port gives the https scheme,
                // then host:port, then /status/. A null server throws here and is logged by the
                // catch below.
                var localProxyCheckUrl = new StringBuilder();
                localProxyCheckUrl.Append(Uri.UriSchemeHttps);
                localProxyCheckUrl.Append(Uri.SchemeDelimiter);
                localProxyCheckUrl.Append(server.Address);
                localProxyCheckUrl.Append("/status/");
                _serverStatusUrl = localProxyCheckUrl.ToString();

                // Make backup
                if (makeBackup && !this.CreateLocalProxyBackup())
                {
                    // A failed backup only logs a warning and the proxy is still applied, so a
                    // later restore finds no entry for the user and takes the comparison path in
                    // RestoreLocalProxyFromBackup.
                    this._logger.LogWarning("Local proxy backup could not be created.");
                }

                // Activate proxy
                if (this.SetLocalProxySetup(localProxyConfigurationToSet))
                {
                    // This flag decides what the status loop does: true lets it restore on a
                    // failed probe, false makes it activate again on a successful one.
                    this._isProxyConfigured = true;

                    this._logger.LogInformation("Local proxy has been configured successfully.");
                    this._logger.LogDebug(localProxyConfigurationToSet.ToString());
                }
                else
                {
                    // The status loop is still started below after a failed apply, so while
                    // _isProxyConfigured is false it retries activation once a probe succeeds.
                    this._logger.LogError("Local proxy could not be configured.");
                }

                // Start proxy status checker task
                if (this._proxyStatusCheckerTask == null || this._proxyStatusCheckerTask.Status == TaskStatus.Canceled || this._proxyStatusCheckerTask.Status == TaskStatus.Faulted || !this._proxyStatusCheckerTaskRunning)
                {
                    // Negative values, including the int.MinValue default, select the 10000 ms
                    // constant; 0 is kept and makes the loop probe without waiting, and 2500
                    // probes every 2.5 seconds.
                    if (delayBetweenAttempts < 0)
                    {
                        delayBetweenAttempts = DelayBetweenProxyConnectionAttempts;
                    }

                    this.StartProxyStatusCheckerTask(delayBetweenAttempts);
                }
                else
                {
                    // This branch is taken whenever the status loop calls back into this method,
                    // since its running flag is true at that moment, so the loop never spawns a
                    // second copy of itself.
                    this._logger.LogWarning("Local proxy status check task running");
                }
            }
            catch (Exception ex)
            {
                this._logger.LogException(ex);
            }
        }

        /// <summary>
        /// Stops the proxy status checker task.
        /// </summary>
        public void StopProxyStatusCheckerTask()
        {
            // Only requests cancellation; the loop ends at its pending Task.Delay or its next
            // cancellation check, and its running flag is cleared in its finally block.
            if (this._proxyStatusCheckerTaskCancellationTokenSource is { IsCancellationRequested: false } )
            {
                _proxyStatusCheckerTaskCancellationTokenSource.Cancel();
                this._logger.LogInformation("Cancelling Proxy status checker task");
            }
        }

        /// <summary>
        /// Starts the local proxy backup restore task.
        /// </summary>
        public void StartLocalProxyBackupRestoreTask()
        {
            // Try get lock
            if (!Monitor.TryEnter(this._proxyBackupRestoreTaskLockObject, TimeSpan.FromSeconds(LocksTimeoutInSeconds)))
            {
                // If the lock is not obtained within 30 seconds the request is dropped without any
                // log entry.
                return;
            }

            try
            {
                // The status loop is cancelled first so it cannot re-apply the proxy while the
                // backup is being restored.
                if ( this._proxyStatusCheckerTaskCancellationTokenSource is { IsCancellationRequested: false } )
                {
                    this._proxyStatusCheckerTaskCancellationTokenSource?.Cancel();
                }

                // StartNew with an async delegate returns a task that completes at the delegate's
                // first await, so its Status alone does not show whether the loop still runs; the
                // running flag set inside the loop decides whether a second start is refused.
                if (this._proxyBackupRestoreTask is { Status: not TaskStatus.Canceled } and { Status: not TaskStatus.Faulted })
                {
                    if (this._proxyBackupRestoreTaskRunning)
                    {
                        this._logger.LogInformation("Local proxy backup restore task running");
                        return;
                    }
                }

                // The previous source is cancelled before it is replaced, so anything still
                // waiting on the old token wakes up cancelled.
                if (this._proxyBackupRestoreTaskCancellationTokenSource is { IsCancellationRequested: false })
                {
                    this._proxyBackupRestoreTaskCancellationTokenSource.Cancel();
                }
                this._proxyBackupRestoreTaskCancellationTokenSource = new CancellationTokenSource();
                // LongRunning gives the start of the loop a dedicated thread instead of a thread
                // pool slot.
                this._proxyBackupRestoreTask = Task.Factory.StartNew(this.ProxyBackupRestoreTask, this._proxyBackupRestoreTaskCancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                this._logger.LogException(ex);
            }
            finally
            {
                // Released in finally, so the early return for an already running loop also frees
                // the lock.
                Monitor.Exit(this._proxyBackupRestoreTaskLockObject);
            }
        }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <typeparam name="T">Generic type of the returned configuration</typeparam>
        /// <returns></returns>
        protected T GetConfiguration<T>()
        {
            // One call plus up to 20 retries 100 ms apart: i passes the check for the values 0 to
            // 19. A configuration that never arrives costs 21 calls and about 2000 ms of
            // Thread.Sleep on the calling thread, and then null is returned.
            T configuration = this._serviceConfigurationManager.Get<T>();

            int i = 0;
            while(configuration == null && i++ < MaxAttemptsToGetConfiguration)
            {
                Thread.Sleep(TimeoutBetweenAttemptsToGetConfigurationMs);
                configuration = this._serviceConfigurationManager.Get<T>();
            }

            return configuration;
        }

        /// <summary>
        /// Proxy backup restore task.
        /// </summary>
        private async Task ProxyBackupRestoreTask()
        {
            try
            {
                // The flag is set inside the task so the starters can tell a live loop from a
                // finished one, and the finally block below resets it on every exit path.
                this._proxyBackupRestoreTaskRunning = true;
                this._logger.LogInformation("Local proxy backup restore task initialized");

                // Restore LocalProxa from backup
                bool retry = true;
                do
                {
                    // Checked before each attempt, so a cancellation requested between delays
                    // stops the loop without another restore.
                    if (this._proxyBackupRestoreTaskCancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }

                    this._logger.LogInformation("Trying to restore local proxy backup");
                    var localProxyRestoreResult = RestoreLocalProxyFromBackup();
                    var localProxyRestoreResultLog = LocalProxyRestoreResultToLogString(localProxyRestoreResult);
                    // Only transient outcomes retry: an unreadable setup, a read-back mismatch or
                    // an exception. NotRestoredButOk, RestoredFromBackup and IsNotTelreVoProxy end
                    // the loop, so a proxy set by someone else is left untouched.
                    if (localProxyRestoreResult == LocalProxyRestoreResult.CannotBeChecked ||
                        localProxyRestoreResult == LocalProxyRestoreResult.BackupCouldNotBeRestored ||
                        localProxyRestoreResult == LocalProxyRestoreResult.UncontrolledError)
                    {
                        // TimeSpan.Seconds is only the seconds component; it equals the total here
                        // because 10000 ms is under a minute, so the log reads 10 seconds.
                        this._logger.LogWarning($"{localProxyRestoreResultLog} Will retry after {TimeSpan.FromMilliseconds(DelayBetweenProxyRestoreAttempts).Seconds} seconds");
                        // Cancelling the token makes this delay throw TaskCanceledException, which
                        // the handler below treats as a normal stop.
                        await Task.Delay(DelayBetweenProxyRestoreAttempts, this._proxyBackupRestoreTaskCancellationTokenSource.Token);
                    }
                    else
                    {
                        this._logger.LogInformation(localProxyRestoreResultLog);
                        retry = false;
                    }
                } while(retry);

                this._logger.LogInformation("Local proxy backup restore task completed");
            }
            catch (TaskCanceledException)
            {
                this._logger.LogWarning("Local proxy backup restore task canceled by token");
            }
            catch (Exception ex)
            {
                this._logger.LogWarning("Local proxy backup restore task canceled by exception");
                this._logger.LogException(ex);
            }
            finally
            {
                this._proxyBackupRestoreTaskRunning = false;
            }
        }

        /// <summary>
        /// Restores the local proxy.
        /// </summary>
        /// <returns></returns>
        private LocalProxyRestoreResult RestoreLocalProxyFromBackup()
        {
            try
            {
                // Starts from a cleaned setup, so if reading the backup throws before the
                // assignment, the cleaned setup rather than null is what gets applied.
                var proxySetupToRestore = this.CleanLocalProxySetup();

                bool backupReadedFromFile = false;

                try
                {
                    // Read backup from file
                    proxySetupToRestore = GetLoggedUserProxyBackupFromFile();

                    if (proxySetupToRestore != null)
                    {
                        backupReadedFromFile = true;
                        this._logger.LogDebug("LocalProxy backup read successfully.");
                    }
                    else
                    {
                        this._logger.LogDebug("LocalProxy backup not exists.");
                        proxySetupToRestore = this.CleanLocalProxySetup();
                    }
                }
                catch (Exception ex)
                {
                    this._logger.LogError("Unexpected error reading LocalProxy backup");
                    this._logger.LogException(ex);
                }

                // With no backup there is no saved setting to return to. The cleaned setup is
                // applied only if the current setting still matches what this agent would set; a
                // setting changed by someone else is reported as IsNotTelreVoProxy and kept.
                if (!backupReadedFromFile)
                {
                    // Check if restore is needed
                    ILocalProxySetup localProxyConfigurationToSet = this.GetLocalProxyConfigurationToSet(null);
                    if (localProxyConfigurationToSet == null)
                    {
                        return LocalProxyRestoreResult.NotRestoredButOk;
                    }

                    var currentLocalProxySetup = this.GetCurrentLocalProxySetup();
                    if (currentLocalProxySetup == null)
                    {
                        return LocalProxyRestoreResult.CannotBeChecked;
                    }
                    // Both sides get defaults in place of nulls before StringsEquals, so a null
                    // field on one side and its default on the other do not count as a difference.
                    currentLocalProxySetup.SetNullsToDefaults();

                    localProxyConfigurationToSet.SetNullsToDefaults();
                    if (!currentLocalProxySetup.StringsEquals(localProxyConfigurationToSet))
                    {
                        this._logger.LogDebug($"ToSet: {localProxyConfigurationToSet}");
                        this._logger.LogDebug($"Current: {currentLocalProxySetup}");

                        return LocalProxyRestoreResult.IsNotTelreVoProxy;
                    }
                }

                // Restore proxy
                if (this.SetLocalProxySetup(proxySetupToRestore))
                {
                    // The setting is read back and compared with what was written; a mismatch
                    // returns BackupCouldNotBeRestored, which the restore loop retries.
                    var currentLocalProxySetup = this.GetCurrentLocalProxySetup();
                    if (currentLocalProxySetup == null)
                    {
                        return LocalProxyRestoreResult.CannotBeChecked;
                    }

                    currentLocalProxySetup.SetNullsToDefaults();
                    if (!proxySetupToRestore.StringsEquals(currentLocalProxySetup))
                    {
                        this._logger.LogDebug(proxySetupToRestore.ToString());
                        this._logger.LogDebug(currentLocalProxySetup.ToString());

                        return LocalProxyRestoreResult.BackupCouldNotBeRestored;
                    }

                    // The user's backup entry is removed and _isProxyConfigured cleared only after
                    // a verified restore. The status loop then stops restoring and, on its next
                    // successful probe, activates again with a fresh backup.
                    this.ClearLoggedUserProxyBackup();
                    this._isProxyConfigured = false;
                    this._logger.LogDebug(proxySetupToRestore.ToString());

                    return LocalProxyRestoreResult.RestoredFromBackup;
                }
                else
                {
                    // SetLocalProxySetup reported failure; this is treated as transient and the
                    // restore loop tries again.
                    return LocalProxyRestoreResult.UncontrolledError;
                }
            }
            catch (Exception ex)
            {
                this._logger.LogException(ex);
                return LocalProxyRestoreResult.UncontrolledError;
            }
        }

        /// <summary>
        /// Gets the local proxy to configuration.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <returns></returns>
        private ILocalProxySetup GetLocalProxyConfigurationToSet(Server server)
        {
            // Repeats the null and enabled checks so callers with no checks of their own, such as
            // the restore path and the force comparison, get null instead of a setup when the
            // proxy is off.
            if (this.LocalProxyConfiguration == null)
            {
                this._logger.LogWarning("LocalProxyConfiguration with null value.");
                return null;
            }

            if (!this.LocalProxyConfiguration.LocalProxyEnabled)
            {
                this._logger.LogDebug("LocalProxy is disabled.");
                return null;
            }

            // server may be null here when called from the restore and force paths.
            return this.GetLocalProxySetup(server);
        }

        /// <summary>
        /// Creates the local proxy backup.
        /// </summary>
        /// <returns></returns>
        private bool CreateLocalProxyBackup()
        {
            try
            {
                // Captures the setting in effect before activation; a null read saves nothing, and
                // the caller only logs a warning.
                ILocalProxySetup localProxySetup = this.GetCurrentLocalProxySetup();
                if (localProxySetup == null)
                {
                    return false;
                }

                if (this.SetLoggedUserProxyBackup(localProxySetup) == false)
                {
                    return false;
                }

                this._logger.LogInformation("Local proxy backup created correctly");
                this._logger.LogDebug(localProxySetup.ToString());
                return true;
            }
            catch (Exception ex)
            {
                this._logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Sets the logged user proxy backup.
        /// </summary>
        /// <param name="localProxySetup">The local proxy setup.</param>
        /// <returns></returns>
        private bool SetLoggedUserProxyBackup(ILocalProxySetup localProxySetup)
        {
            try
            {
                // Entries are keyed by user name, so an empty name means no backup is written at
                // all.
                var loggedUser = this.GetLoggedUserName();
                if (loggedUser == "")
                {
                    return false;
                }

                // The whole file is read so this user's entry can be replaced or added while other
                // users' entries are written back unchanged; an unreadable file yields a new,
                // empty backup.
                LocalProxyBackup localProxyBackup = this.GetLocalProxyBackups();

                // Set LocalProxyBackup to file
                if (localProxyBackup.ProxyBackups.ContainsKey(loggedUser))
                {
                    localProxyBackup.ProxyBackups[loggedUser] = localProxySetup;
                }
                else
                {
                    localProxyBackup.ProxyBackups.Add(loggedUser, localProxySetup);
                }

                // TypeNameHandling.Auto records the concrete setup type in the JSON, so
                // GetLocalProxyBackups, which uses the same setting, can rebuild the
                // interface-typed entries as that type.
                this._fileWrap.WriteAllText(this.LocalProxyBackupFilePath, JsonConvert.SerializeObject(localProxyBackup, new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    Formatting = Formatting.Indented
                }));

                return true;
            }
            catch (Exception ex)
            {
                this._logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the local proxy backups.
        /// </summary>
        /// <returns></returns>
        private LocalProxyBackup GetLocalProxyBackups()
        {
            try
            {
                // A missing file, invalid JSON or any exception all end in a new, empty
                // LocalProxyBackup; invalid content is deleted so the next write starts a fresh
                // file.
                if (this._fileWrap.Exists(this.LocalProxyBackupFilePath))
                {
                    string content = this._fileWrap.ReadAllText(this.LocalProxyBackupFilePath);
                    if (JsonHelper.IsValidJson(content))
                    {
                        var localProxyBackup = JsonConvert.DeserializeObject<LocalProxyBackup>(content, new JsonSerializerSettings()
                        {
                            TypeNameHandling = TypeNameHandling.Auto
                        });

                        this._logger.LogInformation("LocalProxy backup read successfully.");
                        return localProxyBackup;
                    }
                    else
                    {
                        this._logger.LogWarning("LocalProxy backup with invalid json content.");
                        this._fileWrap.Delete(this.LocalProxyBackupFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.LogException(ex);
            }

            return new LocalProxyBackup();
        }

        /// <summary>
        /// Starts the proxy status checker task.
        /// </summary>
        /// <param name="delayBetweenAttempts">The delay between attempts.</param>
        private void StartProxyStatusCheckerTask(int delayBetweenAttempts)
        {
            // Try get lock
            if (!Monitor.TryEnter(this._proxyStatusCheckerTaskLockObject, TimeSpan.FromSeconds(LocksTimeoutInSeconds)))
            {
                // If the lock is held for more than 30 seconds the method returns and no checker
                // is started.
                return;
            }

            try
            {
                // As with the restore loop, the running flag rather than the task status decides
                // whether a live checker already exists.
                if (this._proxyStatusCheckerTask is { Status: not TaskStatus.Canceled } and { Status: not TaskStatus.Faulted })
                {
                    if (this._proxyStatusCheckerTaskRunning)
                    {
                        this._logger.LogWarning("Local proxy status check task running");
                        return;
                    }
                }

                // The old source is cancelled before being replaced; the loop reads the field on
                // every iteration, so a new loop watches the new source.
                if (this._proxyStatusCheckerTaskCancellationTokenSource is { IsCancellationRequested: false })
                {
                    this._proxyStatusCheckerTaskCancellationTokenSource.Cancel();
                }

                this._logger.LogInformation("Local proxy status check task initialized");
                this._proxyStatusCheckerTaskCancellationTokenSource = new CancellationTokenSource();
                // The closure captures delayBetweenAttempts, which fixes the interval for the life
                // of this loop; a later activation with another delay changes nothing while the
                // loop runs. This method has no catch, so a failure here reaches the catch in
                // ActivateProxyIfNecessary.
                this._proxyStatusCheckerTask = Task.Factory.StartNew(() =>
                {
                    return this.DoProxyStatusCheck(delayBetweenAttempts);
                }, this._proxyStatusCheckerTaskCancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            finally
            {
                Monitor.Exit(this._proxyStatusCheckerTaskLockObject);
            }
        }

        /// <summary>
        /// Do proxy status check.
        /// </summary>
        /// <param name="delayBetweenAttempts">The delay between attempts.</param>
        /// <exception cref="TaskCanceledException">Continuous proxy status check attempts</exception>
        private async Task DoProxyStatusCheck(int delayBetweenAttempts)
        {
            try
            {
                // The flag is set once and cleared in finally. Cancellation surfaces as
                // TaskCanceledException from Task.Delay, and this method does not catch it.
                this._proxyStatusCheckerTaskRunning = true;

                while (true)
                {
                    this._logger.LogInformation($"Waiting {delayBetweenAttempts}ms to retry.");
                    // The loop waits before probing, so the first probe happens one interval after
                    // activation, 10 seconds with the default.
                    await Task.Delay(delayBetweenAttempts, this._proxyStatusCheckerTaskCancellationTokenSource.Token);

                    if (this._proxyStatusCheckerTaskCancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }

                    // Each pass probes through the proxy and then either keeps the setting in
                    // place or undoes it.
                    bool isProxyWorking = await this.CheckIfProxyIsWorking();
                    if (isProxyWorking)
                    {
                        // A reachable proxy with the setting not applied, for example after a
                        // verified restore, triggers a full activation that also makes a new
                        // backup.
                        if (!this._isProxyConfigured)
                        {
                            await ActivateProxyIfNecessary(this._lastUsedServer, true);
                        }
                        else if (LocalProxyConfiguration.LocalProxyForce)
                        {
                            // With LocalProxyForce on, the current setting is compared with what
                            // should be set and applied again if it has drifted.
                            var currentLocalProxySetup = this.GetCurrentLocalProxySetup();
                            if (currentLocalProxySetup == null)
                            {
                                this._logger.LogWarning("Local proxy setup could not be read.");
                                continue;
                            }
                            currentLocalProxySetup.SetNullsToDefaults();

                            ILocalProxySetup localProxyConfigurationToSet = this.GetLocalProxyConfigurationToSet(null);
                            if (localProxyConfigurationToSet == null)
                            {
                                this._logger.LogInformation("Ok because proxy does not have to be set up.");
                                continue;
                            }
                            localProxyConfigurationToSet.SetNullsToDefaults();

                            if (!currentLocalProxySetup.StringsEquals(localProxyConfigurationToSet))
                            {
                                this._logger.LogInformation("Proxy is not configured correctly.");
                                this._logger.LogDebug($"ToSet: {localProxyConfigurationToSet}");
                                this._logger.LogDebug($"Current: {currentLocalProxySetup}");

                                // Applied again without a backup, so the saved pre-activation
                                // setting is not overwritten by the drifted one.
                                await ActivateProxyIfNecessary(this._lastUsedServer, false);
                            }
                        }
                    }
                    else
                    {
                        // An unreachable proxy leads to one restore attempt per interval, and its
                        // result is ignored. _isProxyConfigured stays true until a restore is
                        // verified, so the next failed probe tries again.
                        if(this._isProxyConfigured)
                        {
                            this.RestoreLocalProxyFromBackup();
                        }
                    }
                }
            }
            finally
            {
                this._proxyStatusCheckerTaskRunning = false;
            }
        }

        /// <summary>
        /// Checks if proxy is working.
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CheckIfProxyIsWorking()
        {
            // Starts false and becomes true only when GetAsync returns without throwing; the
            // response itself is never examined.
            bool isProxyWorking = false;

            try
            {
                // The counter numbers probe attempts in the log and increments on every call.
                _logger.LogInformation($"{this._proxyCheckRequestCounter++}: Trying check status with WebProxy {this.LocalProxyConfiguration.LocalProxyIp}:{this.LocalProxyConfiguration.LocalProxyPort}");
                // A null LocalProxyConfiguration throws here, and the catch below reports the
                // proxy as not working.
                WebProxy webProxy = new WebProxy(LocalProxyConfiguration.LocalProxyIp, LocalProxyConfiguration.LocalProxyPort);

                // The certificate callback returns true for any certificate, so the probe measures
                // reachability through the proxy whatever certificate is presented.
                var httpClientHandler = new HttpClientHandler
                {
                    Proxy = webProxy,
                        ClientCertificateOptions = ClientCertificateOption.Manual,
                        ServerCertificateCustomValidationCallback = ((HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) => true)
                };

                // A probe taking longer than 5000 ms is cancelled, which surfaces as
                // TaskCanceledException and counts as not working.
                var httpClient = new HttpClient(httpClientHandler)
                {
                    Timeout = TimeSpan.FromMilliseconds(ProxyHttpClientTimeout)
                };

                // A new handler and client are built for every probe and handed to the wrapper, so
                // each probe uses the proxy IP and port from the current configuration.
                this._httpClientWrapper.SetHttpClient(httpClient);
                // Uses the URL stored by the last activation that got past the configuration
                // checks; before any such activation it is the empty string.
                await this._httpClientWrapper.GetAsync(this._serverStatusUrl);
                isProxyWorking = true;
            }
            catch (TaskCanceledException minorException)
            {
                // Every exception is logged as a warning and mapped to false, so none escape to
                // the status loop.
                this._logger.LogWarning("TaskCanceledException: " + minorException.Message);
            }
            catch (HttpRequestException minorException)
            {
                this._logger.LogWarning("HttpRequestException: " + minorException.Message);
            }
            catch (Exception e)
            {
                this._logger.LogWarning("WebProxy check exception: " + e);
            }

            return isProxyWorking;
        }

        /// <summary>
        /// Gets the logged user proxy backup from file.
        /// </summary>
        /// <returns></returns>
        private ILocalProxySetup GetLoggedUserProxyBackupFromFile()
        {
            // With an empty user name no entry can be looked up, so null is returned and the
            // restore path treats it as no backup.
            var loggedUserName = this.GetLoggedUserName();
            if (loggedUserName == "")
            {
                return null;
            }

            var localProxyBackup = this.GetLocalProxyBackups();
            if (localProxyBackup != null && localProxyBackup.ProxyBackups.ContainsKey(loggedUserName))
            {
                return localProxyBackup.ProxyBackups[loggedUserName];
            }

            return null;
        }

        /// <summary>
        /// Clears the logged user proxy backup.
        /// </summary>
        private void ClearLoggedUserProxyBackup()
        {
            try
            {
                // Only the current user's entry is removed, and the file is rewritten only when
                // that entry existed.
                var loggedUserName = this.GetLoggedUserName();
                if (loggedUserName == "")
                {
                    return;
                }

                LocalProxyBackup localProxyBackup = this.GetLocalProxyBackups();

                // Remove LocalProxyBackup from file
                if (localProxyBackup.ProxyBackups.ContainsKey(loggedUserName))
                {
                    localProxyBackup.ProxyBackups.Remove(loggedUserName);
                    this._fileWrap.WriteAllText(this.LocalProxyBackupFilePath, JsonConvert.SerializeObject(localProxyBackup, new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.Auto,
                        Formatting = Formatting.Indented
                    }));
                }
            }
            catch (Exception ex)
            {
                this._logger.LogException(ex);
            }
        }

        /// <summary>
        /// Localproxies the restore result to log string.
        /// </summary>
        /// <param name="localProxyRestoreResult">The local proxy restore result.</param>
        /// <returns></returns>
        private static string LocalProxyRestoreResultToLogString(LocalProxyRestoreResult localProxyRestoreResult)
        {
            // Maps each restore result to its log message; values outside the named cases fall
            // through to the default text.
            switch (localProxyRestoreResult)
            {
                case LocalProxyRestoreResult.NotRestoredButOk:
                    return "Ok because proxy does not have to be set up.";
                case LocalProxyRestoreResult.RestoredFromBackup:
                    return "LocalProxy restored successfully.";
                case LocalProxyRestoreResult.IsNotTelreVoProxy:
                    return "Ok because the current proxy is not agent proxy.";
                case LocalProxyRestoreResult.CannotBeChecked:
                    return "Local proxy setup could not be read.";
                case LocalProxyRestoreResult.BackupCouldNotBeRestored:
                    return "The read configuration is not the same as the set configuration.";
                case LocalProxyRestoreResult.UncontrolledError:
                    return "Local proxy could not be configured.";
                default:
                    return "Undefined restore result";
            }
        }
    }
}
