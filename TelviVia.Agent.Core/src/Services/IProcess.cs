/*
 * Puts process control behind an interface, so callers can set start info, subscribe to output,
 * error and exit events, start, wait, kill and dispose a process.
 */
using System.Diagnostics;
namespace TelviVia.Agent.Core.Services
{
    public interface IProcess
    {
        ProcessStartInfo StartInfo { set; }
        bool EnableRaisingEvents { set; }
        event DataReceivedEventHandler? OutputDataReceived;
        event DataReceivedEventHandler? ErrorDataReceived;
        event EventHandler? Exited;

        int GetExitCode();

        bool HasExited();

        void BeginOutputReadLine();
        void BeginErrorReadLine();
        /// <summary>
        /// The TimeSpan is nullable, so callers may pass null for the timeout.
        /// </summary>
        void WaitForExit(TimeSpan? timeout);

        void Dispose();

        bool Start();
        void Kill();

        long GetRamUsage();
    }
}
