/*
 * Runs a polling loop on a background task: after an optional immediate first call, it waits the
 * period, polls, and passes the previous and current results to a callback. Start first awaits
 * Stop, then launches a new loop with a fresh cancellation source. Stop cancels that source, waits
 * for the loop to end and clears both fields, so either can be called repeatedly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;

namespace TelviVia.Agent.Core.Monitors.Base
{
    public abstract class PollingSystemMonitorBase<TEntity> : ISystemMonitor
    {
        /// <summary>
        /// Always calls back after every poll; WhenChanged calls back only when object.Equals says
        /// the new result differs from the previous one.
        /// </summary>
        public enum NotificationMode
        {
            Always,
            WhenChanged
        }

        public delegate Task PollingResultCallback(TEntity previousValue, TEntity currentValue);

        private Task _backgroundTask;
        private readonly TimeSpan _pollingPeriod;
        private readonly Func<Task<TEntity>> _pollingFunction;
        private readonly PollingResultCallback _pollingResultCallback;
        private readonly NotificationMode _notificationMode;
        private readonly bool _callImmediately;

        protected readonly ILogger<PollingSystemMonitorBase<TEntity>> Logger;
        
        private CancellationTokenSource _cancellationTokenSource;

        protected PollingSystemMonitorBase(
            TimeSpan pollingPeriod,
            Func<Task<TEntity>> pollingFunction,
            PollingResultCallback pollingResultCallback, NotificationMode notificationMode, bool callImmediately)
        {
            Logger = Di.Get<ILogger<PollingSystemMonitorBase<TEntity>>>();
            _pollingPeriod = pollingPeriod;
            _pollingFunction = pollingFunction;
            _pollingResultCallback = pollingResultCallback;
            _notificationMode = notificationMode;
            _callImmediately = callImmediately;
        }

        public async Task<bool> Start()
        {
            // True when a loop was already running, so the caller learns that Start replaced one.
            bool returnValue = _backgroundTask != null && _cancellationTokenSource != null;

            await Stop();

            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenSource.Token.ThrowIfCancellationRequested();

            _backgroundTask = Task.Run(async () =>
                {
                    bool calledFirstTime = false;
                    TEntity? lastPollingResult = default;

                    while (true)
                    {
                        try
                        {
                            // With callImmediately, the first pass skips the delay so the first
                            // poll runs at once; every later pass waits the full period first.
                            if (_callImmediately == true && calledFirstTime == false)
                            {
                                calledFirstTime = true;
                            }
                            else
                            {
                                await Task.Delay(_pollingPeriod, _cancellationTokenSource.Token);
                            }

                            TEntity? currentPollingResult = await _pollingFunction();
                            // In WhenChanged mode, results 5, 5, 7 give callbacks only on the
                            // first poll (previous default 0, current 5) and the third (5 to 7); a
                            // first result equal to default(TEntity), such as null or 0, gives
                            // none.
                            if (_notificationMode == NotificationMode.Always ||
                                !Equals(lastPollingResult, currentPollingResult))
                            {
                                if (_pollingResultCallback != null)
                                    await _pollingResultCallback(lastPollingResult, currentPollingResult);
                            }

                            // Set only after the callback returns, so if the callback throws, the
                            // next poll compares against the older value and in WhenChanged mode
                            // calls back again.
                            lastPollingResult = currentPollingResult;
                        }
                        catch (TaskCanceledException) when (_cancellationTokenSource.IsCancellationRequested)
                        {
                            Logger.LogTrace("Task signaled to terminate");
                            break;
                        }
                        catch (Exception exception)
                        {
                            // Any other failure, including a cancellation of the poll's own, is
                            // logged and the loop goes on after one second, so a faulty poll can't
                            // spin the CPU.
                            Logger.LogException(exception);
                            // This wait ignores the token, so Stop can wait up to a second before
                            // the next Task.Delay sees the cancellation and the loop exits.
                            await Task.Delay(1000);
                        }
                    }
                },
                _cancellationTokenSource.Token);

            return returnValue;
        }

        public async Task<bool> Stop()
        {
            bool returnValue = _backgroundTask != null && _cancellationTokenSource != null;

            _cancellationTokenSource?.Cancel(true);
            if (_backgroundTask != null)
            {
                try
                {
                    // Stop returns only after the loop has left its last poll or callback; errors
                    // from the task are logged, not thrown.
                    await _backgroundTask;
                }
                catch (Exception exception)
                {
                    Logger.LogException(exception);
                }
            }

            _backgroundTask = null;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            return returnValue;
        }
    }
}
