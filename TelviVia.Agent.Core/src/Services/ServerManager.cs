/*
 * Keeps the agent's list of ingestion servers and answers which of them respond. A comma-separated
 * server string is parsed into Server entries, optionally after probing each one over https
 * through IHttpClientService, and the list is swapped under _serversLock so readers copy a
 * complete snapshot. Status and configuration notifications feed in updates; a new server string
 * is applied only if it differs from the configured IP value and at least one server answers. It
 * is then written back to configuration and the registered callbacks run. _hasAvailableServer
 * caches the last known availability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Extensions;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Core.Services;


public class ServerManager : IServerManager, INotificationAwareService
{
    private const int MaxAttemptsToGetIngestionConfiguration = 20;
    private const int TimeoutBetweenAttemptsToGetIngestionConfigurationMs = 100;
    private const string DefaultServerProtocol = "https";

    private readonly ILogger<ServerManager> _logger;
    private readonly IKvStore _kvStore;
    /// <summary>
    /// _servers is only read or replaced while holding _serversLock; readers copy it inside the
    /// lock and work on the copy outside it.
    /// </summary>
    private readonly List<Server> _servers;
    private readonly object _serversLock = new();
    private readonly IHttpClientService _httpClientService;
    private readonly IServiceConfigurationManager _serviceConfigurationManager;
    /// <summary>
    /// Set true when a probe or status notification finds a live server, and set false only by a
    /// status notification with no live entry; HasAvailableServer returns early while it is true.
    /// </summary>
    private bool _hasAvailableServer;
    private Action<List<Server>> _serverStatusReceivedCallback;
    private Func<List<bool>, string, Task> _serverConfigurationChangedCallback;

    public ServerManager(
        ILogger<ServerManager> logger,
        IHttpClientService httpClientService,
        IServiceConfigurationManager serviceConfigurationManager,
        IKvStore kvStore,
        IServiceNotificationManager serviceNotificationManager)
    {
        _logger = logger;
        _httpClientService = httpClientService;
        _servers = new List<Server>();
        _serviceConfigurationManager = serviceConfigurationManager;
        _kvStore = kvStore;

        serviceNotificationManager.Subscribe(this, new List<ServiceNotificationEnum>
        {
            ServiceNotificationEnum.ServerConfigurationReceived, ServiceNotificationEnum.ServerStatusReceived
        });
    }

    /// <summary>
    /// Each call adds handlers to the existing multicast delegates instead of replacing them, and
    /// null arguments are skipped.
    /// </summary>
    public void ConfigureCallbacks(
        Action<List<Server>> serverStatusChangedCallback,
        Func<List<bool>, string, Task> serverConfigurationChangedCallback)
    {
        if (serverStatusChangedCallback != null)
        {
            _serverStatusReceivedCallback += serverStatusChangedCallback;
        }

        if (serverConfigurationChangedCallback != null)
        {
            _serverConfigurationChangedCallback += serverConfigurationChangedCallback;
        }
    }

    /// <inheritdoc />
    public async Task<List<bool>> ConfigureServers(string servers, bool checkServerStatus = false)
    {
        _logger.LogTrace("Starting server configuration task");

         // used to check for the status of each server
        var serverStates = new List<bool>();

        try
        {
            if (string.IsNullOrEmpty(servers))
            {
                _logger.LogWarning("Cannot configure empty servers");
                return serverStates;
            }

            _logger.LogInformation("Trying to configure servers");

            // With checkServerStatus, the returned list holds one probe result per parsed server
            // in input order; without it the list stays empty and the string is applied unchecked.
            if (checkServerStatus)
            {
                serverStates = await GetServerStates(servers);

                // Any live server replaces the whole list, including servers that did not answer.
                // Example: host1:8443 up and host2 down gives [true, false], and both are stored.
                if (serverStates.Any(s => s))
                {
                    _logger.LogInformation("Found active servers");

                    _hasAvailableServer = true;

                    ConfigureServersInternal(servers);
                }
                else
                {
                    // When nothing answers, the string is still applied if no servers exist yet,
                    // so a first configuration leaves a list to work with; an existing list is
                    // kept and the all-false states are returned.
                    lock (_serversLock)
                    {
                        if (!_servers.Any())
                        {
                            ConfigureServersInternal(servers);
                        }
                        else
                        {
                            _logger.LogInformation("Cannot configure unavailable servers");
                            return serverStates;
                        }
                    }
                }
            }
            else
            {
                ConfigureServersInternal(servers);
            }

            _logger.LogInformation("Servers were configured");
            return serverStates;
        }
        catch (TaskCanceledException)
        {
            _logger.LogWarning("Configure servers task cancelled.");
        }
        catch (Exception ex)
        {
            // Errors, including a FormatException from a non-numeric port, are logged rather than
            // thrown. The caller then gets whatever states were collected before the failure,
            // possibly an empty list.
            _logger.LogException(ex);
        }

        _logger.LogTrace("Finalizing server configuration task");

        return serverStates;
    }

    /// <summary>
    /// Returns all servers in the order left by Shuffle. With onlyActiveServer it returns a queue
    /// holding at most the first server in that order that answers the probe. An empty list, or no
    /// responding server, gives an empty queue; clientTimeoutInSeconds is used only by the probe.
    /// </summary>
    public async Task<Queue<Server>> GetServers(bool onlyActiveServer = false, int clientTimeoutInSeconds = 0)
    {
        var serversQueue = new Queue<Server>();
        List<Server> localServers;

        lock (_serversLock)
        {
            if (_servers.Count == 0)
            {
                return serversQueue;
            }

            localServers = new List<Server>(_servers);
        }

        try
        {
            localServers.Shuffle();

            if (onlyActiveServer)
            {
                // Get the first active servers
                foreach (var server in localServers)
                {
                    // The address, which still carries any port, is prefixed with https and probed
                    // only if it forms an absolute http or https URI; && short-circuits, so no
                    // request is sent for an address that fails to parse.
                    var operational = Uri.TryCreate($"{DefaultServerProtocol}://{server.Address}", UriKind.Absolute, out var serverUri)
                                      && (serverUri.Scheme == Uri.UriSchemeHttp || serverUri.Scheme == Uri.UriSchemeHttps)
                                      && await _httpClientService.IsTelrevoServerActive(serverUri, clientTimeoutInSeconds);

                    if (operational)
                    {
                        serversQueue.Enqueue(server);
                        break;
                    }
                }

                return serversQueue;
            }

            localServers.ForEach(serversQueue.Enqueue);
        }
        catch (ArgumentNullException ex)
        {
            // Only ArgumentNullException and InvalidOperationException are caught here; any other
            // exception from the probe reaches the caller.
            _logger.LogExceptionAsError(ex);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogExceptionAsError(ex);
        }

        return serversQueue;
    }

    /// <summary>
    /// A true cached flag answers without any network call. Otherwise servers are probed one at a
    /// time in list order, returning on the first that responds. This path never updates
    /// _hasAvailableServer, and an empty list gives false.
    /// </summary>
    public async Task<bool> HasAvailableServer()
    {
        if (_hasAvailableServer)
        {
            return true;
        }

        List<Server> servers;

        lock (_serversLock)
        {
            servers = new List<Server>(_servers);
        }

        foreach (var server in servers)
        {
            var operational = Uri.TryCreate($"{DefaultServerProtocol}://{server.Address}", UriKind.Absolute, out var serverUri)
                              && (serverUri.Scheme == Uri.UriSchemeHttp || serverUri.Scheme == Uri.UriSchemeHttps)
                              && await _httpClientService.IsTelrevoServerActive(serverUri);

            if (operational)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null argument probes the current list. A string is parsed the same way as in
    /// ConfigureServersInternal but does not change _servers. Probes run one after another, so the
    /// total time grows with the number of servers.
    /// </summary>
    public async Task<List<bool>> GetServerStates(string servers = null)
    {
        var actualServers = new List<Server>();

        if (servers != null)
        {
            // split and add each server into actualServers, after parsing them elements like port
            Regex
                .Replace(servers, "\\s*,\\s*", ",") // remove unwanted spaces around a comma
                .Split(',')
                .ToList()
                .ForEach(server =>
                {
                    var port = 0;
                    if (server.Contains(":"))
                    {
                        // Only the text between the first and second colon becomes the port, and a
                        // non-numeric port makes int.Parse throw out of this method. Example:
                        // host1:8443 gives Server("host1:8443", 8443), while host2 gives port 0.
                        port = int.Parse(server.Split(":")[1]);
                    }

                    actualServers.Add(new Server(server, port));
                });
        }
        else
        {
            lock (_serversLock)
            {
                actualServers.AddRange(_servers);
            }
        }

        // used to check for the status of each server
        var serverStates = new List<bool>();

        // evaluate if a server is operational by issuing a request to a special API endpoint existing in a TelviVia NAC Ingester service
        foreach (var server in actualServers)
        {
            var operational = Uri.TryCreate($"{DefaultServerProtocol}://{server.Address}", UriKind.Absolute, out var serverUri)
                              && (serverUri.Scheme == Uri.UriSchemeHttp || serverUri.Scheme == Uri.UriSchemeHttps)
                              && await _httpClientService.IsTelrevoServerActive(serverUri);

            // record server state separately so that any error from the server does not affect ability to test other servers
            serverStates.Add(operational);
        }

        return serverStates;
    }

    /// <summary>
    /// Notifications of other types fall through the switch and are ignored; the constructor
    /// subscribed to only these two.
    /// </summary>
    public async Task Notify(IServiceNotification request, CancellationToken cancellationToken)
    {
        switch (request)
        {
            case ServerStatusReceived serverStatusReceived:
                HandleServerStatusReceived(serverStatusReceived);
                break;
            case ServerConfigurationReceived serverConfigurationReceived:
                await HandleServerConfigurationReceived(serverConfigurationReceived);
                break;
        }
    }

    private void HandleServerStatusReceived(ServerStatusReceived serverStatusReceived)
    {
        // An empty status list yields false, marking no server as available.
        _hasAvailableServer = serverStatusReceived.ServersStatus.Any(s => s.Status);

        _serverStatusReceivedCallback?.Invoke(serverStatusReceived.ServersStatus);
    }

    private async Task HandleServerConfigurationReceived(
        ServerConfigurationReceived serverConfigurationReceived)
    {
        var ingestionConfiguration = _serviceConfigurationManager.Get<IngestionConfiguration>();

        // Some times ConfigurationManager.GetSection("IngestionConfiguration") can return null, so lets try to ask for the configuration a couple of times
        // in order to avoid any access to unset section.
        var loops = 0;
        // loops++ < 20 allows up to 20 retries, each blocking the calling thread for 100 ms, so a
        // missing section delays this handler by at most about two seconds before it gives up.
        while (ingestionConfiguration == null && loops++ < MaxAttemptsToGetIngestionConfiguration)
        {
            Thread.Sleep(TimeoutBetweenAttemptsToGetIngestionConfigurationMs);
            ingestionConfiguration = _serviceConfigurationManager.Get<IngestionConfiguration>();
        }

        if (ingestionConfiguration == null)
        {
            _logger.LogWarning($"Failed obtaining actual Ingestion Configuration from app configuration");
            return;
        }

        var currentServerList = ingestionConfiguration.Ip;

        if (string.IsNullOrEmpty(serverConfigurationReceived.IngestionServers))
        {
            return;
        }

        // The incoming string is replaced in place by the result of HostHelper.GetHostNames before
        // the comparison, so the comparison, the probes and everything stored afterwards use the
        // converted form.
        serverConfigurationReceived.IngestionServers =
            HostHelper.GetHostNames(serverConfigurationReceived.IngestionServers);

        // An unchanged server string ends handling here, so repeated notifications with the same
        // servers cause no probes and no callbacks.
        if (currentServerList.Equals(serverConfigurationReceived.IngestionServers))
        {
            return;
        }

        // Probing goes through ConfigureServers, so if no servers were configured yet, the new
        // string is stored in _servers even when none answer, though the steps below are then
        // skipped.
        var servers = await ConfigureServers(serverConfigurationReceived.IngestionServers, true);

        // Avoid remote configuration if there are not any running/active server
        if (!servers.Any(s => s))
        {
            return;
        }

        // The stored IP value is what the next notification compares against.
        _serviceConfigurationManager.SetValue("IngestionConfiguration:IP", serverConfigurationReceived.IngestionServers);

        // Both the add value and the update function give null, so the vlanid entry ends up null
        // whether or not it existed; a false result only logs a warning and handling continues.
        if (!_kvStore.AddOrUpdate("vlanid", null, (_, _) =>
            {
                return null;
            }))
        {
            _logger.LogWarning("Unable to update kvStore data: vlanid");
        }

        _hasAvailableServer = true;

        if (_serverConfigurationChangedCallback != null)
        {
            // The callback gets the per-server probe results along with the applied server string,
            // and is awaited before Notify completes.
            await _serverConfigurationChangedCallback.Invoke(servers, serverConfigurationReceived.IngestionServers);
        }
    }

    /// <summary>
    /// The new list is built completely before _servers is cleared, all inside the lock. A bad port
    /// that makes int.Parse throw leaves the old list untouched, and readers never see a
    /// half-filled list.
    /// </summary>
    private void ConfigureServersInternal(string servers)
    {
        // split and trim the white space around the comma
        var serverList = Regex
            .Replace(servers, "\\s*,\\s*", ",") // remove unwanted spaces around a comma
            .Split(',')
            .ToList();

        lock (_serversLock)
        {
            var newServers = new List<Server>();

            // handle multiple servers separated by comma, also parses the server port
            serverList.ForEach(server =>
            {
                var port = 0;
                if (server.Contains(":"))
                {
                    port = int.Parse(server.Split(":")[1]);
                }

                newServers.Add(new Server(server, port));
            });

            _servers.Clear();
            _servers.AddRange(newServers);
        }
    }
}
