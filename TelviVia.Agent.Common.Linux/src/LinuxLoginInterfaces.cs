/*
 * Declares typed proxies for logind: IManager lists the current sessions and reports sessions that
 * appear or go away, and ISession reads one session's properties and reports their changes. A
 * caller gets a session's object path from the manager and then asks for an ISession at that path.
 */
using Tmds.DBus;

namespace TelviVia.Agent.Common.Linux;

/// <summary>
/// The parts of systemd-logind's D-Bus interfaces (org.freedesktop.login1) that the session
/// manager reads; Tmds.DBus builds the proxies at run time.
/// </summary>
[DBusInterface("org.freedesktop.login1.Manager")]
public interface IManager : IDBusObject
{
    /// <summary>
    /// Each tuple follows the order of the session record logind sends: id, user id, user name,
    /// seat, object path.
    /// </summary>
    Task<(string sessionId, uint userId, string userName, string seatId, ObjectPath sessionPath)[]> ListSessionsAsync();
    Task<IDisposable> WatchSessionNewAsync(Action<(string sessionId, ObjectPath objectPath)> handler, Action<Exception> onError = null);
    Task<IDisposable> WatchSessionRemovedAsync(Action<(string sessionId, ObjectPath objectPath)> handler, Action<Exception> onError = null);
}

[DBusInterface("org.freedesktop.login1.Session")]
public interface ISession : IDBusObject
{
    Task<T> GetAsync<T>(string prop);
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}

/// <summary>
/// Each helper reads one property by its exact D-Bus name, one bus call per read.
/// </summary>
public static class SessionExtensions
{
    public static Task<string> GetIdAsync(this ISession session) => session.GetAsync<string>("Id");
    public static Task<string> GetNameAsync(this ISession session) => session.GetAsync<string>("Name");
    public static Task<bool> GetLockedHintAsync(this ISession session) => session.GetAsync<bool>("LockedHint");
    public static Task<bool> GetIdleHintAsync(this ISession session) => session.GetAsync<bool>("IdleHint");
    public static Task<bool> GetRemoteAsync(this ISession session) => session.GetAsync<bool>("Remote");
    public static Task<bool> GetActiveAsync(this ISession session) => session.GetAsync<bool>("Active");
    public static Task<string> GetStateAsync(this ISession session) => session.GetAsync<string>("State");
    public static Task<string> GetRemoteUserAsync(this ISession session) => session.GetAsync<string>("RemoteUser");
}
