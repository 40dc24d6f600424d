/*
 * Settings models made only of auto-properties, with no logic or validation. ServiceConfiguration
 * holds scalar service settings and three nested objects: DataStorage, which in turn nests
 * DataStorageKeys, RouteResolution and NetworkCharacterization. The nested objects carry query
 * text and key names as plain strings.
 */
using TelviVia.Agent.Core.Converters;

namespace TelviVia.Agent.Core.Configuration.Models
{
	/// <summary>
	/// General service settings, event toggles, and check intervals for the product, security
	/// center and firewall.
	/// </summary>
	public class ServiceConfiguration
	{
        public string AuthClientUrl { get; set; }
        /// <summary>
        /// Nothing initializes these nested objects, so each stays null until assigned, and readers
        /// must check before dereferencing.
        /// </summary>
        public DataStorage DataStorage { get; set; }
        public RouteResolution RouteResolution { get; set; }
        public NetworkCharacterization NetworkCharacterization { get; set; }
        public int IntervalBetweenUserSessionEvents { get; set; }
        public string Language { get; set; }
        public bool SendLogsToServer { get; set; }
		/// <summary>
		/// The intervals and timeouts are plain ints, and no range is enforced here, so zero or
		/// negative values pass through unchanged.
		/// </summary>
		public int StartModeInterval { get; set; }
		public int IgnoreScEventsInterval { get; set; }
        public int IntervalBetweenProductChangeCheckInSeconds { get; set; }
        public int IntervalBetweenSecurityCenterChangeCheckInSeconds { get; set; }
        public int IntervalBetweenFirewallChangeCheckInSeconds { get; set; }
        public int LastPayloadSentGrpcTimeoutInMilliseconds { get; set; }
        public bool FirewallEventEnabled { get; set; }
        public bool NetworkEventEnabled { get; set; }
        public bool SessionEventEnabled { get; set; }
        public bool ProductEventEnabled { get; set; }
        public bool SecurityCenterEventEnabled { get; set; }
        public bool CloseEventEnabled { get; set; }
        public bool UninstallEventEnabled { get; set; }
        public int WindowsNetworkEventTriggerPayloadAfterChangeDetectionDelayInSeconds { get; set; }
        public string ProfileId { get; set; }
    }

    /// <summary>
    /// Local storage file together with the query and keys it relies on.
    /// </summary>
    public class DataStorage
    {
        public string FileName { get; set; }
        /// <summary>
        /// The query is kept as text only; nothing in these models runs or checks it.
        /// </summary>
        public string HardwareOsQuery { get; set; }
        public DataStorageKeys Keys { get; set; }
    }

    public class DataStorageKeys
    {
        public string HardwareId { get; set; }
    }

    public class RouteResolution
    {
        public string RoutesOsQuery { get; set; }
    }

    public class NetworkCharacterization
    {
        public string InterfaceAddressesOsQuery { get; set; }
    }
}
