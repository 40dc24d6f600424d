/*
 * Abstracts a TCP client. It connects to an address and port within a timeout and exposes the
 * connection's stream for reads and writes. It also has a settable receive timeout and an explicit
 * Dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Services
{
    public interface ICustomTcpClient
    {
        int ReceiveTimeout { get; set; }
        void Dispose();
        Stream GetStream();
        Task ConnectAsync(IPAddress address, int port, TimeSpan timeout);
    }
}
