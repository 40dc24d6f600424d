/*
 * Declares starting a scan task that receives a CancellationToken.
 */
using System.Threading;

namespace TelviVia.Agent.Core.Services.NetworkScanner
{
    public interface INetworkScannerService
    {
        void StartScanTask(CancellationToken cancellationToken);
    }
}
