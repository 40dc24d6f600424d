/*
 * On a background task, collects one ScannerNetwork for each IPv4 address of every interface that
 * is up and not loopback, then logs how many it found.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelviVia.Agent.Core.Services.NetworkScanner
{
    /// <summary>
    /// Lists the IPv4 networks of the interfaces that are up, the networks a scan covers. Nothing in
    /// the soluble program starts it.
    /// </summary>
    public class NetworkScannerService : INetworkScannerService
    {
        private readonly ILogger<NetworkScannerService> _logger;

        public NetworkScannerService(ILogger<NetworkScannerService> logger)
        {
            _logger = logger;
        }

        public void StartScanTask(CancellationToken cancellationToken)
        {
            // The call returns at once. The token only stops the work if it is canceled before the
            // task starts, and the caller never sees exceptions raised inside.
            Task.Run(() =>
            {
                var request = new ScannerRequest();
                foreach (var address in NetworkInterface.GetAllNetworkInterfaces()
                             .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                             .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                             .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    // An interface with two IPv4 addresses adds two entries, each with its own
                    // address and mask.
                    request.NetworksToScan.Add(new ScannerNetwork { IpAddress = address.Address, Netmask = address.IPv4Mask });
                }

                _logger.LogInformation($"Networks to scan: {request.NetworksToScan.Count}");
            }, cancellationToken);
        }
    }
}
