/*
 * Watches the UI process. Limits come from the base configuration manager rather than the service
 * configuration, ps lines are matched against the UI process name, and restarts are delegated to
 * UiProcessHelper.Restart.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SystemWrapper.IO;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Core.Services.WatchDog;

public class UiMemoryWatchDog : BaseMemoryWatchDog
{
    private readonly IProcessExecutor _processExecutor;
    private readonly IFileWrap _fileWrap;
    private readonly IPlatformManager _platformManager;
    /// <summary>
    /// The logger and delayer are kept here as well as in the base class because the restart helper
    /// takes them as arguments, along with the file wrapper.
    /// </summary>
    private readonly ILogger<UiMemoryWatchDog> _logger;
    private readonly ITaskDelayer _taskDelayer;

    public UiMemoryWatchDog(
        ILogger<UiMemoryWatchDog> logger,
        IBaseConfigurationManager baseConfigurationManager,
        IProcessExecutor processExecutor,
        ITaskDelayer taskDelayer,
        IProcess processWrapper,
        IFileWrap fileWrap,
        IPlatformManager platformManager)
        : base(logger, processExecutor, taskDelayer, processWrapper, platformManager)
    {
        MemoryWatchDogConfiguration = baseConfigurationManager.Get<MemoryWatchDogConfiguration>();
        _processExecutor = processExecutor;
        _fileWrap = fileWrap;
        _platformManager = platformManager;
        _logger = logger;
        _taskDelayer = taskDelayer;
        ProcessName = "TelviVia.Agent.UI";
    }

    /// <summary>
    /// The restart is awaited, so the next memory check waits until UiProcessHelper.Restart has
    /// finished.
    /// </summary>
    protected override async Task RestartProcess()
    {
        await UiProcessHelper.Restart(
            _platformManager,
            _fileWrap,
            _processExecutor,
            _logger,
            _taskDelayer);
    }
}
