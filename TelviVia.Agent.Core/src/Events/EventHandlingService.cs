/*
 * Keeps the agent's change-detection event managers (network, firewall, product and, on Windows
 * only, security center) in line with the service configuration. ConfigureEvents gives each
 * manager a processor kind, a check interval and an entity name from the configuration, then
 * starts the ones that are enabled. At construction the service subscribes itself to
 * events-configuration notifications. Notify then starts or stops only the managers whose received
 * enabled flag differs from their current state. PauseEvents raises a flag that makes Notify
 * ignore those notifications until ConfigureEvents clears it again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Core.Events
{
    public class EventHandlingService : IEventHandlingService, INotificationAwareService
    {
        private readonly ServiceConfiguration _serviceConfiguration;
        private readonly ILogger<EventHandlingService> _logger;
        /// <summary>
        /// Assigned only when the platform is Windows and stays null otherwise, so every use sits
        /// behind an IsWindows check.
        /// </summary>
        private readonly IEventManager _securityCenterEvent;
        private readonly IEventManager _firewallEvent;
        private readonly IEventManager _productEvent;
        private readonly IEventManager _networkEvent;
        private readonly IEventExtensionsWrapper _eventExtensionsWrapper;
        private readonly IPlatformManager _platformManager;
        private const string EntitySecurityCenterEvent = "SECURITY_CENTER";
        private const string EntitySoftwareEvent = "SOFTWARES";
        private const string EntityFirewallEvent = "FIREWALL";
        private const string EntityNetworkEvent = "NETWORKS";

        /// <summary>
        /// Set by PauseEvents and cleared by ConfigureEvents. While it is true, Notify returns at
        /// once and drops the notification without applying it.
        /// </summary>
        private bool _eventsPaused;

        /// <summary>
        /// A null network, firewall, product or extensions-wrapper dependency throws
        /// MissingMemberException. The security center manager is not a parameter; it is resolved
        /// from Di, and only on Windows.
        /// </summary>
        public EventHandlingService(IServiceConfigurationManager serviceConfigurationManager,
            ILogger<EventHandlingService> logger, IEventManager networkEvent, IFirewallEventManager firewallEvent,
            IEventManager productEvent, IServiceNotificationManager serviceNotificationManager,
            IEventExtensionsWrapper eventExtensionsWrapper, IPlatformManager platformManager)
        {
            // Read once here and never refreshed. A later ConfigureEvents call therefore applies
            // the enabled flags as they were at construction, not the ones applied since through
            // Notify.
            _serviceConfiguration = serviceConfigurationManager.Get<ServiceConfiguration>();
            _logger = logger;

            _networkEvent = networkEvent ?? throw new MissingMemberException();
            _firewallEvent = firewallEvent ?? throw new MissingMemberException();
            _productEvent = productEvent ?? throw new MissingMemberException();
            _eventExtensionsWrapper = eventExtensionsWrapper ?? throw new MissingMemberException();

            _platformManager = platformManager;
            if (_platformManager.IsWindows())
            {
                _securityCenterEvent = Di.Get<IEventManager>() ?? throw new MissingMemberException();
            }

            serviceNotificationManager.Subscribe(this, new List<ServiceNotificationEnum>
            {
                ServiceNotificationEnum.EventsConfigurationReceived
            });
        }

        /// <summary>
        /// resume affects only the network manager. It sets that manager's
        /// SendPayloadOnFirstAvailableInfo and is passed on when network checking starts. Security
        /// center and firewall always get SendPayloadOnFirstAvailableInfo set to true, and product
        /// leaves it untouched.
        /// </summary>
        public void ConfigureEvents(CancellationToken cancellationToken, bool resume)
        {
            _logger.LogInformation("Configuring events");
            _eventsPaused = false;

            _networkEvent.ConfigureEvent(cancellationToken, AvailableProcessorEnum.Network,
                _serviceConfiguration.IntervalBetweenUserSessionEvents, EntityNetworkEvent);
            _networkEvent.ConfigureCallbacks(() => EventExtensions.NetworkAddressChangedCallback());
            _networkEvent.SendPayloadOnFirstAvailableInfo = resume;

            if (_platformManager.IsWindows())
            {
                _securityCenterEvent.ConfigureEvent(cancellationToken, AvailableProcessorEnum.SecurityCenter,
                    _serviceConfiguration.IntervalBetweenSecurityCenterChangeCheckInSeconds, EntitySecurityCenterEvent);
                _securityCenterEvent.SendPayloadOnFirstAvailableInfo = true;

                if (_serviceConfiguration.SecurityCenterEventEnabled)
                {
                    _securityCenterEvent.StartCheck();
                }

                if (_serviceConfiguration.NetworkEventEnabled)
                {
                    // On Windows, network checking starts through the static EventExtensions call.
                    // Notify instead starts and stops it through the injected wrapper.
                    EventExtensions.CheckNetworkChanges(_networkEvent, resume);
                }
            }
            else
            {
                if(_serviceConfiguration.NetworkEventEnabled)
                {
                    _networkEvent.StartCheck(resume);
                }
            }

            _productEvent.ConfigureEvent(cancellationToken, AvailableProcessorEnum.Product,
                _serviceConfiguration.IntervalBetweenProductChangeCheckInSeconds, EntitySoftwareEvent);

            if (_serviceConfiguration.ProductEventEnabled)
            {
                _productEvent.StartCheck();
            }

            _firewallEvent.ConfigureEvent(cancellationToken, AvailableProcessorEnum.Firewall,
                _serviceConfiguration.IntervalBetweenFirewallChangeCheckInSeconds, EntityFirewallEvent);
            _firewallEvent.SendPayloadOnFirstAvailableInfo = true;

            if (_serviceConfiguration.FirewallEventEnabled)
            {
                _firewallEvent.StartCheck();
            }
        }

        /// <summary>
        /// Only network handling is paused here. Firewall, product and security center checks keep
        /// running; the flag merely stops Notify from changing them. Off Windows it awaits
        /// CheckChanges(true) on the network manager rather than calling a stop method.
        /// </summary>
        public async Task PauseEvents()
        {
            _eventsPaused = true;

            if (_platformManager.IsWindows())
            {
                _eventExtensionsWrapper.StopNetworkChanges(_networkEvent);
            }
            else
            {
                await _networkEvent.CheckChanges(true);
            }
        }

        /// <summary>
        /// The cast assumes the request is an EventsConfigurationReceived, the only notification
        /// type subscribed to; any other type would throw InvalidCastException. A flag without a
        /// value leaves its event as it is. For example, if firewall checking is running and
        /// FirewallEventEnabled arrives as false, the values differ, so ReconfigureEvent calls
        /// StopEvent.
        /// </summary>
        public Task Notify(IServiceNotification request, CancellationToken cancellationToken)
        {
            if (_eventsPaused)
            {
                return Task.CompletedTask;
            }

            _logger.LogInformation("Events configuration received");

            var newEventsConfiguration = (EventsConfigurationReceived) request;

            if (newEventsConfiguration.FirewallEventEnabled.HasValue &&
                _firewallEvent.EventIsEnabled != newEventsConfiguration.FirewallEventEnabled)
            {
                ReconfigureEvent(_firewallEvent, newEventsConfiguration.FirewallEventEnabled.Value);
            }

            if (newEventsConfiguration.ProductEventEnabled.HasValue &&
                _productEvent.EventIsEnabled != newEventsConfiguration.ProductEventEnabled)
            {
                ReconfigureEvent(_productEvent, newEventsConfiguration.ProductEventEnabled.Value);
            }

            if (_platformManager.IsWindows())
            {
                if (newEventsConfiguration.SecurityCenterEventEnabled.HasValue &&
                    _securityCenterEvent.EventIsEnabled != newEventsConfiguration.SecurityCenterEventEnabled)
                {
                    ReconfigureEvent(_securityCenterEvent, newEventsConfiguration.SecurityCenterEventEnabled.Value);
                }

                // Windows network handling bypasses ReconfigureEvent and uses the wrapper.
                // Starting passes resume as false, and each branch acts only when the manager's
                // EventIsEnabled disagrees with the requested value.
                if (newEventsConfiguration.NetworkEventEnabled.HasValue)
                {
                    if (newEventsConfiguration.NetworkEventEnabled.Value && !_networkEvent.EventIsEnabled)
                    {
                        _eventExtensionsWrapper.CheckNetworkChanges(_networkEvent, false);
                    }
                    else if (!newEventsConfiguration.NetworkEventEnabled.Value && _networkEvent.EventIsEnabled)
                    {
                        _eventExtensionsWrapper.StopNetworkChanges(_networkEvent);
                    }
                }
            }
            else
            {
                if (newEventsConfiguration.NetworkEventEnabled.HasValue &&
                    _networkEvent.EventIsEnabled != newEventsConfiguration.NetworkEventEnabled)
                {
                    ReconfigureEvent(_networkEvent, newEventsConfiguration.NetworkEventEnabled.Value);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks EventIsEnabled again, so asking for the state the manager is already in does
        /// nothing. The null guard logs a warning instead of throwing, for example when a manager
        /// was never assigned. Starting calls StartCheck without a resume argument.
        /// </summary>
        private void ReconfigureEvent(IEventManager eventManager, bool eventEnabled)
        {
            if (eventManager == null)
            {
                _logger.LogWarning("Trying to reconfigure event that is not initialized");
                return;
            }

            var eventManagerEntity = eventManager.EntityName;

            _logger.LogInformation($"Reconfiguring event with entity name {eventManagerEntity}");

            if (eventEnabled)
            {
                if (!eventManager.EventIsEnabled)
                {
                    _logger.LogInformation($"Starting event with entity name {eventManagerEntity}");
                    eventManager.StartCheck();
                }
            }
            else
            {
                if (eventManager.EventIsEnabled)
                {
                    _logger.LogInformation($"Stopping event with entity name {eventManager.EntityName}");
                    eventManager.StopEvent();
                }
            }
        }
    }
}
