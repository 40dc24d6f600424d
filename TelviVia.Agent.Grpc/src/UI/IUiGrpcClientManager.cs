namespace TelviVia.Agent.Grpc.UI;

/// <summary>
/// Fans the UI client's calls out to one client per tray UI port; used as a single UI client.
/// </summary>
public interface IUiGrpcClientManager : IUiGrpcClient
{
}
