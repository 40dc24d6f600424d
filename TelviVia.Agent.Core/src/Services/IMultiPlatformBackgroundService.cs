/*
 * Exposes service lifecycle hooks: start with arguments, an asynchronous stop, and power events
 * that take a PowerBroadcastStatus and return a bool. The service is disposable.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Services
{
    public interface IMultiPlatformBackgroundService : IDisposable
    {
        void OnStart(string[] args);
        Task OnStop();
        bool OnPowerEvent(PowerBroadcastStatus powerStatus);
    }
}
