/*
 * Keeps session identity strings in memory. The process owner is read only on Windows, and only
 * when UpdateSessionData runs. The logged-in user and domain come from outside through the setter.
 * Every value starts empty, so the getters return empty strings until filled.
 */
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Services.PlatformManager;
using System;
using System.Security.Principal;
using System.Linq;

namespace TelviVia.Agent.Core.Services.SessionData;

public class SessionDataManager(ILogger<SessionDataManager> logger, IPlatformManager platformManager) : ISessionDataManager
{
    private readonly ILogger<SessionDataManager> _logger = logger;
    private readonly IPlatformManager _platformManager = platformManager;
    private string _processOwner = string.Empty;
    private string _loggedUserName = string.Empty;
    private string _loggedDomain = string.Empty;

    public void UpdateSessionData()
    {
        // On other platforms the process owner stays empty.
        if (!_platformManager.IsWindows())
        {
            return;
        }

        _processOwner = WindowsIdentity.GetCurrent().Name;
        _logger.LogInformation("ProcessOwner = "+ _processOwner);
    }

    public string GetProcessOwnerName()
    {
        return _processOwner.Split('\\').ToList().LastOrDefault();
    }

    public string GetLoggedUserName()
    {
        return _loggedUserName;
    }

    public string GetLoggedDomain()
    {
        return _loggedDomain;
    }
    
    /// <summary>
    /// The domain comes first and the user name second, the reverse of the getter order.
    /// </summary>
    public void SetLoggedUserNameAndDomain(string domain, string userName)
    {
        _loggedUserName = userName;
        _loggedDomain = domain;
        _logger.LogInformation("LoggedDomain = "+ _loggedDomain + " | LoggedUserName = "+ _loggedUserName);
    }

}
