/*
 * Holds the single SAML endpoint setting behind IPluginSamlConfiguration.
 */
namespace TelviVia.Agent.Core.Models
{
    public class PluginSamlConfiguration : IPluginSamlConfiguration
    {
        public string SamlEndpoint { get; set; }
    }
}
