/*
 * Forwards requests to whichever client HttpClientService last returned through this wrapper, so a
 * caller first gets a client and then sends any number of requests with the same base address and
 * handler.
 */
using System.Net.Http;
using TelviVia.Agent.Core.Ingest;

namespace TelviVia.Agent.Core.Services.Ingest
{
    /// <summary>
    /// Keeps the client of the last GetClient or GetWireGuardClient and sends through it.
    /// </summary>
    public class HttpClientServiceWrapper : IHttpClientServiceWrapper
    {
        private readonly IHttpClientService _httpClientService;
        /// <summary>
        /// Null until a client is fetched, and overwritten on every fetch, with null too when none
        /// could be made; the wrapper never disposes it.
        /// </summary>
        private HttpClient _httpClient;

        public HttpClientServiceWrapper(IHttpClientService httpClientService)
        {
            _httpClientService = httpClientService;
        }

        public async Task<HttpClient> GetClient(bool checkServerStatus = true, string server = null, TimeSpan clientTimeout = default) =>
            _httpClient = await _httpClientService.GetClient(checkServerStatus, server, clientTimeout);

        public async Task<HttpClient> GetWireGuardClient(string server = null) =>
            _httpClient = await _httpClientService.GetWireGuardClient(server);

        /// <summary>
        /// JSON body through the System.Net.Http.Json extension; url is relative to the client's
        /// base address unless absolute.
        /// </summary>
        public Task<HttpResponseMessage> PostAsJsonAsync<T>(string url, T data) => _httpClient.PostAsJsonAsync(url, data);

        public Task<HttpResponseMessage> PostAsync(string url, HttpContent httpContent) => _httpClient.PostAsync(url, httpContent);

        public Task<HttpResponseMessage> PutAsJsonAsync<T>(string url, T data) => _httpClient.PutAsJsonAsync(url, data);

        /// <summary>
        /// Same call as PostAsync, taking form content only.
        /// </summary>
        public Task<HttpResponseMessage> PostAsFormAsync(string url, FormUrlEncodedContent formUrlEncodedContent) =>
            _httpClient.PostAsync(url, formUrlEncodedContent);

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage httpRequestMessage) => _httpClient.SendAsync(httpRequestMessage);

        public Task<HttpResponseMessage> GetAsync(string endPoint) => _httpClient.GetAsync(endPoint);
    }
}
