using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Ingest
{
    /// <summary>
    /// Interface to create an Http wrapper that provides telrevo specifc calls.
    /// </summary>
    public interface IHttpClientWrapper
    {
        /// <summary>
        /// A clientConnectionTimeoutInSeconds of zero and a null uri leave the client's timeout and
        /// base address unset by the caller.
        /// </summary>
        HttpClient GetHttpClient(HttpMessageHandler httpClientHandler, Uri uri = null, int clientConnectionTimeoutInSeconds = 0);
        Task<HttpResponseMessage> GetAsync(string endPoint);
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage httpRequestMessage);
        /// <summary>
        /// Replaces the client used by GetAsync, SendAsync and PostAsync.
        /// </summary>
        void SetHttpClient(HttpClient httpClient);
        Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent httpContent);
    }
}
