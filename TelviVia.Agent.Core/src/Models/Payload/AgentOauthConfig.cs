/*
 * OAuth client settings without JsonProperty keys. Json.NET matches the property names, and a
 * missing Timeout gives 0.
 */
namespace TelviVia.Agent.Core.Models.Payload
{
    public class AgentOauthConfig
    {
        public string ClientIp { get; set; }
        public string Realm { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string Id { get; set; }
        public int Timeout { get; set; }
    }
}
