/*
 * Declares operations for running custom scripts by trigger type, comparing agent queries against
 * a query hash, filtering queries by platform and adapting script results, plus the kinds of
 * script change.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TelviVia.Agent.Core.Models;
using Payload = TelviVia.Agent.Core.Models.Payload;

namespace TelviVia.Agent.Scripts.CustomScripts;

public interface IScriptsManager
{
    Task<IDictionary<string, Newtonsoft.Json.Linq.JToken>> ExecuteScripts(AvailableProcessorEnum triggerType);

    Dictionary<string, string> IsNewScripts(Payload.AgentQuery[] agentQueries, string hashQuery);

    Payload.AgentQuery[] FilterAgentScriptsByPlatform(Payload.AgentQuery[] agentQueries);

    void AdaptScriptsExecutionResultToPayloadFormat(IDictionary<string, Newtonsoft.Json.Linq.JToken> scriptsResult);
}

public enum ScriptModification
{
    /// <summary>
    /// Explicit values keep each member's number fixed even if the members are reordered.
    /// </summary>
    Added = 0,
    Modified = 1,
    Deleted = 2,
}
