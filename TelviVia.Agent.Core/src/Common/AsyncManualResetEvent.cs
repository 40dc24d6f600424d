using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;

namespace TelviVia.Agent.Core.Common
{
	/// <summary>
	/// Awaitable manual reset event: one completion source stands for the signalled state until
	/// Reset replaces it.
	/// </summary>
	public class AsyncManualResetEvent
	{
		private readonly ILogger _logger;
		/// <summary>
		/// Volatile, so every thread reads the source that Reset swapped in most recently.
		/// </summary>
		private volatile TaskCompletionSource<bool> _taskCompletionSource = new TaskCompletionSource<bool>();

		public AsyncManualResetEvent()
		{
			_logger = Di.Get<ILogger<AsyncManualResetEvent>>();
		}

		/// <summary>
		/// The task returned belongs to the current source; a Reset that comes later does not
		/// affect callers already waiting on it.
		/// </summary>
		public Task WaitAsync()
		{
			return _taskCompletionSource.Task;
		}

		/// <summary>
		/// See this solution for cancellable async signal (https://stackoverflow.com/questions/27238232/how-to-cancel-the-task-await)
		/// </summary>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public Task<bool> WaitAsync(CancellationToken cancellationToken)
		{
			// The wait blocks a pool thread. Cancellation ends it with false and a warning log,
			// and any other failure also returns false.
			return Task.Run(() =>
			{
				try
				{
					_taskCompletionSource.Task.Wait(cancellationToken);
					return true;
				}
				catch (OperationCanceledException)
				{
					_logger.LogWarning("Task cancelled.");
					return false;
				}
				catch (Exception ex)
				{
					_logger.LogException(ex);
					return false;
				}
			}, cancellationToken);
		}

		public void Set()
		{
			#pragma warning disable 4014
		
			// TrySetResult runs on the pool so that continuations of waiters do not run inline on
			// the caller's thread; Set returns once the source it read is set, so a Reset that
			// follows replaces it. Calling it repeatedly has no effect.
			var taskCompletionSource = _taskCompletionSource;
			Task.Run(() => taskCompletionSource.TrySetResult(true));
			taskCompletionSource.Task.Wait();
		
			#pragma warning restore 4014
		}
		
		/// <summary>
		/// Only a completed source is replaced; when the event is still unset the method returns
		/// and current waiters keep their source.
		/// </summary>
		public void Reset()
		{
			TaskCompletionSource<bool> originalValue;

			do
			{
				originalValue = _taskCompletionSource;

				if (!originalValue.Task.IsCompleted)
					return;
			}
			while (Interlocked.CompareExchange(ref _taskCompletionSource, new TaskCompletionSource<bool>(), originalValue) != originalValue);
		}
	}
}
