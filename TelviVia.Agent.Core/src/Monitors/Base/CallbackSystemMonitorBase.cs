/*
 * Base for monitors that report events through a caller-supplied callback; the constructor stores
 * the callback and resolves a logger from the Di container, and derived classes implement Start
 * and Stop.
 */
using System;
using System.Threading.Tasks;
using TelviVia.Agent.Core.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelviVia.Agent.Core.Monitors.Base
{
    public abstract class CallbackSystemMonitorBase<TEntity> : ISystemMonitor
    {
        protected readonly ILogger<CallbackSystemMonitorBase<TEntity>> Logger;
        protected readonly Action<TEntity> Callback;

        protected CallbackSystemMonitorBase(Action<TEntity> callback)
        {
            Logger = Di.Get<ILogger<CallbackSystemMonitorBase<TEntity>>>();
            Callback = callback;
        }

        public abstract Task<bool> Start();

        public abstract Task<bool> Stop();
    }
}
