/*
 * On/off switch plus timeouts in seconds for Windows update server requests and for script
 * execution.
 */
namespace TelviVia.Agent.Core.Configuration.Models;

public class SystemUpdatesConfiguration
{
    public bool Enabled { get; set; }
    public int WindowsUpdateServersRequestTimeoutInSeconds { get; set; }  
    public int ScriptExecutorTimeoutInSeconds { get; set; }  
}
