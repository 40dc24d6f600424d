using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Crosscutting;
using System.Net.NetworkInformation;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.NetworkCharacterization;
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Core.Services
{
    public class NetworkHelper : INetworkHelper
    {
        private readonly ILogger<INetworkHelper> _logger;
        private readonly INetworkCharacterizationService _networkCharacterizationService;
        private readonly IRouteService _routeService;
        private readonly IPlatformManager _platformManager;
        private readonly IDnsWrapper _dnsWrapper;
        public NetworkHelper(ILogger<INetworkHelper> logger, IRouteService routeService, IPlatformManager platformManager, IDnsWrapper dnsWrapper)
        {
            _logger = logger;
            _routeService = routeService;
            _networkCharacterizationService = Di.Get<INetworkCharacterizationService>();
            _platformManager = platformManager;
            _dnsWrapper = dnsWrapper;
        }
        /// <summary>
        /// Get network interface by host/address, to iterate over all interfaces if has an IP matching with the host/address received. If we identify a physical, wifi or wireless interface, we will consider this the final interface. Overwise, interfaces from the routing table will be used in order to make a decision about the interface.
        /// </summary>
        /// <param name="hostnameOrAddress"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public async Task<NetworkInterface> GetInterfaceUsedToConnectTo(string hostnameOrAddress, TimeSpan timeout)
        {
            try
            {
                var ipAddress = await GetIpAddressForInterfaceUsedToConnectTo(hostnameOrAddress, timeout);

                //here, it means we are not ready to contact server so we will wait until next heart beat
                if (Equals(ipAddress, IPAddress.None))
                {
                    return null;
                }
                //now, try to find interface with this local ip, to iterate over all interfaces if has an ip matching with hostNameOrAddress
                // get first return actual interface or default is null
                var firstNetworkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.GetIPProperties().UnicastAddresses.FirstOrDefault(y => Equals(y.Address, ipAddress)) != null);
                if (firstNetworkInterface == null)
                {
                    _logger.LogError($"Unable to resolve local interface with IP address = {ipAddress}");
                    return null;
                }
                var interfaceType = await _networkCharacterizationService.GetInterfaceType(firstNetworkInterface.Id);

                // Windows accepts only an interface classed as Physical; other platforms accept
                // anything that is not Virtual.
                if (_platformManager.IsWindows() && interfaceType == NetworkTypeEnum.Physical)
                {
                    _logger.LogInformation("Found physical interface with ID: " + firstNetworkInterface.Id);
                    return firstNetworkInterface;
                }

                if (!_platformManager.IsWindows() && interfaceType != NetworkTypeEnum.Virtual)
                {
                    _logger.LogInformation("Found a non virtual interface with ID: " + firstNetworkInterface.Id);
                    return firstNetworkInterface;
                }

                _logger.LogInformation("Getting routes list");
                // Used when the local address belongs to a virtual interface, for example a VPN or
                // a virtual switch, to look for a real interface listed in the routing table.
                var routesList = await _routeService.GetRoutesAsync();

                // In Windows, it may exist no physical networking interface so we can use the routing information before continue
                if (routesList != null && routesList.Any())
                {
                    //Now, we need to go deep and find all the virtual interfaces until get the type of the IP we are using, it may be a virtual one.
                    foreach (var route in routesList)
                    {
                        var interfaceAddress = route.Interface;
                        // Route interfaces are matched by comparing the address as text with the
                        // route's interface field.
                        firstNetworkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.GetIPProperties().UnicastAddresses.FirstOrDefault(y => Equals(y.Address.ToString(), interfaceAddress)) != null);
                        if (firstNetworkInterface != null)
                        {
                            interfaceType = await _networkCharacterizationService.GetInterfaceType(firstNetworkInterface.Id);
                            if (interfaceType != NetworkTypeEnum.Virtual)
                            {
                                _logger.LogInformation($"Found network interface of type {interfaceType}");
                                return firstNetworkInterface;
                            }
                        }
                    }

                    // If no route gives a non-virtual interface, the search falls back to the
                    // gateway one, which throws when nothing matches and then the method returns
                    // null.
                    firstNetworkInterface = GetActiveNetworkInterfaceWithGateway();
                }
                else
                {
                    firstNetworkInterface = GetActiveNetworkInterfaceWithGateway();
                }

                return firstNetworkInterface;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Get network interface name for device by host/address, to iterate over all interfaces if has an IP matching with the host/address received. If we identify a physical, wifi or wireless interface, we will consider this the final interface. Overwise, interfaces from the routing table will be used in order to make a decision about the interface.
        /// </summary>
        /// <param name="hostnameOrAddress"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public async Task<string> GetNameForInterfaceUsedToConnectTo(string hostnameOrAddress, TimeSpan timeout)
        {
            var interfaceName = string.Empty;
            using var cancellationTokenSource = new CancellationTokenSource(timeout);
            try
            {
                var ipAddress = await GetIpAddressForInterfaceUsedToConnectTo(hostnameOrAddress, timeout);

                //here, it means we are not ready to contact server so we will wait until next heart beat
                if (Equals(ipAddress, IPAddress.None))
                {
                    return interfaceName;
                }

                //now, try to find interface with this local ip, to iterate over all interfaces if has an ip matching with hostNameOrAddress
                // get first return actual interface or default is null
                NetworkInterface? firstNetworkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.GetIPProperties().UnicastAddresses.FirstOrDefault(y => Equals(y.Address, ipAddress)) != null);
                if (firstNetworkInterface == null)
                {
                    _logger.LogError($"Unable to resolve local interface with IP address = {ipAddress}");
                    return interfaceName;
                }

                // An interface with no hardware address, such as a tunnel, is replaced by the
                // busiest up interface that has one, ranked by bytes sent plus received.
                if (string.IsNullOrEmpty(firstNetworkInterface.GetPhysicalAddress().ToString()))
                {
                    return NetworkInterface.GetAllNetworkInterfaces()
                        .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) && nic.OperationalStatus == OperationalStatus.Up)
                        .OrderByDescending(nic => nic.GetIPStatistics().BytesReceived + nic.GetIPStatistics().BytesSent)
                        .Select(nic => nic.Name)
                        .First();
                }

                return firstNetworkInterface.Name;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return string.Empty;
            }

        }

        public async Task<byte[]> GetMacAddress(TimeSpan timeout, string serverIp)
        {
            var interfaceUsedToConnectToServer = await this.GetInterfaceUsedToConnectTo(serverIp, timeout);

            if (interfaceUsedToConnectToServer != null)
            {
                // The bytes come from the interface chosen above, so a virtual one is used only
                // when no other choice is found.
                return interfaceUsedToConnectToServer.GetPhysicalAddress().GetAddressBytes();
            }

            return null;
        }

        /// <summary>
        /// Get network interface from IP
        /// </summary>
        /// <param name="interfaceIpAddress">IP</param>
        /// <returns>Network interface if found</returns>
        public NetworkInterface GetInterfaceFromIp(string interfaceIpAddress)
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.GetIPProperties().UnicastAddresses.FirstOrDefault(y => Equals(y.Address.ToString(), interfaceIpAddress)) != null);
        }

        private NetworkInterface GetActiveNetworkInterfaceWithGateway()
        {
            _logger.LogInformation("Getting the first active network interface with a gateway");
            return NetworkInterface.GetAllNetworkInterfaces().Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) && nic.OperationalStatus == OperationalStatus.Up && nic.GetIPProperties().GatewayAddresses.Count > 0).First();
        }

        private async Task<IPAddress> GetIpAddressForInterfaceUsedToConnectTo(string hostnameOrAddress, TimeSpan timeout)
        {
            using var cancellationTokenSource = new CancellationTokenSource(timeout);
            // The timeout token stops the task from starting and ends the wait below; a DNS lookup
            // already begun is not cancelled, its result is no longer awaited.
            var task = Task.Run(async () =>
            {
                var result = IPAddress.None;
                try
                {
                    // Only the part before the first colon is kept, so "host:8080" becomes "host";
                    // an IPv6 literal is kept whole.
                    if (hostnameOrAddress.Contains(":") && !IPAddress.TryParse(hostnameOrAddress, out _))
                    {
                        hostnameOrAddress = hostnameOrAddress.Split(":")[0];
                    }
                    var addresses = await _dnsWrapper.GetHostAddressesAsync(hostnameOrAddress);
                    if (addresses == null || !addresses.Any())
                    {
                        _logger.LogError($"Unable to resolve host/address " + hostnameOrAddress);
                        return result;
                    }

                    // Only the first resolved address is tried, in the order DNS returns them.
                    var address = addresses.FirstOrDefault();

                    // Port 1 is arbitrary: connecting a UDP socket sends no packets and only makes
                    // the OS choose a route and a local address.
                    var socketIpEndPoint = GetBestLocalEndPoint(new IPEndPoint(address, 1));

                    if (socketIpEndPoint == null)
                    {
                        _logger.LogError($"Unable to get local endpoint to reach host/address " + hostnameOrAddress);
                        return result;
                    }

                    return socketIpEndPoint.Address;
                }
                catch (Exception ex)
                {
                    _logger.LogError($"{hostnameOrAddress} not reachable: {ex}");
                    return IPAddress.None;
                }
            }, cancellationTokenSource.Token);

            try
            {
                return await task.WaitAsync(cancellationTokenSource.Token);
            }
            catch (TaskCanceledException)
            {
                _logger.LogError("Check address for interface used to connect task cancelled.");
                return IPAddress.None;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return IPAddress.None;
            }
        }

        private IPEndPoint GetBestLocalEndPoint(IPEndPoint remoteIpEndPoint)
        {
            using Socket socket = new Socket(remoteIpEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // A UDP connect only fixes the remote end, so LocalEndPoint is the source address the
            // routing table would use for that host.
            socket.Connect(remoteIpEndPoint);
            return (IPEndPoint)socket.LocalEndPoint;
        }
    }
}
