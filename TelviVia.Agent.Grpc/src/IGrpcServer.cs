using System;

namespace TelviVia.Agent.Grpc;

/// <summary>
/// A local gRPC server: started on a port (again by the watchdog when it stops answering) and
/// stopped on Dispose.
/// </summary>
public interface IGrpcServer : IDisposable
{
    void Start(int port);
    int GetPort();
}
