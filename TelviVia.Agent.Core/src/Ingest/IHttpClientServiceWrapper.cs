/*
 * Repeats the two client getters of IHttpClientService and adds request helpers for JSON POST and
 * PUT, raw and form-encoded POST, arbitrary send and GET. Each helper returns the raw
 * HttpResponseMessage, leaving status handling to the caller.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Ingest
{
    public interface IHttpClientServiceWrapper
    {
        /// <summary>
        /// Same signature as IHttpClientService.GetClient, including the zero TimeSpan default for
        /// clientTimeout.
        /// </summary>
        Task<HttpClient> GetClient(bool checkServerStatus = true, string server = null, TimeSpan clientTimeout = default);
        Task<HttpClient> GetWireGuardClient(string server = null);
        Task<HttpResponseMessage> PostAsJsonAsync<T>(string url, T data);
        Task<HttpResponseMessage> PostAsync(string url, HttpContent httpContent);
        Task<HttpResponseMessage> PutAsJsonAsync<T>(string url, T data);
        Task<HttpResponseMessage> PostAsFormAsync(string url, FormUrlEncodedContent formUrlEncodedContent);
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage httpRequestMessage);
        Task<HttpResponseMessage> GetAsync(string endPoint);
    }
}
