/*
 * Carries a single setting, the SAML endpoint used by the plugin.
 */
namespace TelviVia.Agent.Core.Models
{
    public interface IPluginSamlConfiguration
    {
        string SamlEndpoint { get; set; }
    }
}
