/*
 * Starts and stops a monitor asynchronously, and each call reports success as a bool.
 */
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Monitors.Base
{
    public interface ISystemMonitor
    {
        Task<bool> Start();
        Task<bool> Stop();
    }
}
