/*
 * Exposes one CustomTcpClient, which it creates and owns, through ICustomTcpClient and passes each
 * call straight to it.
 */
using System.Net;
namespace TelviVia.Agent.Core.Services
{
    public class CustomTcpClientWrapper : ICustomTcpClient
    {
        private readonly CustomTcpClient _customTcpClient;
        /// <summary>
        /// Reads and writes the inner client's receive timeout, in milliseconds as TcpClient
        /// defines it.
        /// </summary>
        public int ReceiveTimeout { 
             get => _customTcpClient.ReceiveTimeout;
             set => _customTcpClient.ReceiveTimeout = value;
        }

        public CustomTcpClientWrapper()
        {
            _customTcpClient = new CustomTcpClient();
        }

        /// <summary>
        /// Disposing the wrapper disposes the inner client and with it the stream GetStream
        /// returned.
        /// </summary>
        public void Dispose()
        {
            _customTcpClient.Dispose();
        }

        public Stream GetStream()
        {
            return _customTcpClient.GetStream();
        }

        public Task ConnectAsync(IPAddress address, int port, TimeSpan timeout)
        {
            return _customTcpClient.ConnectAsync(address, port, timeout);
        }
    }
}
