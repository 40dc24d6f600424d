using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Scripts;

public interface IScriptExecutor
{
    /// <summary>
    /// Runs the script with its interpreter; logOutput also logs what it printed.
    /// </summary>
    Task<ScriptExecutionResult> Execute(ScriptExecutorInput input, bool logOutput = false);
}
