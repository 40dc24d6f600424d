/*
 * Runs a cancellable heartbeat and calls the action set by ConfigureCallbacks when recovering from
 * suspension.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Services
{
    public interface IDevicePowerHeartBeatService
    {
        void ConfigureCallbacks(Action suspensionRecoverCallback);
        Task StartHeartBeat(CancellationToken cancellationToken);
    }
}
