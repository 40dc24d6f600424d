/*
 * Pairs a parameter name with a type given as a string.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
	public class UpdateVariable
    {
        public string Parameter { get; set; }
        public string Type { get; set; }
    }
}
