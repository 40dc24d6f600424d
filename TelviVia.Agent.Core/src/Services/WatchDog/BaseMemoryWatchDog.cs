/*
 * Periodically measures memory use and asks a derived class to restart its process once usage
 * reaches the configured limit. Derived constructors must set MemoryWatchDogConfiguration and
 * ProcessName before Start is called. Each pass of the loop waits one interval, measures, compares
 * in megabytes and restarts if needed, until the token is cancelled. On macOS the figure comes
 * from ps for the process named ProcessName; elsewhere it comes from IProcess.GetRamUsage.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Core.Services.WatchDog;

public abstract class BaseMemoryWatchDog : IMemoryWatchDog
{
    private readonly ILogger<BaseMemoryWatchDog> _logger;
    private readonly IProcessExecutor _processExecutor;
    private readonly ITaskDelayer _taskDelayer;
    private readonly IProcess _processWrapper;
    private readonly IPlatformManager _platformManager;
    /// <summary>
    /// Stops a second Start call from running another loop while one is active; it is reset in the
    /// finally block so Start can run again after the loop ends.
    /// </summary>
    private bool _processActive;

    protected MemoryWatchDogConfiguration MemoryWatchDogConfiguration;

    protected string ProcessName = string.Empty;

    protected BaseMemoryWatchDog(
        ILogger<BaseMemoryWatchDog> logger,
        IProcessExecutor processExecutor,
        ITaskDelayer taskDelayer,
        IProcess processWrapper,
        IPlatformManager platformManager)
    {
        _logger = logger;
        _processExecutor = processExecutor;
        _taskDelayer = taskDelayer;
        _processActive = false;
        _processWrapper = processWrapper;
        _platformManager = platformManager;
    }

    public async Task Start(CancellationToken cancellationToken)
    {
        try
        {
            if (_processActive)
            {
                _logger.LogWarning("A memory watchdog is already active");
                return;
            }

            _processActive = true;

            while (!cancellationToken.IsCancellationRequested)
            {
                // The wait comes before the first measurement, so no check happens until one full
                // interval has passed.
                await _taskDelayer.Delay(TimeSpan.FromMinutes(MemoryWatchDogConfiguration.IntervalBetweenChecksInMinutes),
                    cancellationToken);

                _logger.LogDebug("Getting memory usage for the Memory WatchDog process");

                Thread.MemoryBarrier();
                var memoryUsage = GetMemoryUsage();
                _logger.LogDebug($"Actual memory usage: {memoryUsage} bytes");

                // Bytes are converted to megabytes as a float before the comparison. Example:
                // 536,870,912 bytes is 512 MB, which triggers a restart when the limit is 512.
                // After a restart the loop continues with the next interval.
                if (memoryUsage / 1024.0f / 1024.0f >= MemoryWatchDogConfiguration.MemoryToTriggerRestartInMb)
                {
                    _logger.LogError("Restarting process due to excessive memory consumption");
                    await RestartProcess();
                }
            }
        }
        catch (TaskCanceledException)
        {
            _logger.LogWarning("Memory watchdog task cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
        finally
        {
            _processActive = false;
        }
    }

    /// <summary>
    /// On macOS, ps reports the resident size in kilobytes, which is returned in bytes. If ps fails
    /// or no line matches, this falls back to the working set of the current process.
    /// </summary>
    private long GetMemoryUsage()
    {
        if (_platformManager.IsMacOs())
        {
            // Get process RAM
            var (code, output, _, _) = _processExecutor.Execute("ps",
                "-axm -o rss,comm",
                true,
                TimeSpan.FromSeconds(10));

            if (code == 0)
            {
                // Matching is by substring, and the first line containing ProcessName wins.
                var processLine = output
                    .Split(Environment.NewLine)
                    .FirstOrDefault(x => x.Contains(ProcessName));

                // The leading spaces of the right-aligned column are trimmed, then the regex
                // removes everything from the first space onward.
                if (processLine != null
                    && long.TryParse(Regex.Replace(processLine.Trim(), " .*", string.Empty), out var ram))
                {
                    // Example: a line "  20480 TelviVia.Agent.UI" parses to 20480 KB and returns
                    // 20,971,520 bytes.
                    return ram * 1024;
                }
            }
        }

        return _processWrapper.GetRamUsage();
    }

    protected abstract Task RestartProcess();
}
