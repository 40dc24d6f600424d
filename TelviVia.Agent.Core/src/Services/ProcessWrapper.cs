/*
 * Wraps one System.Diagnostics.Process behind IProcess so callers can configure, start, observe,
 * stop and dispose it through an interface. Most members forward straight to the wrapped instance;
 * WaitForExit and GetRamUsage add their own logic. Set StartInfo and subscribe to events before
 * Start, and call the Begin...ReadLine methods only after Start.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Services;

public class ProcessWrapper : IProcess
{
    private readonly Process _process;

    public ProcessWrapper()
    {
        _process = new Process();
    }

    public ProcessStartInfo StartInfo
    {
        set => _process.StartInfo = value;
    }

    public bool EnableRaisingEvents
    {
        set => _process.EnableRaisingEvents = value;
    }

    public event DataReceivedEventHandler OutputDataReceived
    {
        add => _process.OutputDataReceived += value;
        remove => _process.OutputDataReceived -= value;
    }

    public event DataReceivedEventHandler ErrorDataReceived
    {
        add => _process.ErrorDataReceived += value;
        remove => _process.ErrorDataReceived -= value;
    }

    public event EventHandler Exited
    {
        add => _process.Exited += value;
        remove => _process.Exited -= value;
    }

    public bool HasExited()
    {
        return _process.HasExited;
    }

    public int GetExitCode()
    {
        return _process.ExitCode;
    }

    public void Dispose()
    {
        _process.Dispose();
    }

    public bool Start()
    {
        return _process.Start();
    }

    public void Kill()
    {
        _process.Kill();
    }

    public void BeginOutputReadLine()
    {
        _process.BeginOutputReadLine();
    }

    public void BeginErrorReadLine()
    {
        _process.BeginErrorReadLine();
    }

    /// <summary>
    /// With a timeout, a detached delayed task kills the process if it is still running when the
    /// delay ends, which lets the unbounded WaitForExit below return. Without a timeout the wait
    /// has no limit. The delayed task is neither awaited nor cancelled when the process exits
    /// early.
    /// </summary>
    public void WaitForExit(TimeSpan? timeout)
    {
        if (timeout != null)
        {
            Task
                .Delay(timeout.Value)
                .ContinueWith(t =>
                {
                    if (!_process.HasExited)
                    {
                        _process.Kill();
                    }
                });
        }

        _process.WaitForExit();
    }

    /// <summary>
    /// Reports the working set of the process running this code, read from
    /// Process.GetCurrentProcess; the wrapped _process is not consulted.
    /// </summary>
    public long GetRamUsage()
    {
        return Process.GetCurrentProcess().WorkingSet64;
    }
}
