/*
 * Declares tag builders that turn payloads, servers, certificates, HTTP content, open TCP ports
 * and device domain state into string tags; every builder returns a List of strings except
 * CreateServerTag, which returns one string.
 */
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.DeviceDomainInfo;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;

namespace TelviVia.Agent.Core.Services.Tag
{
    public interface ITagManager
    {
        List<string> CreateFullPayloadTags(FullPayload payload);
        string CreateServerTag(string server);
        List<string> CreateAccountInfoTags(FullPayload payload);
        List<string> CreateSystemUpdateTags(FullPayload payload, AvailableProcessorEnum availableProcessor);
        List<string> CreateServerCertificateTags(X509Certificate2 certificate);
        /// <summary>
        /// bannerSearch comes in as a Newtonsoft JObject together with the raw content string.
        /// </summary>
        List<string> CreateHttpContentTags(string content, JObject bannerSearch);
        /// <summary>
        /// Ports are ushort values, so each lies between 0 and 65535.
        /// </summary>
        List<string> CreateTcpOpenPortsTags(IList<ushort> ports);
        List<string> CreateDeviceDomainInfoTags(DeviceState device, AvailableProcessorEnum availableProcessor, string payloadType);
    }
}
