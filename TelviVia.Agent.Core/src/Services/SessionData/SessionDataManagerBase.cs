/*
 * Tracks which account runs the agent process and which user is recorded as logged in, and
 * describes session change events. The constructor resolves the process owner once. On Windows it
 * takes the current Windows identity, and on Linux and macOS it runs ps for the current process
 * id. The logged user and domain stay empty until SetLoggedUserNameAndDomain is called, and
 * GetUserActiveOsQueryResults reports them only after that. The checker task, session
 * initialization and session-change handling are empty virtual hooks, and ConfigureCallbacks only
 * stores the callback for them.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Models.OsQuery;
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Core.Services.SessionData;

public class SessionChangeEvent
{
    public SessionChangeEventType EventType;
    public bool ActiveUserChanges;
    public string UserName = string.Empty;
    public string UserDomain = string.Empty;
    public string Timestamp = string.Empty;

    /// <summary>
    /// Maps the event kind to a login state: logoff and lock give LOGOUT, logon and unlock give
    /// LOGIN, and any other kind gives an empty string.
    /// </summary>
    public string GetType()
    {
        switch (EventType)
        {
            case SessionChangeEventType.Logoff:
            case SessionChangeEventType.Lock:
                return "LOGOUT";
            case SessionChangeEventType.Logon:
            case SessionChangeEventType.Unlock:
                return "LOGIN";
            default:
                return string.Empty;
        }
    }

    public string GetEvent()
    {
        // Upper-cased enum name, so Lock gives LOCK while GetType gives LOGOUT for the same event.
        return EventType.ToString().ToUpper();
    }
}

public class SessionDataManagerBase : ISessionDataManager
{
    private readonly ILogger<SessionDataManagerBase> _logger;
    private readonly IPlatformManager _platformManager;
    private readonly IProcessExecutor _processExecutor;

    protected CancellationToken CancellationToken;
    protected Func<SessionChangeEvent, Task>? SessionChangeCallback;
    protected string ProcessOwner = string.Empty;
    protected string LoggedUserName = string.Empty;
    protected string LoggedDomain = string.Empty;

    public SessionDataManagerBase(ILogger<SessionDataManagerBase> logger, IPlatformManager platformManager,
        IProcessExecutor processExecutor)
    {
        _logger = logger;
        _platformManager = platformManager;
        _processExecutor = processExecutor;
        // Called in the constructor so ProcessOwner is set before any getter runs; if no platform
        // check matches, it stays empty.
        UpdateOwnerData();
    }

    protected void UpdateOwnerData()
    {
        if (_platformManager.IsWindows())
        {
            ProcessOwner = WindowsIdentity.GetCurrent().Name;
        }
        else if (_platformManager.IsLinux())
        {
            ProcessOwner = GetCurrentProcessOwnerMacOsAndLinux();
        }
        else if (_platformManager.IsMacOs())
        {
            ProcessOwner = GetCurrentProcessOwnerMacOsAndLinux();
        }

        _logger.LogInformation($"ProcessOwner = {ProcessOwner}");
    }

    public virtual void StartCheckerTask(CancellationToken cancellationToken)
    {
    }

    public virtual Task InitializeSessionData()
    {
        return Task.CompletedTask;
    }

    public void ConfigureCallbacks(Func<SessionChangeEvent, Task>? sessionChangeCallback)
    {
        SessionChangeCallback = sessionChangeCallback;
    }

    public string GetProcessOwnerName()
    {
        return ProcessOwner.Split('\\').ToList().LastOrDefault()!;
    }

    public string GetLoggedUserName()
    {
        return LoggedUserName;
    }

    public string GetLoggedDomain()
    {
        return LoggedDomain;
    }

    public OsQueryResult? GetUserActiveOsQueryResults()
    {
        // An empty LoggedUserName means no user has been recorded yet, so null is returned instead
        // of a one-row result.
        if (LoggedUserName != string.Empty)
            return new OsQueryResult
            {
                Results = new List<Dictionary<string, string>>
                {
                    new()
                    {
                        { "DOMAIN", LoggedDomain },
                        { "NAME", LoggedUserName }
                    }
                }
            };
        return null;
    }

    public virtual void OnSessionChange(SessionChangeDescription sessionChangeDescription)
    {
    }

    public void SetLoggedUserNameAndDomain(string domain, string userName)
    {
        LoggedUserName = userName;
        LoggedDomain = domain;
        _logger.LogInformation($"LoggedDomain = {LoggedDomain} | LoggedUserName = {LoggedUserName}");
    }

    private string GetCurrentProcessOwnerMacOsAndLinux()
    {
        // "user=" sets an empty column header, so stdout holds only the owner name plus a line
        // break.
        var (exitCode, stdOut, _, _) = _processExecutor.Execute("ps",
            $"-o user= -p {Process.GetCurrentProcess().Id}",
            true,
            TimeSpan.FromSeconds(120), true, false, true, null);

        // A failed ps call yields an empty owner instead of an exception.
        if (exitCode != 0) return "";
        return stdOut.Replace(Environment.NewLine, "");
    }
}
