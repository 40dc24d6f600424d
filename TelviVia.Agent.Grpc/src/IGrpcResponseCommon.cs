using TelviVia.Agent.Grpc.Common;

namespace TelviVia.Agent.Grpc;

/// <summary>
/// Every generated response message carries ResponseCommon as field 1; the partials in
/// Service/ and UI/ mark them with this so GrpcClient.ProcessRpc and the watchdogs can read it.
/// </summary>
public interface IGrpcResponseCommon
{
    RpcResponseCommon ResponseCommon { get; set; }
}
