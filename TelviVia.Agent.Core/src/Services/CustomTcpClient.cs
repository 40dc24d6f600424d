/*
 * Adds a timeout to TcpClient's connect by racing the connect task against a delay.
 */
using System.Net;
using System.Net.Sockets;

namespace TelviVia.Agent.Core.Services
{
    public class CustomTcpClient : TcpClient
    {
        public async Task ConnectAsync(IPAddress address, int port, TimeSpan timeout)
        {
            var connectTask = base.ConnectAsync(address, port);
            var timeoutTask = Task.Delay(timeout);

            // The outer await takes whichever task finished first, and the inner await rethrows a
            // connect failure.
            await await Task.WhenAny(connectTask, timeoutTask);
            if (timeoutTask.IsCompleted)
                throw new TimeoutException($"Timeout trying to connect to {address}:{port}");
        }
    }
}
