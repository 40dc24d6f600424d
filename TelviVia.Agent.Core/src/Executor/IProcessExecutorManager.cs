/*
 * Describes a command and its parameters whose output Parse turns into a list of JSON tokens.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TelviVia.Agent.Core.Executor
{
    public interface IProcessExecutorManager
    {
        string Command { get; }
        string Parameters { get; }
        List<JToken> Parse();
    }
}
