using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Logging;

namespace TelviVia.Agent.Core.Services.NetworkRenewal;

/// <summary>
/// The suspension network renewal service class.
/// </summary>
public class SuspensionNetworkRenewalService : NetworkRenewalService, INetworkRenewalService<SuspensionNetworkRenewalType>, INotificationAwareService
{
    /// <summary>
    /// The internet status checker.
    /// </summary>
    private readonly IInternetStatusChecker _internetStatusChecker;

    /// <summary>
    /// Initializes a new instance of the <see cref="SuspensionNetworkRenewalService"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="serverManager">The server manager.</param>
    /// <param name="processExecutor">The process executor.</param>
    /// <param name="serviceConfigurationManager">The service configuration manager.</param>
    /// <param name="kvStore">The key-value store.</param>
    /// <param name="taskDelayer">The task delayer.</param>
    /// <param name="internetStatusChecker">The internet status checker.</param>
    /// <param name="serviceNotificationManager">The service notification manager service.</param>
    public SuspensionNetworkRenewalService(
        ILogger<SuspensionNetworkRenewalService> logger,
        IServerManager serverManager,
        IProcessExecutor processExecutor,
        IServiceConfigurationManager serviceConfigurationManager,
        IKvStore kvStore,
        ITaskDelayer taskDelayer,
        IInternetStatusChecker internetStatusChecker,
        IServiceNotificationManager serviceNotificationManager)
        : base(logger, serverManager, processExecutor, serviceConfigurationManager, kvStore, taskDelayer, serviceNotificationManager)
    {
        _internetStatusChecker = internetStatusChecker;
    }

