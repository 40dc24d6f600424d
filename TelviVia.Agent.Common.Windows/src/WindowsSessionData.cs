/*
 * One Windows session: its id, station name, connect state and owner.
 */
namespace TelviVia.Agent.Common.Windows;

public class WindowsSessionData
{
    public int SessionId;
    public string StationName;
    public WindowsSessionDataManager.WTS_CONNECTSTATE_CLASS State;
    public string Domain;
    public string Username;
}
