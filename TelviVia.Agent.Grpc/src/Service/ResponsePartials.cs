using TelviVia.Agent.Grpc.Common;

namespace TelviVia.Agent.Grpc.Service;

// The generated response messages that GrpcClient.ProcessRpc handles as IGrpcResponseCommon
// (SendAgentInstalledResponse has its own file).

public sealed partial class ConnectVpnResponse : IGrpcResponseCommon
{
    // Built like SendAgentInstalledResponse.CreateInstance: a fresh identifier per reply.
    public static ConnectVpnResponse CreateInstance() => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString() }
    };
}

public sealed partial class DisconnectVpnResponse : IGrpcResponseCommon
{
    // Built like SendAgentInstalledResponse.CreateInstance: a fresh identifier per reply.
    public static DisconnectVpnResponse CreateInstance() => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString() }
    };
}

public sealed partial class GetVpnConfigurationsResponse : IGrpcResponseCommon { }
public sealed partial class GetVpnStateResponse : IGrpcResponseCommon { }
public sealed partial class GetTelrevoStateResponse : IGrpcResponseCommon { }
public sealed partial class IsServiceGrpcServerActiveResponse : IGrpcResponseCommon { }
public sealed partial class TelreVoFileResponse : IGrpcResponseCommon { }
public sealed partial class SendOAuthDataResponse : IGrpcResponseCommon { }
public sealed partial class StopVpnConnectionResponse : IGrpcResponseCommon { }
public sealed partial class GetVpnPortalResponse : IGrpcResponseCommon { }
public sealed partial class SaveTelrevoServerResponse : IGrpcResponseCommon { }
public sealed partial class GatheringResponse : IGrpcResponseCommon { }
public sealed partial class AuthenticateUserResponse : IGrpcResponseCommon { }
public sealed partial class TermsOfUseResponse : IGrpcResponseCommon { }
public sealed partial class GetTermsAndConditionsResponse : IGrpcResponseCommon { }
public sealed partial class GetAuthenticationStatusResponse : IGrpcResponseCommon { }
public sealed partial class GetPayloadInfoResponse : IGrpcResponseCommon { }
public sealed partial class ChangeUILoggerFromLocalAppDataToUserProfileResponse : IGrpcResponseCommon { }
public sealed partial class SendFullPayloadResponse : IGrpcResponseCommon { }
