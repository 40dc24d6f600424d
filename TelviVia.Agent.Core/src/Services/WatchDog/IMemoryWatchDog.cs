/*
 * Declares a single asynchronous Start method that takes a CancellationToken.
 */
using System.Threading;
namespace TelviVia.Agent.Core.Services.WatchDog
{
    public interface IMemoryWatchDog
    {
        Task Start(CancellationToken cancellationToken);
    }
}
