/*
 * Sets the device hardware id asynchronously and returns a bool success flag.
 */
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Services
{
    public interface IHardwareService
    {
        Task<bool> SetHardwareIdAsync();
    }
}
