/*
 * Holds plain settings for a token-based sign-in client behind IKeycloakConfiguration: the token,
 * authorization and logout endpoints, the grant type names for refresh and user sign-in, the
 * redirect URI, client credentials, realm and object id. It has no logic.
 */
using TelviVia.Agent.Core.Services;

namespace TelviVia.Agent.Core.Models
{
    public class KeycloakConfiguration : IKeycloakConfiguration
    {
        public string ClientIp { get; set; }
        public string TokenEndpoint { get; set; }
        public string AuthEndpoint { get; set; }
        public string LogoutEndpoint { get; set; }
        public string RefreshTokenGrantType { get; set; }
        public string AuthenticateUserGrantType { get; set; }
        public string RedirectUri { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Realm { get; set; }
        public string OAuthObjectId { get; set; }
    }
}
