/*
 * Settings for releasing and renewing the IP address while the server stays unreachable: the
 * command with its release and renew arguments and their timeouts, a limit on renewal attempts, a
 * client connection timeout, and two nested sections that time the server checks in the payload
 * and the suspension paths.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
    public class NetworkRenewalConfiguration
    {
        public bool Enabled { get; set; }
        public int MaximumIpRenewalAttemptsIfServerIsStillNotAvailable { get; set; }
        /// <summary>
        /// Units differ between fields: delays are in milliseconds, while the command and
        /// connection timeouts are in seconds.
        /// </summary>
        public int DelayBeforeCheckServerStatusAfterIpRenewExecutionInMilliseconds { get; set; }
        public string IpCommand { get; set; }
        public string IpReleaseCommandArguments { get; set; }
        public int IpReleaseCommandExecutionTimeoutInSeconds { get; set; }
        public string IpRenewCommandArguments { get; set; }
        public int IpRenewCommandExecutionTimeoutInSeconds { get; set; }
        public int ClientConnectionTimeoutInSeconds { get; set; }
        public PayloadNetworkRenewalConfiguration PayloadNetworkRenewalConfiguration { get; set; }
        public SuspensionNetworkRenewalConfiguration SuspensionNetworkRenewalConfiguration { get; set; }
    }

    /// <summary>
    /// Millisecond timings for server checks in the payload path: the initial delay, an overall
    /// resolution limit and the polling interval.
    /// </summary>
    public class PayloadNetworkRenewalConfiguration
    {
        public int InitialDelayInMilliseconds { get; set; }
        public int MaximumServerResolutionTimeoutInMilliseconds { get; set; }
        public int IntervalBetweenServerStatusCheckInMilliseconds { get; set; }
    }

    /// <summary>
    /// Retry count and polling interval in milliseconds for server checks in the suspension path.
    /// </summary>
    public class SuspensionNetworkRenewalConfiguration
    {
        public int MaximumServerResolutionRetries { get; set; }
        public int IntervalBetweenServerStatusCheckInMilliseconds { get; set; }
    }
}