    /// <summary>
    /// Starts the network renewal task (implements the background task).
    /// This background task is expected to return once it determines the network problem has been resolved.
    /// </summary>
    /// <param name="cancellationToken">The cancellation signal.</param>
    /// <returns><c>true</c> if network problem has been resolved, <c>false</c> otherwise.</returns>
    public override async Task<bool> Start(CancellationToken cancellationToken)
    {
        try
        {
            // Get the configuration from IServiceConfigurationManager
            NetworkRenewalConfiguration? configurationRead = ServiceConfigurationManager.Get<NetworkRenewalConfiguration>();

            // Is a valid configuration?
            if (configurationRead is not null)
            {
                // A configuration that cannot be read keeps whatever NetworkRenewalConfiguration
                // already held, so a missing section never disables the task by itself.
                NetworkRenewalConfiguration = configurationRead;
            }

            // Is this task enabled?
            if (!NetworkRenewalConfiguration.Enabled)
            {
                Logger.LogDebug("Suspension network renewal service is disabled in application configuration.");

                // Return
                return false;
            }

            // Let's save the accumulated delay
            double accumulatedDelayInMilliseconds = 0;

            // Check the server presence
            int attempt = 1;
            // Retries stop at whichever comes first, this attempt count or the time budget checked
            // below. With zero or negative retries the loop never runs and the agent goes straight
            // to the internet check.
            while (attempt <= NetworkRenewalConfiguration.SuspensionNetworkRenewalConfiguration.MaximumServerResolutionRetries)
            {
                Logger.LogInformation($"Checking server connection status (attempt {attempt})");

                // Retrieve the time before checking the server
                DateTime dateTimeBeforeCheckServerStatus = DateTime.UtcNow;

                // Retrieve the server list
                IReadOnlyList<IServerInformation> serverList = await ServerManager.GetServers(true);
                // Any server in the list counts as connected. An empty list is the only sign of a
                // lost connection.
                if (serverList.Count > 0)
                {
                    Logger.LogInformation("Server status is Connected. Finalizing network renewal task because it is designed to return when the server status is already Connected");

                    // Returning true here means the renewal commands never ran, because the server
                    // was reachable after wake-up.
                    return true;
                }

                DateTime dateTimeAfterCheckServerStatus = DateTime.UtcNow;

                // The check itself can be slow, so its duration is measured and counted against
                // the interval rather than added on top.
                double timeDifferenceInMilliseconds = (dateTimeAfterCheckServerStatus - dateTimeBeforeCheckServerStatus).TotalMilliseconds;

                double timeToWaitUntilNextCheck;
                // Only a check faster than the interval waits. For example, with a 5000 ms
                // interval and a 1200 ms check, the wait is 3800 ms.
                if (timeDifferenceInMilliseconds < NetworkRenewalConfiguration.SuspensionNetworkRenewalConfiguration.IntervalBetweenServerStatusCheckInMilliseconds)
                {
                    // Let's wait to avoid isolated quick calls. The max of retries is configurable
                    timeToWaitUntilNextCheck = NetworkRenewalConfiguration.SuspensionNetworkRenewalConfiguration.IntervalBetweenServerStatusCheckInMilliseconds - timeDifferenceInMilliseconds;

                    Logger.LogInformation($"Waiting {timeToWaitUntilNextCheck} milliseconds before checking the server status again");

                    // Let's dely
                    await TaskDelayer.Delay(TimeSpan.FromMilliseconds(timeToWaitUntilNextCheck), cancellationToken);

                    // The check time and the wait make up one full interval, so in the example
                    // above the budget grows by 5000 ms. A cancelled delay throws and is caught
                    // below, which ends the task with false.
                    accumulatedDelayInMilliseconds += NetworkRenewalConfiguration.SuspensionNetworkRenewalConfiguration.IntervalBetweenServerStatusCheckInMilliseconds;
                }
                else
                {
                    accumulatedDelayInMilliseconds += timeDifferenceInMilliseconds;
                }

                // The budget is retries times interval, for example 3 × 5000 = 15000 ms. Slow
                // checks can use it up before the attempt count runs out.
                if (accumulatedDelayInMilliseconds >= (NetworkRenewalConfiguration.SuspensionNetworkRenewalConfiguration.MaximumServerResolutionRetries * NetworkRenewalConfiguration.SuspensionNetworkRenewalConfiguration.IntervalBetweenServerStatusCheckInMilliseconds))
                {
                    // We must exit the loop. We already exceeded the time by retries
                    break;
                }

                // Go ahead with the next attempt
                attempt++;
            }

            // After a break, attempt keeps the number of the last try. After a normal loop exit,
            // it is one past the retry limit.
            Logger.LogInformation($"Detected loss of server connection (tried {attempt} times)");

            // Is there any internet connection at least?
            bool hasInternetConnection = _internetStatusChecker.HasInternetConnection();
            // With internet present, the fault is taken to be on the server side, so renewing the
            // IP would not help and is skipped.
            if (hasInternetConnection)
            {
                Logger.LogInformation("Cannot arrive to server but internet connection is available. Finalizing IP renewal task.");

                // Returns false, so reaching the internet but not the server counts as unresolved,
                // not resolved.
                return false;
            }

            // Let's try to escape by renewing the IP...
            // This can be either an interface reset or renewing the ip. Depends on the setup
            for (int ipRenewalRetry = 0; ipRenewalRetry < NetworkRenewalConfiguration.MaximumIpRenewalAttemptsIfServerIsStillNotAvailable; ipRenewalRetry++)
            {
                // Release and renew always run in that order, and a failed release does not stop
                // the renew.
                Logger.LogInformation($"Executing an IP renewal (attempt {ipRenewalRetry + 1})");

                // Let's resolve network release
                if (ProcessExecutor.Execute(
                        NetworkRenewalConfiguration.IpCommand,
                        NetworkRenewalConfiguration.IpReleaseCommandArguments,
                        logStartStopMessage: true,
                        TimeSpan.FromSeconds(NetworkRenewalConfiguration.IpReleaseCommandExecutionTimeoutInSeconds)).Item1 == 0)
                {
                    Logger.LogInformation("Network release command executed successfully");
                }
                else
                {
                    Logger.LogWarning("Network release command failed");
                }

                // Let's resolve network renewal
                if (ProcessExecutor.Execute(
                        NetworkRenewalConfiguration.IpCommand,
                        NetworkRenewalConfiguration.IpRenewCommandArguments,
                        logStartStopMessage: true,
                        TimeSpan.FromSeconds(NetworkRenewalConfiguration.IpRenewCommandExecutionTimeoutInSeconds)).Item1 == 0)
                {
                    Logger.LogInformation("Network renew command executed successfully");
                }
                else
                {
                    Logger.LogWarning("Network renew command failed");
                }

                // Let's cooldown after IP renew command execution
                await TaskDelayer.Delay(
                    TimeSpan.FromMilliseconds(NetworkRenewalConfiguration.DelayBeforeCheckServerStatusAfterIpRenewExecutionInMilliseconds),
                    cancellationToken);

                // Check the server connection... if it is possible to arrive to it, then the IP renewal worked
                for (int serverCheckRetry = 0; serverCheckRetry < NetworkRenewalConfiguration.SuspensionNetworkRenewalConfiguration.MaximumServerResolutionRetries; serverCheckRetry++)
                {
                    Logger.LogInformation("Checking server connection status. We must ensure the server connection is now active. If not, agent will execute ip renew again.");

                    // These server checks run back to back with no delay between them. Only the
                    // single cooldown above spaces them from the renew.
                    IReadOnlyList<IServerInformation> serverList = await ServerManager.GetServers(true);
                    if (serverList.Count > 0)
                    {
                        Logger.LogInformation("Server status is Connected. IP renewal executed successfully.");

                        // Arrive up to here is a good sign. Return the action
                        return true;
                    }
                }

                // Reaching this point means every server check after this renewal returned an
                // empty list, so the next release/renew round begins.
                Logger.LogWarning($"The server status is Disconnected after network renewal (network renewal attempt {ipRenewalRetry + 1}). This is not the expected behavior.");
            }

            Logger.LogWarning($"The server status is still Disconnected after {NetworkRenewalConfiguration.MaximumIpRenewalAttemptsIfServerIsStillNotAvailable} network renewal retries. The IP renewal task is terminated without any further retry. Unsatisfactory result.");
        }
        catch (Exception unknownException)
        {
            // Any failure, including cancellation, is logged and turned into false, so callers
            // never see the exception.
            Logger.LogException(unknownException);
        }

        // Unsatisfactory result
        return false;
    }
}
