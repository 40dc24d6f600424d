/*
 * Wraps an array of AgentQuery, matched by the property name Scripts.
 */
namespace TelviVia.Agent.Core.Models.Payload
{
    public class ScriptsToExecute
    {
        public AgentQuery[] Scripts { get; set; }
    }
}
