/*
 * Three names: configuration, server and SAML.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
	public class WireGuardParameter
	{
		public string ConfigName { get; set; }
		public string ServerName { get; set; }
		public string SamlName { get; set; }
	}
}
