/*
 * Wraps an HttpClient: GetHttpClient builds a new client on a given handler, and SetHttpClient
 * picks the client that GetAsync, SendAsync and PostAsync forward to.
 */
using System.Net.Http;
using TelviVia.Agent.Core.Ingest;

namespace TelviVia.Agent.Core.Services.Ingest
{
    public class HttpClientWrapper : IHttpClientWrapper
    {
        /// <summary>
        /// Null until SetHttpClient is called, so that call must come before any forwarding method;
        /// GetHttpClient never sets it.
        /// </summary>
        private HttpClient _httpClient;

        /// <summary>
        /// A new client on the handler; a zero timeout keeps the default one.
        /// </summary>
        public HttpClient GetHttpClient(HttpMessageHandler httpClientHandler, Uri uri = null, int clientConnectionTimeoutInSeconds = 0)
        {
            var httpClient = new HttpClient(httpClientHandler) { BaseAddress = uri };
            // A negative value is treated like zero; 30 gives a 30-second timeout.
            if (clientConnectionTimeoutInSeconds > 0)
            {
                httpClient.Timeout = TimeSpan.FromSeconds(clientConnectionTimeoutInSeconds);
            }

            return httpClient;
        }

        public void SetHttpClient(HttpClient httpClient) => _httpClient = httpClient;

        public Task<HttpResponseMessage> GetAsync(string endPoint) => _httpClient.GetAsync(endPoint);

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage httpRequestMessage) => _httpClient.SendAsync(httpRequestMessage);

        public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent httpContent) => _httpClient.PostAsync(requestUri, httpContent);
    }
}
