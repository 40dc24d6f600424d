/*
 * Declares watchdog contracts: a base with a cancellable Start, and a UI variant adding a settable
 * availability flag and a status check.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TelviVia.Agent.Grpc.WatchDog
{
    public interface IGrpcWatchDog
    {
        Task Start(CancellationToken cancellationToken);
    }

    public interface IUiGrpcWatchDog : IGrpcWatchDog
    {
        bool ServiceAvailable { get; set; }

        Task CheckServiceGrpcServerStatus(CancellationToken cancellationToken);
    }
}
