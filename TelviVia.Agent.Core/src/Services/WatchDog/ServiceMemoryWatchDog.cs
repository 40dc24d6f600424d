/*
 * Watches the service process. Limits come from the service configuration, ps lines are matched
 * against the service's macOS process name, and restarts are delegated to
 * ServiceProcessHelper.Restart.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Core.Services.WatchDog;

public class ServiceMemoryWatchDog : BaseMemoryWatchDog
{
    /// <summary>
    /// The base class keeps its executor and platform manager private, so this class holds its own
    /// references to pass to the restart helper.
    /// </summary>
    private readonly IProcessExecutor _processExecutor;
    private readonly IEnvironmentWrapper _environmentWrapper;
    private readonly IPlatformManager _platformManager;

    public ServiceMemoryWatchDog(
        ILogger<ServiceMemoryWatchDog> logger,
        IServiceConfigurationManager serviceConfigurationManager,
        IProcessExecutor processExecutor,
        IEnvironmentWrapper environmentWrapper,
        ITaskDelayer taskDelayer,
        IProcess processWrapper,
        IPlatformManager platformManager)
        : base(logger, processExecutor, taskDelayer, processWrapper, platformManager)
    {
        MemoryWatchDogConfiguration = serviceConfigurationManager.Get<MemoryWatchDogConfiguration>();
        _processExecutor = processExecutor;
        _environmentWrapper = environmentWrapper;
        _platformManager = platformManager;
        ProcessName = "TelviVia.Agent.Service.Osx";
    }

    /// <summary>
    /// The restart helper is called synchronously and a completed task is returned, so the watchdog
    /// loop resumes as soon as the call returns.
    /// </summary>
    protected override Task RestartProcess()
    {
        ServiceProcessHelper.Restart(
            _platformManager,
            _processExecutor,
            _environmentWrapper);

        return Task.CompletedTask;
    }
}
