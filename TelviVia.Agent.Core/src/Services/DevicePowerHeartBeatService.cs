/*
 * Detects that the device was suspended by sleeping a fixed interval in a loop and measuring how
 * much UTC time really passed. A gap at or above the configured timeout counts as a resume. On
 * resume it runs the suspension network renewal, only on Windows and when that service is enabled,
 * then invokes the callback given to ConfigureCallbacks. The loop runs until cancellation, and any
 * other exception is logged and ends it.
 */
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.NetworkRenewal;
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Core.Services
{
    /// <summary>
    /// This service manages a HeartBeat system to check periodically if device has been suspended
    /// </summary>
    public class DevicePowerHeartBeatService : IDevicePowerHeartBeatService
    {
        private readonly ILogger<DevicePowerHeartBeatService> _logger;
        private readonly INetworkRenewalService<SuspensionNetworkRenewalType> _networkRenewalService;
        private readonly DevicePowerHeartBeatConfiguration _devicePowerHeartBeatConfiguration;
        private readonly IDateTimeWrapper _dateTimeWrapper;
        /// <summary>
        /// Time of the previous pass. The gap to the next pass shows time spent asleep.
        /// </summary>
        private DateTime _lastHeartBeatTimestampDate;
        /// <summary>
        /// Null until ConfigureCallbacks runs, so a resume detected before then is not reported.
        /// </summary>
        private Action _suspensionRecoverCallback;

        public DevicePowerHeartBeatService(ILogger<DevicePowerHeartBeatService> logger,
                                           IServiceConfigurationManager serviceConfigurationManager,
                                           IDateTimeWrapper dateTimeWrapper,
                                           IPlatformManager platformManager)
        {
            _logger = logger;
            _devicePowerHeartBeatConfiguration = serviceConfigurationManager.Get<DevicePowerHeartBeatConfiguration>();
            _dateTimeWrapper = dateTimeWrapper;
            // Off Windows this service stays null and only the callback runs on resume.
            if (platformManager.IsWindows())
                _networkRenewalService = Di.Get<INetworkRenewalService<SuspensionNetworkRenewalType>>();
        }

        public void ConfigureCallbacks(Action suspensionRecoverCallback)
        {
            _suspensionRecoverCallback = suspensionRecoverCallback;
        }

        /// <summary>
        /// Starts the HeartBeat system of the agent to check device suspensions
        /// </summary>
        /// <param name="cancellationToken">Token used to cancel task when service is closed</param>
        public async Task StartHeartBeat(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting HeartBeat service");
            await StartHeartBeatInternalAsync(cancellationToken);
        }

        private async Task StartHeartBeatInternalAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Seeded before the first delay, because the default DateTime.MinValue would make
                // the first gap huge and fake a resume.
                _lastHeartBeatTimestampDate = _dateTimeWrapper.UtcNow;
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Cancellation throws TaskCanceledException from this delay, which the catch
                    // logs as a warning before the loop ends.
                    await Task.Delay(TimeSpan.FromSeconds(_devicePowerHeartBeatConfiguration.WatchDogIntervalInSeconds), cancellationToken);
                    _logger.LogTrace("Getting timestamp for the HeartBeat process");
                    DateTime newTimestampDate = _dateTimeWrapper.UtcNow;
                    var timeDifferenceSeconds = (newTimestampDate - _lastHeartBeatTimestampDate).TotalSeconds;
                    _logger.LogTrace($"Time difference is {timeDifferenceSeconds} seconds");

                    // Example: with a 10 s interval and a 60 s timeout, a normal pass measures
                    // about 10 s. A device asleep for 5 minutes wakes to a gap near 300 s and
                    // triggers recovery.
                    if (timeDifferenceSeconds >= _devicePowerHeartBeatConfiguration.WatchDogTimeoutInSeconds)
                    {
                        _logger.LogInformation("A long time without results has been detected in HeartBeat, probably we have recovered power after a suspension");
                        if (_networkRenewalService != null && _networkRenewalService.IsEnabled())
                        {
                            _logger.LogInformation("Executing network renewal task to recover server connection in case of failure");
                            await _networkRenewalService.Start(cancellationToken);
                            // The clock is read again after renewal so the renewal's own duration
                            // is not counted as another suspension on the next pass.
                            newTimestampDate = _dateTimeWrapper.UtcNow;
                        }
                        
                        if (_suspensionRecoverCallback != null)
                        {
                            _logger.LogInformation("Notifying about a suspension recover");
                            _suspensionRecoverCallback.Invoke();
                        }
                    }
                    _lastHeartBeatTimestampDate = newTimestampDate;
                }
            }
            catch (TaskCanceledException)
            {
                _logger.LogWarning("HeartBeat task cancelled.");
            }
            catch (Exception ex)
            {
                // A failure from the renewal or the callback also lands here and ends the
                // heartbeat without restarting it.
                _logger.LogException(ex);
            }
        }
    }
}
