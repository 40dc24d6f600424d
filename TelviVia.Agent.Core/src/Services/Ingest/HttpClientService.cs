/*
 * Makes HTTPS clients for the agent's servers and uses them for status checks, downloads, terms
 * text and the install confirmation. GetClient picks a server, checks it unless told not to, and
 * returns a client with a fresh handler from CreateHandler; the other requests either build such a
 * client directly or go through GetClient. Settings are read from the configuration manager on
 * every use, so a reload takes effect on the next call. Failures are logged and turned into null,
 * false or (null, null) rather than thrown.
 */
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Services.Ingest
{
    /// <summary>
    /// Builds the HTTPS clients for the configured servers and makes the plain requests the agent
    /// sends besides the payload.
    /// </summary>
    public class HttpClientService : IHttpClientService
    {
        private const string ServerProtocol = "https";
        private const string StatusPath = "status/";

        private readonly ILogger<HttpClientService> _logger;
        private readonly IServiceConfigurationManager _serviceConfigurationManager;
        private readonly IHttpClientWrapper _httpClientWrapper;

        public HttpClientService(ILogger<HttpClientService> logger, IServiceConfigurationManager serviceConfigurationManager,
            IHttpClientWrapper httpClientWrapper)
        {
            _logger = logger;
            _serviceConfigurationManager = serviceConfigurationManager;
            _httpClientWrapper = httpClientWrapper;
        }

        private IngestionConfiguration IngestionConfiguration => _serviceConfigurationManager.Get<IngestionConfiguration>();

        public async Task<HttpClient> GetClient(bool checkServerStatus = true, string server = null, TimeSpan clientTimeout = default)
        {
            // The server manager is asked lazily: it takes this service in its own constructor.
            server ??= (await Di.Get<IServerManager>().GetServers(checkServerStatus)).FirstOrDefault()?.Address;
            // Null when no server is given or listed; a server that fails the status check also
            // gives null.
            if (string.IsNullOrEmpty(server))
            {
                _logger.LogWarning("There is no server to connect to");
                return null;
            }

            var uri = new Uri($"{ServerProtocol}://{server}/");
            if (checkServerStatus && !await IsTelrevoServerActive(uri))
            {
                return null;
            }

            // A zero timeout, the default, takes the configured seconds; otherwise whole seconds
            // are kept, so 2.9 s becomes 2.
            var timeout = clientTimeout == TimeSpan.Zero ? IngestionConfiguration.ClientConnectionTimeoutInSeconds : (int)clientTimeout.TotalSeconds;
            return _httpClientWrapper.GetHttpClient(CreateHandler(), uri, timeout);
        }

        /// <summary>
        /// This client skips both status checks: the one in GetServers and the one here.
        /// </summary>
        public Task<HttpClient> GetWireGuardClient(string server = null) => GetClient(false, server);

        public async Task<bool> DownloadFile(string url, string filePath, int timeoutInSeconds)
        {
            try
            {
                // No base address, so url must be absolute; the body is held in memory and then
                // overwrites filePath.
                using var client = _httpClientWrapper.GetHttpClient(CreateHandler(), null, timeoutInSeconds);
                var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning($"Download of {url} answered {(int)response.StatusCode}");
                    return false;
                }

                await File.WriteAllBytesAsync(filePath, await response.Content.ReadAsByteArrayAsync());
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return false;
            }
        }

        public async Task<(string title, string text)> GetTermsAndConditions(char type, string language, string server = null)
        {
            try
            {
                using var client = await GetClient(false, server);
                if (client == null)
                {
                    return (null, null);
                }

                // Example: type 'A' and language "pt BR" ask for "?type=A&lang=pt%20BR" under the
                // configured endpoint.
                var response = await client.GetAsync(
                    $"{IngestionConfiguration.TermsOfUseApiEndpoint}?type={type}&lang={Uri.EscapeDataString(language)}");
                // The body is parsed before the status is checked, so a non-JSON error page throws
                // and ends as (null, null) through the catch.
                var terms = JsonConvert.DeserializeObject<TermsAndConditionsResult>(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode || terms?.Result != "ok")
                {
                    _logger.LogWarning($"Terms and conditions not given: {(int)response.StatusCode} {terms?.Reason}");
                    return (null, null);
                }

                return (terms.Title, terms.Text);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return (null, null);
            }
        }

        public async Task<bool> IsTelrevoServerActive(Uri uri, int clientConnectionTimeoutSeconds = 0)
        {
            try
            {
                // Zero or a negative number means the configured timeout.
                var timeout = clientConnectionTimeoutSeconds > 0 ? clientConnectionTimeoutSeconds : IngestionConfiguration.ClientConnectionTimeoutInSeconds;
                using var client = _httpClientWrapper.GetHttpClient(CreateHandler(), uri, timeout);
                var response = await client.GetAsync(StatusPath);
                // Active only for a success status whose body deserializes to a non-null object; a
                // body of "null" or an empty body counts as inactive.
                var status = response.IsSuccessStatusCode
                    ? JsonConvert.DeserializeObject<TelrevoStatusResult>(await response.Content.ReadAsStringAsync())
                    : null;
                _logger.LogInformation($"Server {uri} status: {(int)response.StatusCode}");
                return status != null;
            }
            catch (Exception ex)
            {
                // Any failure, such as a timeout or a refused connection, is logged as a warning,
                // not as an exception.
                _logger.LogWarning($"Server {uri} is not active: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> SendAgentInstalledRequest(string captiveId)
        {
            try
            {
                // Goes to the first listed server without a status check.
                using var client = await GetClient(false);
                if (client == null)
                {
                    return false;
                }

                // Sends captiveId as a form field; only the status code decides the result.
                var response = await client.PostAsync(IngestionConfiguration.ConfirmAgentInstalledEndpoint,
                    new FormUrlEncodedContent(new Dictionary<string, string> { { "captiveId", captiveId } }));
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// The server certificate is checked only in secure mode; the proxy comes from the settings.
        /// </summary>
        private HttpClientHandler CreateHandler()
        {
            var configuration = IngestionConfiguration;
            // Each call builds a new handler from the current settings.
            var handler = new HttpClientHandler();
            if (!configuration.SecureMode)
            {
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }

            if (!string.IsNullOrEmpty(configuration.ProxyUrl))
            {
                handler.Proxy = new WebProxy(configuration.ProxyUrl)
                {
                    Credentials = string.IsNullOrEmpty(configuration.ProxyUsername)
                        ? null
                        : new NetworkCredential(configuration.ProxyUsername, configuration.ProxyPassword)
                };
            }

            return handler;
        }
    }
}
