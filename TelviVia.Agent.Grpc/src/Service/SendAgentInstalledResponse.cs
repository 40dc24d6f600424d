/*
 * Adds a factory to the partial response type that creates an instance with its shared response
 * header already holding a fresh identifier.
 */
using TelviVia.Agent.Grpc.Common;

namespace TelviVia.Agent.Grpc.Service;

public sealed partial class SendAgentInstalledResponse : IGrpcResponseCommon
{
    public static SendAgentInstalledResponse CreateInstance()
    {
        return new SendAgentInstalledResponse()
        {
            ResponseCommon = new RpcResponseCommon()
            {
                Id = Guid.NewGuid().ToString()
            }
        };
    }
}
