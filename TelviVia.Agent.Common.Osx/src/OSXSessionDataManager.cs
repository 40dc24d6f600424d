using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.SessionData;

namespace TelviVia.Agent.Common.Osx;

/// <summary>
/// Takes the logged user from the owner of /dev/console. No session events are watched.
/// </summary>
public class OSXSessionDataManager : SessionDataManagerBase
{
    private readonly ILogger<OSXSessionDataManager> _logger;
    private readonly IProcessExecutor _processExecutor;

    public OSXSessionDataManager(ILogger<OSXSessionDataManager> logger, IPlatformManager platformManager, IProcessExecutor processExecutor) : base(logger, platformManager, processExecutor)
    {
        _logger = logger;
        _processExecutor = processExecutor;
    }

    public override Task InitializeSessionData()
    {
        try
        {
            var result = _processExecutor.Execute("stat", "-f %Su /dev/console");
            // At the login window the console belongs to root: no user is logged in then.
            if (result.Code == 0 && result.Output.Trim() != string.Empty && result.Output.Trim() != "root")
            {
                SetLoggedUserNameAndDomain(string.Empty, result.Output.Trim());
            }
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
        }

        return Task.CompletedTask;
    }
}
