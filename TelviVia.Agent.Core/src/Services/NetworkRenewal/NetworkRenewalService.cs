/*
 * Runs a recovery loop for payloads that cannot reach the server. Start polls the server list
 * through IServerManager and, between polls, runs the configured IP release and renew commands
 * through IProcessExecutor, waiting as the configuration says. A shared counter of running Start
 * calls backs IsRenewalProcessActive, so overlapping calls are counted separately. Every call ends
 * by invoking the actions registered through ConfigureCallbacks. The configuration is read in the
 * constructor and again at each Start, so a change takes effect at the next run, and a null read
 * keeps the previous value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Core.Services.NetworkRenewal;

/// <summary>
/// The payload network renewal service class: waits for the server and, while it stays unreachable,
/// releases and renews the IP. Payloads wait to be sent while a renewal is active.
/// </summary>
public class NetworkRenewalService : INetworkRenewalService<NetworkRenewalType>
{
    protected readonly ILogger<NetworkRenewalService> Logger;
    protected readonly IServerManager ServerManager;
    protected readonly IProcessExecutor ProcessExecutor;
    protected readonly IServiceConfigurationManager ServiceConfigurationManager;
    protected readonly IKvStore KvStore;
    protected readonly ITaskDelayer TaskDelayer;
    protected NetworkRenewalConfiguration NetworkRenewalConfiguration;
    /// <summary>
    /// ConfigureCallbacks combines actions with +=, so every registered action runs whenever Start
    /// ends; registering the same action twice makes it run twice.
    /// </summary>
    private Action _networkRenewalTerminationCallback;
    /// <summary>
    /// The number of Start calls in progress; it changes only through Interlocked and is read with
    /// Volatile, so concurrent callers see the current count.
    /// </summary>
    private int _activeRenewals;

    /// <summary>
    /// Initializes a new instance of the <see cref="NetworkRenewalService"/> class. It subscribes to no
    /// notification: each start reads the configuration again.
    /// </summary>
    public NetworkRenewalService(
        ILogger<NetworkRenewalService> logger,
        IServerManager serverManager,
        IProcessExecutor processExecutor,
        IServiceConfigurationManager serviceConfigurationManager,
        IKvStore kvStore,
        ITaskDelayer taskDelayer,
        IServiceNotificationManager serviceNotificationManager)
    {
        Logger = logger;
        ServerManager = serverManager;
        ProcessExecutor = processExecutor;
        ServiceConfigurationManager = serviceConfigurationManager;
        KvStore = kvStore;
        TaskDelayer = taskDelayer;
        // Read once here so that IsEnabled can answer before the first Start.
        NetworkRenewalConfiguration = serviceConfigurationManager.Get<NetworkRenewalConfiguration>();
    }

    public void ConfigureCallbacks(Action networkRenewalTerminationCallback)
    {
        _networkRenewalTerminationCallback += networkRenewalTerminationCallback;
    }

    public bool IsRenewalProcessActive() => Volatile.Read(ref _activeRenewals) > 0;

    public bool IsEnabled() => NetworkRenewalConfiguration.Enabled;

    public Task Notify(IServiceNotification serviceNotification, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Starts the network renewal task for a payload that could not reach the server. It returns once
    /// the server answers or the renewal attempts are spent, and then calls the termination callback.
    /// </summary>
    /// <returns><c>true</c> if the server answers, <c>false</c> otherwise.</returns>
    public virtual async Task<bool> Start(CancellationToken cancellationToken)
    {
        // Incremented before anything else and decremented in finally, so the count covers the
        // whole run, including the disabled early return and any exception.
        Interlocked.Increment(ref _activeRenewals);
        try
        {
            NetworkRenewalConfiguration = ServiceConfigurationManager.Get<NetworkRenewalConfiguration>() ?? NetworkRenewalConfiguration;
            if (!NetworkRenewalConfiguration.Enabled)
            {
                Logger.LogDebug("Payload network renewal service is disabled in application configuration.");
                return false;
            }

            var payloadConfiguration = NetworkRenewalConfiguration.PayloadNetworkRenewalConfiguration;
            // A cancellation during this wait or any later one raises an exception that the catch
            // below logs, so Start then returns false.
            await TaskDelayer.Delay(TimeSpan.FromMilliseconds(payloadConfiguration.InitialDelayInMilliseconds), cancellationToken);

            // Trace with a maximum of 2: check, renew, wait; check, renew, wait; a final check,
            // then the break. There is always one more check than renewals, and a maximum of 0
            // gives one check and no renewal.
            for (int ipRenewalRetry = 0; ; ipRenewalRetry++)
            {
                if (await IsServerConnected(payloadConfiguration, cancellationToken))
                {
                    Logger.LogInformation("Server status is Connected. Finalizing network renewal task.");
                    return true;
                }

                if (ipRenewalRetry == NetworkRenewalConfiguration.MaximumIpRenewalAttemptsIfServerIsStillNotAvailable)
                {
                    break;
                }

                Logger.LogInformation($"Executing an IP renewal (attempt {ipRenewalRetry + 1})");
                // Both commands always run, release before renew; a failing command is only logged
                // and the loop goes on.
                ExecuteIpCommand(NetworkRenewalConfiguration.IpReleaseCommandArguments, NetworkRenewalConfiguration.IpReleaseCommandExecutionTimeoutInSeconds, "release");
                ExecuteIpCommand(NetworkRenewalConfiguration.IpRenewCommandArguments, NetworkRenewalConfiguration.IpRenewCommandExecutionTimeoutInSeconds, "renew");

                // This wait comes from the top-level configuration, not from the payload section
                // used for the checks.
                await TaskDelayer.Delay(
                    TimeSpan.FromMilliseconds(NetworkRenewalConfiguration.DelayBeforeCheckServerStatusAfterIpRenewExecutionInMilliseconds),
                    cancellationToken);
            }

            Logger.LogWarning($"The server status is still Disconnected after {NetworkRenewalConfiguration.MaximumIpRenewalAttemptsIfServerIsStillNotAvailable} network renewal retries. Unsatisfactory result.");
        }
        catch (Exception unknownException)
        {
            // Exceptions, cancellation included, are logged rather than thrown, so the caller only
            // sees false.
            Logger.LogException(unknownException);
        }
        finally
        {
            Interlocked.Decrement(ref _activeRenewals);
            // Runs after the counter has dropped, so a callback that asks IsRenewalProcessActive
            // sees this run as finished. It runs on every exit path, the disabled case included.
            _networkRenewalTerminationCallback?.Invoke();
        }

        return false;
    }

    /// <summary>
    /// Checks the server at the configured interval until it answers or the resolution timeout ends.
    /// </summary>
    private async Task<bool> IsServerConnected(PayloadNetworkRenewalConfiguration payloadConfiguration, CancellationToken cancellationToken)
    {
        // Example with a 10000 ms timeout, a 3000 ms interval and checks that take no time: checks
        // run at 0, 3, 6 and 9 s. At 9 s the next wait would end at 12 s, past the 10 s deadline,
        // so the method returns false.
        var deadline = DateTime.UtcNow.AddMilliseconds(payloadConfiguration.MaximumServerResolutionTimeoutInMilliseconds);
        var interval = TimeSpan.FromMilliseconds(payloadConfiguration.IntervalBetweenServerStatusCheckInMilliseconds);
        // Any non-empty server list counts as connected. The check runs at least once, even with a
        // zero timeout.
        while ((await ServerManager.GetServers(true, NetworkRenewalConfiguration.ClientConnectionTimeoutInSeconds)).Count == 0)
        {
            if (DateTime.UtcNow + interval > deadline)
            {
                return false;
            }

            await TaskDelayer.Delay(interval, cancellationToken);
        }

        return true;
    }

    private void ExecuteIpCommand(string arguments, int timeoutInSeconds, string name)
    {
        // Exit code 0 counts as success and anything else as failure. Both commands run IpCommand,
        // each with its own arguments and timeout.
        if (ProcessExecutor.Execute(NetworkRenewalConfiguration.IpCommand, arguments, timeout: TimeSpan.FromSeconds(timeoutInSeconds)).Code == 0)
        {
            Logger.LogInformation($"Network {name} command executed successfully");
        }
        else
        {
            Logger.LogWarning($"Network {name} command failed");
        }
    }
}
