/*
 * Self-update settings for each platform: the Windows script URL, the macOS package URLs, the
 * Linux package URL, and an update command with its timeout in minutes for each. It also holds
 * shared limits for downloads, for blocking updates after a failure and for notification retries.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
	public class UpdateConfiguration
	{
		public string WindowsScriptUrl { get; set; }
		public string WindowsUpdateCommandName { get; set; }
		public string WindowsUpdateCommandArgs { get; set; }
		public int WindowsUpdateTimeoutInMinutes { get; set; }
		public int WindowsMsiBusyRetryIntervalInMinutes { get; set; }
		public string OsxPackageUrl { get; set; }
		/// <summary>
		/// A separate package URL for ARM-based Macs.
		/// </summary>
		public string OsxArmPackageUrl { get; set; }
		public string OsxUpdateCommandName { get; set; }
		public string OsxUpdateCommandArgs { get; set; }
		public int OsxUpdateTimeoutInMinutes { get; set; }
		public string LinuxPackageUrl { get; set; }
		public string LinuxUpdateCommandName { get; set; }
		public int LinuxUpdateTimeoutInMinutes { get; set; }
		public int DownloadPackageTimeoutInSeconds { get; set; }
		public int UpdateBlockingTimeDueToFailureInMinutes { get; set; }
		public int NotificationFailureRetryTimeoutInSeconds { get; set; }
		public int NotificationFailureMaxAttempts { get; set; }
	}
}
