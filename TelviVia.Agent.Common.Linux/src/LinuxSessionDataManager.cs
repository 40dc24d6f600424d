/*
 * Tracks local desktop user sessions through systemd-logind on the system D-Bus and turns their
 * changes into SessionChangeEvent values (Logon, Logoff, Lock, Unlock) passed to
 * SessionChangeCallback. StartCheckerTask first reads the distribution and release from
 * lsb_release, then starts a background checker that lists sessions, attaches a property watcher
 * to each and subscribes to session-added and session-removed signals. The handlers share
 * _linuxSessionList and _linuxSessionValuesChangeDisposables, which pair sessions with their
 * watchers by session id, and they keep the logged user current through
 * SetLoggedUserNameAndDomain. InitializeSessionData uses the same session listing to pick an
 * initial logged user.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.SessionData;

using Tmds.DBus;

using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Executor;

namespace TelviVia.Agent.Common.Linux;

/// <summary>
/// Holds one system-bus connection for its whole life; it is built in the constructor and connected
/// by GetLoggedOnSessions, which also rebuilds the login manager proxy on each call.
/// </summary>
public class LinuxSessionDataManager : SessionDataManagerBase
{
    #region Attributes
    private readonly ILogger<LinuxSessionDataManager> _logger;
    private readonly IProcessExecutor _processExecutor;

    /// <summary>
    /// Well-known bus name and object path of the systemd-logind manager, used for the manager
    /// proxy and every session proxy.
    /// </summary>
    private const string LinuxLoginServiceIdentifier = "org.freedesktop.login1";
    private readonly ObjectPath _linuxLoginObjectPath = new("/org/freedesktop/login1");

    /// <summary>
    /// Replaced on each GetLoggedOnSessions call; the new and removed session subscriptions are
    /// made on whichever proxy was created last.
    /// </summary>
    private IManager _linuxLoginManager;
    private Connection _linuxDBusConnection;

    /// <summary>
    /// Pairs a session id with its property watcher. As a list, lookups take the first match, and a
    /// missing id yields the default pair whose Key and Value are null.
    /// </summary>
    private readonly List<KeyValuePair<string, IDisposable>> _linuxSessionValuesChangeDisposables = new();
    /// <summary>
    /// Sessions currently watched; the checker and the new-session handler add entries, and the
    /// logoff paths remove them.
    /// </summary>
    private readonly IList<LinuxSession> _linuxSessionList = new List<LinuxSession>();

    /// <summary>
    /// Greeter account names skipped by the new-session handler; GetLoggedOnSessions tests the same
    /// three names inline, so editing this list alone does not change the initial listing.
    /// </summary>
    private readonly List<string> _linuxDisplayManagerUsers = new()
    {
        "lightdm",
        "gdm",
        "lxdm"
    };

    private LinuxDistribution _currentLinuxDistribution = LinuxDistribution.DEFAULT;
    /// <summary>
    /// Stays 0 when lsb_release fails or prints no single dotted version (a release such as "12"
    /// has no match), and 0 is treated as unknown by the Ubuntu check in StartCheckerTask.
    /// </summary>
    private int _currentLinuxMajorVersion;
    private int _currentLinuxMinorVersion;
    /// <summary>
    /// When true, a session becoming Active stands in for the unlock signal in the property
    /// handler.
    /// </summary>
    private bool _currentLinuxWithoutLockUnlockEvent;

    /// <summary>
    /// Captures the letters after "ID:", so "Distributor ID:\tLinuxmint" yields "Linuxmint",
    /// lowercased later to "linuxmint".
    /// </summary>
    private const string LinuxDistributionRegex = @"ID:\s+([a-zA-Z]*)";
    /// <summary>
    /// "Release:\t20.04" gives groups "20" and "04", parsed to major 20 and minor 4.
    /// </summary>
    private const string LinuxVersionRegex = @"(\d+)\.(\d+)";

    /// <summary>
    /// LINUX_MINT makes every lock check read IdleHint instead of LockedHint; UBUNTU and DEFAULT
    /// both use LockedHint.
    /// </summary>
    private enum LinuxDistribution
    {
        UBUNTU,
        LINUX_MINT,
        DEFAULT
    }

    #endregion

    public LinuxSessionDataManager(ILogger<LinuxSessionDataManager> logger, IPlatformManager platformManager, IProcessExecutor processExecutor) : base(logger, platformManager, processExecutor)
    {
        _logger = logger;
        _processExecutor = processExecutor;
        // Only the connection object is built here; no bus traffic happens until
        // GetLoggedOnSessions awaits ConnectAsync.
        _linuxDBusConnection = new Connection(new ClientConnectionOptions(Address.System) { AutoConnect = true });
    }

    #region Overrider SessionDataManagerBase methods

    /// <summary>
    /// Detection runs synchronously before the checker starts, because every handler reads the
    /// distribution and the no-lock-event flag set here.
    /// </summary>
    public override void StartCheckerTask(CancellationToken cancellationToken)
    {
        var resultLsbRelease = _processExecutor.Execute("lsb_release", "-i");
        _logger.LogTrace("lsb_release -i: " + resultLsbRelease.Output);
        if (resultLsbRelease.Code == 0)
        {
            var matches = Regex.Matches(resultLsbRelease.Output, LinuxDistributionRegex, RegexOptions.IgnoreCase);
            // Exactly one match with one capture is required; any other output leaves the
            // distribution at DEFAULT.
            if (matches.Count == 1 && matches[0].Groups.Count == 2)
            {
                string distribution = matches[0].Groups[1].Value.ToLower();
                _logger.LogInformation("Session check on (" + distribution + ") distribution.");
                _currentLinuxDistribution = distribution switch
                {
                    "linuxmint" => LinuxDistribution.LINUX_MINT,
                    "ubuntu" => LinuxDistribution.UBUNTU,
                    _ => LinuxDistribution.DEFAULT
                };
            }
        }

        var result = _processExecutor.Execute("lsb_release", "-r");
        _logger.LogTrace("lsb_release -r: " + result.Output);
        if (result.Code == 0)
        {
            var matches = Regex.Matches(result.Output, LinuxVersionRegex, RegexOptions.IgnoreCase);
            if (matches.Count == 1 && matches[0].Groups.Count == 3)
            {
                // A digit run too long for an int makes TryParse fail and store 0, which later
                // counts as an unknown version.
                Int32.TryParse(matches[0].Groups[1].Value, out _currentLinuxMajorVersion);
                Int32.TryParse(matches[0].Groups[2].Value, out _currentLinuxMinorVersion);
                _logger.LogInformation($"Session check on ({_currentLinuxMajorVersion}.{_currentLinuxMinorVersion}) version.");
            }
        }

        // For example Ubuntu "20.04" gives major 20, so Active changes are used for unlock;
        // "22.04" or an unknown major of 0 keeps normal lock handling.
        if (_currentLinuxDistribution == LinuxDistribution.UBUNTU && _currentLinuxMajorVersion < 22 &&
            _currentLinuxMajorVersion > 0)
        {
            _currentLinuxWithoutLockUnlockEvent = true;
        }

        // StartNew with an async lambda returns a Task wrapping the inner task; the outer one
        // completes at the first await, and neither is awaited, so errors are caught inside the
        // checker itself.
        CancellationToken = cancellationToken;
        Task.Factory.StartNew(async () => await StartLinuxSessionEventCheckerAsync(),
            CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public override async Task InitializeSessionData()
    {
        // Any failure, including a bus connection error, is logged and swallowed, leaving the
        // logged user as it was.
        try
        {
            var activeSessions = await GetLoggedOnSessions();
            if (activeSessions.Count > 0 && LoggedUserName == string.Empty)
            {
                // When no unlocked session set the logged user, the first one listed becomes it.
                var activeSession = activeSessions.First();
                SetLoggedUserNameAndDomain(string.Empty, activeSession.UserName);
            }
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
        }
    }

    #endregion

    #region Linux methods

    /// <summary>
    /// Reads each session's properties one D-Bus call at a time and returns the local, non-greeter
    /// sessions, locked or not. As a side effect each unlocked session sets the logged user, so
    /// with several unlocked sessions the last one listed wins.
    /// </summary>
    private async Task<IList<LinuxSession>> GetLoggedOnSessions()
    {
        IList<LinuxSession> activeSessions = new List<LinuxSession>();

        // Connects the shared system-bus connection (a no-op once connected; after a disconnect it
        // connects again) and replaces the manager proxy on every call. Both the initial read and
        // each checker run call this method.
        await _linuxDBusConnection.ConnectAsync();
        _linuxLoginManager = _linuxDBusConnection.CreateProxy<IManager>(LinuxLoginServiceIdentifier, _linuxLoginObjectPath);

        var sessions = await _linuxLoginManager.ListSessionsAsync();
        // Only the id (for the warning) and the object path of each listed entry are used; the
        // user name and flags are read from the session object itself.
        foreach ((string sessionId, uint _, string _, string _, ObjectPath path) in sessions)
        {
            // A DBusException on one session is logged and the loop moves on to the next; other
            // exception types leave the method.
            try
            {
                ISession sessionProxy = _linuxDBusConnection.CreateProxy<ISession>(LinuxLoginServiceIdentifier, path);
                var sessionIdValue = await sessionProxy.GetIdAsync();
                var lockedHint = await sessionProxy.GetLockedHintAsync();
                var idleHint = await sessionProxy.GetIdleHintAsync();
                var userName = await sessionProxy.GetNameAsync();
                var remote = await sessionProxy.GetRemoteAsync();
                var active = await sessionProxy.GetActiveAsync();
                var state = await sessionProxy.GetStateAsync();
                var remoteUser = await sessionProxy.GetRemoteUserAsync();
                // On Linux Mint the idle hint decides whether the session counts as locked.
                var lockOrIdleHint = lockedHint;
                if (_currentLinuxDistribution == LinuxDistribution.LINUX_MINT)
                {
                    lockOrIdleHint = idleHint;
                }
                _logger.LogTrace(
                    $"Linux init session: user=({userName}) remote=({remote}) remoteUser=({remoteUser}) sessionId=({sessionIdValue}) lockedHint=({lockedHint}) idleHint=({idleHint}) active=({active}) state=({state})");

                // A session is remote if logind flags it so or it has a remote user; such sessions
                // are never tracked.
                if (remote || !string.IsNullOrEmpty(remoteUser)) continue;
                if (userName is "lightdm" or "gdm" or "lxdm") continue;
                if (!lockOrIdleHint)
                {
                    SetLoggedUserNameAndDomain(string.Empty, userName);
                }
                activeSessions.Add(new LinuxSession(sessionIdValue, userName, sessionProxy.ObjectPath));
            }
            catch (DBusException dBusException)
            {
                _logger.LogWarning($"Session {sessionId}: {dBusException}");
            }
        }

        return activeSessions;
    }

    /// <summary>
    /// Rebuilds all tracking from scratch: disposes old watchers, clears both lists, lists sessions
    /// again, attaches new watchers and subscribes to session signals. It runs once from
    /// StartCheckerTask and again after every bus disconnect.
    /// </summary>
    private async Task StartLinuxSessionEventCheckerAsync()
    {
        try
        {
            _logger.LogInformation("Starting Linux session event checker async");

            // Disposing before clearing stops the old watchers from firing for sessions that are
            // no longer tracked.
            foreach (KeyValuePair<string, IDisposable> itemKeyValue in _linuxSessionValuesChangeDisposables)
            {
                itemKeyValue.Value.Dispose();
            }
            _linuxSessionValuesChangeDisposables.Clear();
            _linuxSessionList.Clear();

            IList<LinuxSession> activeSessions = await GetLoggedOnSessions();

            // Subscribed once connected, because a handler being added is told the current state at
            // once. Each run replaces the earlier subscription, so the handler is never doubled.
            _linuxDBusConnection.StateChanged -= LinuxDBusConnectionOnStateChanged;
            _linuxDBusConnection.StateChanged += LinuxDBusConnectionOnStateChanged;

            foreach (LinuxSession activeSession in activeSessions)
            {
                ISession sessionProxy = _linuxDBusConnection.CreateProxy<ISession>(LinuxLoginServiceIdentifier, activeSession.ObjectPath);
                // The lambda captures only the user name, so the property handler finds its
                // session by user, not by id.
                IDisposable watcher = await sessionProxy.WatchPropertiesAsync((changes) => WatchLinuxSessionPropertiesAsync(changes, activeSession.UserName));

                _linuxSessionList.Add(activeSession);
                // These reads feed only the debug log below.
                var lockedHint = await sessionProxy.GetLockedHintAsync();
                var idleHint = await sessionProxy.GetIdleHintAsync();
                var active = await sessionProxy.GetActiveAsync();
                var state = await sessionProxy.GetStateAsync();
                _logger.LogDebug($"Added linux event watcher: user=({activeSession.UserName}) sessionId=({activeSession.SessionId}) lockedHint=({lockedHint}) idleHint=({idleHint}) active=({active}) state=({state})");
                _linuxSessionValuesChangeDisposables.Add(new KeyValuePair<string, IDisposable>(activeSession.SessionId, watcher));
            }

            // Subscribed after the existing sessions are watched; sessions that appear between the
            // listing and this point raise no new-session call.
            await _linuxLoginManager.WatchSessionNewAsync(WatchLinuxSessionNewAsync);
            await _linuxLoginManager.WatchSessionRemovedAsync(WatchLinuxSessionRemoveAsync);
        }
        catch (Exception exception)
        {
            // A failure ends this run; tracking is rebuilt only on the next Disconnected state.
            _logger.LogException(exception);
        }
    }

    private void LinuxDBusConnectionOnStateChanged(object? sender, ConnectionStateChangedEventArgs e)
    {
        // Event handlers return void, so the async work is started and not awaited; its exceptions
        // are not observed here.
        _ = LinuxDBusConnectionOnStateChangedTask(sender, e);
    }

    private async Task LinuxDBusConnectionOnStateChangedTask(object? sender, ConnectionStateChangedEventArgs e)
    {
        _logger.LogTrace($"DBus Connection status changed to {e.State}");
        // Only a disconnect triggers a rebuild; other states are just logged.
        if (e.State == ConnectionState.Disconnected)
        {
            _ = StartLinuxSessionEventCheckerAsync();
        }
    }

    private void WatchLinuxSessionRemoveAsync((string sessionId, ObjectPath objectPath) session)
    {
        _ = WatchLinuxSessionRemoveAsyncTask(session);
    }

    /// <summary>
    /// Reports Logoff only for tracked sessions; removed greeter, remote or unknown sessions raise
    /// nothing.
    /// </summary>
    private async Task WatchLinuxSessionRemoveAsyncTask((string sessionId, ObjectPath objectPath) session)
    {
        _logger.LogTrace("Removed linux remove session event: sessionId=(" + session.sessionId + ")");

        var activeSession = _linuxSessionList.FirstOrDefault(x => x.SessionId == session.sessionId);
        if (activeSession != null)
        {
            _logger.LogDebug($"Removed linux event watcher: userName=({activeSession.UserName}) sessionId=({session.sessionId})");
            var sessionChangeEvent = new SessionChangeEvent
            {
                EventType = SessionChangeEventType.Logoff,
                UserName = activeSession.UserName,
                Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(),
                ActiveUserChanges = true
            };
            // The logged user is cleared on any tracked logoff, whichever user held it.
            SetLoggedUserNameAndDomain(string.Empty, string.Empty);
            _linuxSessionList.Remove(activeSession);
            KeyValuePair<string, IDisposable> sessionWatcher = _linuxSessionValuesChangeDisposables.FirstOrDefault(x => x.Key == session.sessionId);
            // The watcher may not be stored yet for a listed session. Then the default pair has a
            // null Value.
            sessionWatcher.Value?.Dispose();
            // When no watcher was found, the default pair matches no entry and nothing is removed.
            _linuxSessionValuesChangeDisposables.Remove(sessionWatcher);
            _logger.LogTrace($"SessionChangeCallback: EventType=({sessionChangeEvent.EventType}) UserName=({sessionChangeEvent.UserName}) ActiveUserChanges=({sessionChangeEvent.ActiveUserChanges})");
            // Invoked last, after the lists and the logged user are updated.
            SessionChangeCallback?.Invoke(sessionChangeEvent);
        }
    }

    private void WatchLinuxSessionNewAsync((string sessionId, ObjectPath objectPath) session)
    {
        _ = WatchLinuxSessionNewAsyncTask(session);
    }

    /// <summary>
    /// Handles a session-added signal: reads its properties, drops remote and greeter sessions,
    /// keeps one tracked session per user, reports Logon only if the session starts unlocked, then
    /// attaches a property watcher.
    /// </summary>
    private async Task WatchLinuxSessionNewAsyncTask((string sessionId, ObjectPath objectPath) session)
    {
        ISession sessionProxy = _linuxDBusConnection.CreateProxy<ISession>(LinuxLoginServiceIdentifier, session.objectPath);
        var lockedHint = await sessionProxy.GetLockedHintAsync();
        var idleHint = await sessionProxy.GetIdleHintAsync();
        var userName = await sessionProxy.GetNameAsync();
        var remote = await sessionProxy.GetRemoteAsync();
        var active = await sessionProxy.GetActiveAsync();
        var state = await sessionProxy.GetStateAsync();
        var remoteUser = await sessionProxy.GetRemoteUserAsync();
        var lockOrIdleHint = lockedHint;
        if (_currentLinuxDistribution == LinuxDistribution.LINUX_MINT)
        {
            lockOrIdleHint = idleHint;
        }
        _logger.LogTrace(
            $"Linux new session event: user=({userName}) remote=({remote}) remoteUser=({remoteUser}) sessionId=({session.sessionId}) lockedHint=({lockedHint}) idleHint=({idleHint}) active=({active}) state=({state})");

        if (remote || !string.IsNullOrEmpty(remoteUser)) return;
        if (_linuxDisplayManagerUsers.Contains(userName)) return;

        // For example, if session "3" of a user is tracked and session "5" of the same user
        // appears, "3" and its watcher are dropped and "5" replaces it.
        var oldSession = _linuxSessionList.FirstOrDefault(x => x.UserName == userName);
        if (oldSession != null)
        {
            _linuxSessionList.Remove(oldSession);
            KeyValuePair<string, IDisposable> oldSessionWatcher = _linuxSessionValuesChangeDisposables.FirstOrDefault(x => x.Key == oldSession.SessionId);
            oldSessionWatcher.Value?.Dispose();
            _linuxSessionValuesChangeDisposables.Remove(oldSessionWatcher);
        }
        // Added before the watcher exists, so property callbacks can already find the session by
        // user name.
        _linuxSessionList.Add(new LinuxSession(session.sessionId, userName, session.objectPath));

        // A session that starts locked raises no Logon; its later unlock arrives through the
        // property watcher as Unlock.
        if (!lockOrIdleHint)
        {
            var sessionChangeEvent = new SessionChangeEvent
            {
                EventType = SessionChangeEventType.Logon,
                UserName = userName,
                Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(),
                ActiveUserChanges = true
            };
            SetLoggedUserNameAndDomain(string.Empty, userName);
            _logger.LogTrace($"SessionChangeCallback: EventType=({sessionChangeEvent.EventType}) UserName=({sessionChangeEvent.UserName}) ActiveUserChanges=({sessionChangeEvent.ActiveUserChanges})");
            SessionChangeCallback?.Invoke(sessionChangeEvent);
        }

        IDisposable watcher = await sessionProxy.WatchPropertiesAsync((changes) => WatchLinuxSessionPropertiesAsync(changes, userName));
        _logger.LogDebug($"Added linux event watcher: user=({userName}) sessionId=({session.sessionId}) lockedHint=({lockedHint}) idleHint=({idleHint}) active=({active}) state=({state})");
        _linuxSessionValuesChangeDisposables.Add(new KeyValuePair<string, IDisposable>(session.sessionId, watcher));
    }

    private void WatchLinuxSessionPropertiesAsync(PropertyChanges propertyChanges, string userName)
    {
        _ = WatchLinuxSessionPropertiesAsyncTask(propertyChanges, userName);
    }

    /// <summary>
    /// Finds the tracked session by user, re-reads its properties (the idle hint here is used by
    /// the Mint logoff test), then maps each changed property: the lock hint gives Lock or Unlock,
    /// and Active gives an unlock substitute on old Ubuntu or a logoff on Mint.
    /// </summary>
    private async Task WatchLinuxSessionPropertiesAsyncTask(PropertyChanges propertyChanges, string userName)
    {
        // The lookup goes by user name, not session id, so the watchers of all listed sessions of
        // one user query the first of them.
        var sessionData = _linuxSessionList.FirstOrDefault(x => x.UserName == userName);
        if (sessionData == null)
        {
            _logger.LogError("Session of user (" + userName + ") not registered");
            return;
        }

        var sessionIdValue = sessionData.SessionId;
        ISession sessionProxy = _linuxDBusConnection.CreateProxy<ISession>(LinuxLoginServiceIdentifier, sessionData.ObjectPath);
        var lockedHint = await sessionProxy.GetLockedHintAsync();
        var idleHint = await sessionProxy.GetIdleHintAsync();
        var remote = await sessionProxy.GetRemoteAsync();
        var active = await sessionProxy.GetActiveAsync();
        var state = await sessionProxy.GetStateAsync();
        _logger.LogTrace(
            $"Linux session properties event: user=({userName}) remote=({remote}) sessionId=({sessionIdValue}) lockedHint=({lockedHint}) idleHint=({idleHint}) active=({active}) state=({state})");

        // Only changed values are examined; invalidated properties are ignored.
        foreach (KeyValuePair<string, object> item in propertyChanges.Changed)
        {
            string lockOrIdleHintValue = "LockedHint";
            if (_currentLinuxDistribution == LinuxDistribution.LINUX_MINT)
            {
                lockOrIdleHintValue = "IdleHint";
            }
            _logger.LogDebug($"Linux watcher property changes: userName=({userName}) ({item.Key})=({item.Value})");
            // The key depends on the distribution: "IdleHint" on Linux Mint, "LockedHint"
            // otherwise.
            if (item.Key == lockOrIdleHintValue)
            {
                if (item.Value is bool)
                {
                    // true maps to Lock and false to Unlock.
                    var eventValue = (bool)item.Value;

                    var sessionChangeEvent = new SessionChangeEvent
                    {
                        EventType = eventValue ? SessionChangeEventType.Lock : SessionChangeEventType.Unlock,
                        UserName = userName,
                        Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(),
                    };
                    // ActiveUserChanges is set only when a user other than the logged one unlocks;
                    // if A is logged and B unlocks, the logged user becomes B, while A unlocking
                    // again leaves the flag false.
                    if (!eventValue && LoggedUserName != userName)
                    {
                        sessionChangeEvent.ActiveUserChanges = true;
                        SetLoggedUserNameAndDomain(string.Empty, userName);
                    }
                    _logger.LogTrace($"SessionChangeCallback: EventType=({sessionChangeEvent.EventType}) UserName=({sessionChangeEvent.UserName}) ActiveUserChanges=({sessionChangeEvent.ActiveUserChanges})");
                    SessionChangeCallback?.Invoke(sessionChangeEvent);
                }
            }

            if (item.Key == "Active")
            {
                if (item.Value is bool)
                {
                    var activeValue = (bool)item.Value;
                    // Applies only with the old-Ubuntu flag: a session becoming active for a user
                    // other than the logged one is reported as Unlock; the same user raises
                    // nothing.
                    if (_currentLinuxWithoutLockUnlockEvent && activeValue && LoggedUserName != userName)
                    {
                        var sessionChangeEvent = new SessionChangeEvent
                        {
                            EventType = SessionChangeEventType.Unlock,
                            UserName = userName,
                            Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(),
                            ActiveUserChanges = true
                        };
                        SetLoggedUserNameAndDomain(string.Empty, userName);
                        _logger.LogTrace($"SessionChangeCallback: EventType=({sessionChangeEvent.EventType}) UserName=({sessionChangeEvent.UserName}) ActiveUserChanges=({sessionChangeEvent.ActiveUserChanges})");
                        SessionChangeCallback?.Invoke(sessionChangeEvent);
                    }

                    // On Linux Mint, a session turning inactive while its idle hint (read above)
                    // is false counts as logoff; its entry and watcher are removed, so no later
                    // changes arrive from it.
                    if (_currentLinuxDistribution == LinuxDistribution.LINUX_MINT && !activeValue && !idleHint)
                    {
                        var sessionChangeEvent = new SessionChangeEvent
                        {
                            EventType = SessionChangeEventType.Logoff,
                            UserName = sessionData.UserName,
                            Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(),
                            ActiveUserChanges = true
                        };
                        SetLoggedUserNameAndDomain(string.Empty, string.Empty);
                        _linuxSessionList.Remove(sessionData);
                        KeyValuePair<string, IDisposable> sessionWatcher = _linuxSessionValuesChangeDisposables.FirstOrDefault(x => x.Key == sessionData.SessionId);
                        sessionWatcher.Value?.Dispose();
                        _linuxSessionValuesChangeDisposables.Remove(sessionWatcher);
                        _logger.LogTrace($"SessionChangeCallback: EventType=({sessionChangeEvent.EventType}) UserName=({sessionChangeEvent.UserName}) ActiveUserChanges=({sessionChangeEvent.ActiveUserChanges})");
                        SessionChangeCallback?.Invoke(sessionChangeEvent);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A plain holder with public mutable fields and no equality override, so List.Remove matches
    /// by reference; removals pass instances taken from the list.
    /// </summary>
    private class LinuxSession
    {
        public string SessionId;
        public string UserName;
        public ObjectPath ObjectPath;

        public LinuxSession(string sessionId, string userName, ObjectPath objectPath)
        {
            SessionId = sessionId;
            UserName = userName;
            ObjectPath = objectPath;
        }
    }

    #endregion
}
