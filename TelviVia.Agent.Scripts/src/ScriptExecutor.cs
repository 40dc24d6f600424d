using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Scripts;

/// <summary>
/// Runs Bash scripts with bash -c, and Shell scripts with the platform shell (cmd /c on Windows,
/// sh -c elsewhere).
/// </summary>
public class ScriptExecutor : IScriptExecutor
{
    private readonly IProcessExecutor _processExecutor;
    private readonly IPlatformManager _platformManager;
    private readonly ILogger<ScriptExecutor> _logger;

    public ScriptExecutor(IProcessExecutor processExecutor, IPlatformManager platformManager, ILogger<ScriptExecutor> logger)
    {
        _processExecutor = processExecutor;
        _platformManager = platformManager;
        _logger = logger;
    }

    public Task<ScriptExecutionResult> Execute(ScriptExecutorInput input, bool logOutput = false)
    {
        return Task.Run(() =>
        {
            var start = DateTime.UtcNow;
            if (input.Impersonate)
            {
                // No logged-on user impersonation is available in this program.
                _logger.LogError($"Script {input.Key} asks for impersonation, which is not available");
                return new ScriptExecutionResult(input.Key, start, DateTime.UtcNow, string.Empty, "Impersonation is not available", false, input.Script);
            }

            var (command, arguments) = input.ScriptType == ScriptType.Shell && _platformManager.IsWindows()
                ? ("cmd.exe", $"/c {input.Script}")
                : (input.ScriptType == ScriptType.Bash ? "/bin/bash" : "/bin/sh",
                    // A quote preceded by n backslashes becomes 2n backslashes plus an escaped quote.
                    $"-c \"{Regex.Replace(input.Script, "(\\\\*)\"", "$1$1\\\"")}\"");
            var timeout = input.Timeout > TimeSpan.Zero ? input.Timeout : (TimeSpan?)null;
            var (code, output, error, exception) = _processExecutor.Execute(command, arguments, true, timeout);
            if (logOutput)
            {
                _logger.LogInformation($"Script {input.Key} (exit code {code}): {output} {error}");
            }

            return new ScriptExecutionResult(input.Key, start, DateTime.UtcNow, output, error, code == 0 && exception == null, input.Script);
        });
    }
}
