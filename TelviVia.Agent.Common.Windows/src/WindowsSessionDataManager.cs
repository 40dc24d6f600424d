/*
 * Tracks which user is logged on to the machine for the shared session logic in the base class, by
 * querying Windows Terminal Services sessions through Wtsapi32. At construction it records the
 * process owner and takes the first active session's user as the logged user. After that, service
 * session-change notifications update the tracked user and domain and pass a SessionChangeEvent to
 * the registered callback for lock, unlock, logon and logoff. GetSessions enumerates every session
 * and GetWindowsSessionData reads each one's user and domain, freeing each native buffer after
 * copying it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.SessionData;

namespace TelviVia.Agent.Common.Windows;

public partial class WindowsSessionDataManager : SessionDataManagerBase
{
    private readonly ILogger<WindowsSessionDataManager> _logger;

    public WindowsSessionDataManager(ILogger<WindowsSessionDataManager> logger,
        IPlatformManager platformManager, IProcessExecutor processExecutor) : base(logger, platformManager,
        processExecutor)
    {
        _logger = logger;
        ProcessOwner = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        _logger.LogInformation("ProcessOwner = " + ProcessOwner);

        // The constructor runs the startup lookup itself, so the logged user is already set, if
        // any session is active, before any notification arrives.
        GetLoggedUserDataOnStartUp();
    }

    /// <summary>
    /// Session data is read for the notified session before the switch, for every reason; reasons
    /// other than the four handled ones send no event and change no state.
    /// </summary>
    public override void OnSessionChange(SessionChangeDescription sessionChangeDescription)
    {
        var windowsSessionData = GetWindowsSessionData(sessionChangeDescription.SessionId);
        switch (sessionChangeDescription.Reason)
        {
            case SessionChangeReason.SessionLock:
                // Lock reports the user already tracked, not the owner of the locking session, and
                // never changes the tracked user.
                var sessionLockedEvent = new SessionChangeEvent
                {
                    EventType = SessionChangeEventType.Lock,
                    UserDomain = LoggedDomain,
                    UserName = LoggedUserName,
                    Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(),
                    ActiveUserChanges = false
                };
                SessionChangeCallback?.Invoke(sessionLockedEvent);
                break;
            case SessionChangeReason.SessionUnlock:
                var sessionUnLockedEvent = new SessionChangeEvent
                {
                    EventType = SessionChangeEventType.Unlock,
                    UserDomain = windowsSessionData.Domain,
                    UserName = windowsSessionData.Username,
                    Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(),
                    ActiveUserChanges = false
                };

                // Unlock by a different user than the tracked one marks ActiveUserChanges and
                // makes that user the tracked one before the event is sent.
                if (LoggedUserName != windowsSessionData.Username)
                {
                    sessionUnLockedEvent.ActiveUserChanges = true;
                    SetLoggedUserNameAndDomain(windowsSessionData.Domain, windowsSessionData.Username);
                }

                SessionChangeCallback?.Invoke(sessionUnLockedEvent);
                break;
            case SessionChangeReason.SessionLogon:
                var sessionLogonEvent = new SessionChangeEvent
                {
                    EventType = SessionChangeEventType.Logon,
                    UserDomain = windowsSessionData.Domain,
                    UserName = windowsSessionData.Username,
                    Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(),
                    ActiveUserChanges = true
                };
                // Logon always makes the session's owner the tracked user, even if another user
                // was tracked.
                SetLoggedUserNameAndDomain(windowsSessionData.Domain, windowsSessionData.Username);
                SessionChangeCallback?.Invoke(sessionLogonEvent);
                break;
            case SessionChangeReason.SessionLogoff:
                // Another session logging off while the tracked user keeps a session changes nothing.
                if (GetSessions().Any(session => session.SessionId != sessionChangeDescription.SessionId && session.Username == LoggedUserName))
                    break;
                var sessionLogoffEvent = new SessionChangeEvent
                {
                    EventType = SessionChangeEventType.Logoff,
                    UserDomain = LoggedDomain,
                    UserName = LoggedUserName,
                    Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString(),
                    ActiveUserChanges = true
                };
                // Clearing happens after the event was built, so the event still names the user
                // who logged off.
                SetLoggedUserNameAndDomain(string.Empty, string.Empty);
                SessionChangeCallback?.Invoke(sessionLogoffEvent);
                break;
        }
    }

    /// <summary>
    /// With no active session nothing is set; with several, only the first one returned by
    /// enumeration is used and an error is logged.
    /// </summary>
    private void GetLoggedUserDataOnStartUp()
    {
        var windowsSessionDataList = GetSessions().Where(windowsSession =>
            windowsSession.State == WTS_CONNECTSTATE_CLASS.WTSActive).ToList();

        if (windowsSessionDataList.Count == 0)
            return;

        if (windowsSessionDataList.Count > 1)
            _logger.LogError("More than one active user. We work with the first one.");

        SetLoggedUserNameAndDomain(windowsSessionDataList.First().Domain, windowsSessionDataList.First().Username);
    }

    /// <summary>
    /// Every session of this machine with its connect state and owner.
    /// </summary>
    private static List<WindowsSessionData> GetSessions()
    {
        var sessions = new List<WindowsSessionData>();
        IntPtr sessionInfo = IntPtr.Zero;
        int count = 0;
        // A zero handle means the local server and version 1 is the version the call takes; a zero
        // return means failure, and an empty list is returned with nothing to free.
        if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref sessionInfo, ref count) == 0)
            return sessions;

        // The native call returns one contiguous array, so entry i sits i times the struct size
        // past the start; each entry's string is copied while marshaling, before the whole block
        // is freed.
        var size = Marshal.SizeOf<WTS_SESSION_INFO>();
        for (var i = 0; i < count; i++)
        {
            var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(sessionInfo + i * size);
            var sessionData = GetWindowsSessionData(info.SessionID);
            sessionData.StationName = info.pWinStationName;
            sessionData.State = info.State;
            sessions.Add(sessionData);
        }

        WTSFreeMemory(sessionInfo);
        return sessions;
    }

    private static WindowsSessionData GetWindowsSessionData(int sessionId)
    {
        // These defaults stay when a query fails or returns an empty string, so such a session is
        // reported as user 'SYSTEM' with an empty domain.
        var sessionData = new WindowsSessionData
        {
            SessionId = sessionId,
            Domain = string.Empty,
            Username = "SYSTEM"
        };

        // The byte count includes the terminating null, so an empty name gives 1 and is skipped
        // while 'bob' gives 4 and is read; with no CharSet set, the ANSI entry point is bound,
        // matching PtrToStringAnsi.
        if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsInfoClass.WTSUserName, out var buffer, out var strLen) &&
            strLen > 1)
            sessionData.Username = Marshal.PtrToStringAnsi(buffer);

        WTSFreeMemory(buffer);
        if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsInfoClass.WTSDomainName, out buffer, out strLen) &&
            strLen > 1)
            sessionData.Domain = Marshal.PtrToStringAnsi(buffer);

        WTSFreeMemory(buffer);

        return sessionData;
    }

    [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
    private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId,
        WtsInfoClass wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("Wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(IntPtr pointer);

    private enum WtsInfoClass
    {
        /// <summary>
        /// These values equal the positions of the same names in WTS_INFO_CLASS below: user name 5,
        /// domain name 7.
        /// </summary>
        WTSUserName = 5,
        WTSDomainName = 7
    }


    [DllImport("wtsapi32.dll", EntryPoint = "WTSOpenServer")]
    private static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSCloseServer")]
    private static extern void WTSCloseServer(IntPtr hServer);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessions")]
    private static extern int WTSEnumerateSessions(
        IntPtr hServer,
        [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
        [MarshalAs(UnmanagedType.U4)] Int32 Version,
        ref IntPtr ppSessionInfo,
        [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
    private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass,
        out IntPtr ppBuffer, out uint pBytesReturned);

    /// <summary>
    /// Laid out like the native session entry; the string is marshaled as ANSI to match the ANSI
    /// enumeration entry point.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public Int32 SessionID;

        [MarshalAs(UnmanagedType.LPStr)] public string pWinStationName;

        public WTS_CONNECTSTATE_CLASS State;
    }

    /// <summary>
    /// Member order gives the native values, starting with WTSActive as 0, so reordering would
    /// misread every session state; it is public because WindowsSessionData exposes it.
    /// </summary>
    public enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit
    }

    private enum WTS_INFO_CLASS
    {
        WTSInitialProgram,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType
    }
}
