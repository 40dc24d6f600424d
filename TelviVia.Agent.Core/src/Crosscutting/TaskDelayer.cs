/*
 * Puts Task.Delay behind ITaskDelayer; TaskDelayer forwards the delay and token unchanged, so
 * cancelling ends the wait with an exception.
 */
namespace TelviVia.Agent.Core.Crosscutting
{
    public interface ITaskDelayer
    {
        Task Delay(TimeSpan delay, CancellationToken cancellationToken = default);
    }

    public class TaskDelayer : ITaskDelayer
    {
        public Task Delay(TimeSpan delay, CancellationToken cancellationToken = default) =>
            Task.Delay(delay, cancellationToken);
    }
}
