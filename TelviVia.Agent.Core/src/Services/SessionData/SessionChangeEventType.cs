/*
 * Lists four session transitions; Logon is 0 and the default value.
 */
namespace TelviVia.Agent.Core.Services.SessionData
{
    public enum SessionChangeEventType
    {
        Logon,
        Logoff,
        Lock,
        Unlock
    }
}
