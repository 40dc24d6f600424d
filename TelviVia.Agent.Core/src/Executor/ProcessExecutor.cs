/*
 * Runs an external program and collects what it writes. Output and error lines arrive through
 * events into two buffers, an exit event releases the wait, and the process is killed if the
 * timeout runs out first. Callers get the exit code, both texts and any exception; an error text
 * of string.Empty means nothing was written to standard error, whatever the exit code.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services;

namespace TelviVia.Agent.Core.Executor
{
    public class ProcessExecutor : IProcessExecutor
    {
        private readonly ILogger<ProcessExecutor> _logger;

        public ProcessExecutor(ILogger<ProcessExecutor> logger)
        {
            _logger = logger;
        }

        public (int Code, string Output, string? Error, Exception ExecException) Execute(string command, string arguments,
            bool waitForExit = true, TimeSpan? timeout = null, bool logStartStopMessage = true,
            bool useShellExecute = false, bool createNoWindow = true, string verb = null)
        {
            var output = new StringBuilder();
            var error = new StringBuilder();
            // A fresh process and exit signal for each run, so one executor can run many commands.
            var process = Di.Get<IProcess>();
            var exited = Di.Get<IManualResetEvent>();
            try
            {
                if (logStartStopMessage)
                {
                    _logger.LogInformation($"Executing: {command} {arguments}");
                }

                // Standard output and error are redirected only without the shell, so with
                // useShellExecute both texts come back empty.
                process.StartInfo = new ProcessStartInfo(command, arguments ?? string.Empty)
                {
                    UseShellExecute = useShellExecute,
                    CreateNoWindow = createNoWindow,
                    Verb = verb ?? string.Empty,
                    RedirectStandardOutput = !useShellExecute,
                    RedirectStandardError = !useShellExecute
                };
                // Events and handlers are set before Start so an early exit or an early line is
                // not missed.
                process.EnableRaisingEvents = true;
                process.OutputDataReceived += (_, e) => { if (e.Data != null) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) error.AppendLine(e.Data); };
                process.Exited += (_, _) => exited.Set();
                process.Start();
                if (!useShellExecute)
                {
                    // Without these calls the data events never fire.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }

                if (!waitForExit)
                {
                    // Left running: not disposed, so its redirected output keeps a reader.
                    process = null;
                    return (0, string.Empty, string.Empty, null);
                }

                Exception execException = null;
                // A null timeout waits forever.
                if (!exited.WaitOne(timeout ?? Timeout.InfiniteTimeSpan))
                {
                    // After a kill the method still returns the exit code and what was read, with
                    // the TimeoutException as the fourth value.
                    process.Kill();
                    execException = new TimeoutException($"{command} did not end within {timeout}");
                    _logger.LogWarning(execException.Message);
                }

                // Waits for the end of the redirected output as well.
                process.WaitForExit(null);
                var code = process.GetExitCode();
                if (logStartStopMessage)
                {
                    _logger.LogInformation($"Executed: {command} (exit code {code})");
                }

                // AppendLine ended each line with a line break; the trailing ones are cut, so a
                // single line "Wi-Fi" returns "Wi-Fi", not "Wi-Fi\n".
                return (code, output.ToString().TrimEnd('\r', '\n'), error.ToString().TrimEnd('\r', '\n'), execException);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                // On any exception the code is -1 and the texts are returned as read so far,
                // untrimmed.
                return (-1, output.ToString(), error.ToString(), ex);
            }
            finally
            {
                process?.Dispose();
            }
        }
    }
}
