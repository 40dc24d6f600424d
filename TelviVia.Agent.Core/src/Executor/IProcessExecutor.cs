namespace TelviVia.Agent.Core.Executor
{
    /// <summary>
    /// Runs a program and returns its exit code, standard output, standard error and the exception
    /// that stopped it (a TimeoutException when it was killed at the timeout).
    /// </summary>
    public interface IProcessExecutor
    {
        (int Code, string Output, string? Error, Exception ExecException) Execute(string command, string arguments,
            bool waitForExit = true, TimeSpan? timeout = null, bool logStartStopMessage = true,
            bool useShellExecute = false, bool createNoWindow = true, string verb = null);
    }
}
