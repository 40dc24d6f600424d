/*
 * Runs the platform-specific background service inside the generic host. It resolves the service
 * from Di, starts it with the command-line parameters and waits for the stop signal; StopAsync
 * calls OnStop first.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using TelviVia.Agent.Core.Common;
using TelviVia.Agent.Core.DependencyInjection;

namespace TelviVia.Agent.Core.Services;

public class ServiceHost : BackgroundService
{
    private readonly ICommandLineProvider _commandLineProvider;
    private IMultiPlatformBackgroundService _multiPlatformBackgroundService;

    public ServiceHost(ICommandLineProvider commandLineProvider)
    {
        _commandLineProvider = commandLineProvider;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _multiPlatformBackgroundService = Di.Get<IMultiPlatformBackgroundService>();
        _multiPlatformBackgroundService.OnStart(_commandLineProvider.Parameters);
        // A delay of -1 never ends on its own; only cancellation of stoppingToken ends it.
        await Task.Delay(-1, stoppingToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _multiPlatformBackgroundService.OnStop();
        return base.StopAsync(cancellationToken);
    }
}
