/*
 * Supplies HttpClient instances for the server and WireGuard paths and wraps a few server calls:
 * file download, terms and conditions fetch, a server liveness check and an agent-installed
 * notification.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Ingest
{
    public interface IHttpClientService
    {
        /// <summary>
        /// When omitted, the server status is checked, server is null and clientTimeout is default,
        /// which is TimeSpan.Zero.
        /// </summary>
        Task<HttpClient> GetClient(bool checkServerStatus = true, string server = null, TimeSpan clientTimeout = default);
        Task<HttpClient> GetWireGuardClient(string server = null);
        Task<bool> DownloadFile(string url, string filePath, int timeoutInSeconds);
        /// <summary>
        /// Returns a title and text pair for the given type character and language.
        /// </summary>
        Task<(string title, string text)> GetTermsAndConditions(char type, string language, string server = null);
        Task<bool> IsTelrevoServerActive(Uri uri, int clientConnectionTimeoutSeconds = 0);
        Task<bool> SendAgentInstalledRequest(string captiveId);
    }
}
