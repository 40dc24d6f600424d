using System;

namespace TelviVia.Agent.Grpc;

/// <summary>
/// What GrpcClient offers besides its RPCs: target address, connection callback and reset.
/// </summary>
public interface IGrpcClient
{
    void ConfigureCallbacks(Action<bool> grpcConnectionStatusChangedCallback);
    void Initialize(string remoteHost, int port);
    int GetPort();
    void ClearClient();
}
