/*
 * Groups the settings a Keycloak OAuth client uses: token, auth and logout endpoints, grant type
 * names for token refresh and user authentication, redirect URI, client id and secret, realm and
 * an object id.
 */
namespace TelviVia.Agent.Core.Models
{
    public interface IKeycloakConfiguration
    {
        string ClientIp { get; set; }
        string TokenEndpoint { get; set; }
        string AuthEndpoint { get; set; }
        string LogoutEndpoint { get; set; }
        string RefreshTokenGrantType { get; set; }
        string AuthenticateUserGrantType { get; set; }
        string RedirectUri { get; set; }
        string ClientId { get; set; }
        string ClientSecret { get; set; }
        string Realm { get; set; }
        string OAuthObjectId { get; set; }
    }
}
