/*
 * Gives each of the thirteen UI response messages the same static factory, so every reply built
 * here starts with a fresh identifier and an error message that is never null.
 */
using TelviVia.Agent.Grpc.Common;

namespace TelviVia.Agent.Grpc.UI;

// The generated UI response messages: IGrpcResponseCommon for GrpcClient.ProcessRpc, and the
// CreateInstance factory UiGrpcClient and UiGrpcClientManager use to answer a failed call
// (Succeeded stays false) and UiGrpcWatchDog uses to build its reply.

public sealed partial class VpnConfigurationChangedResponse : IGrpcResponseCommon
{
    /// <summary>
    /// CreateInstance() gives an empty ErrorMessage, while CreateInstance("timeout") stores
    /// "timeout" as the message.
    /// </summary>
    public static VpnConfigurationChangedResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class PolicyChangedResponse : IGrpcResponseCommon
{
    /// <summary>
    /// Each call makes a new Guid string, so two replies built one after the other have different
    /// Id values.
    /// </summary>
    public static PolicyChangedResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class LastPayloadTimeChangedResponse : IGrpcResponseCommon
{
    /// <summary>
    /// Only null is mapped to an empty string; any other text is stored unchanged.
    /// </summary>
    public static LastPayloadTimeChangedResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class ServerConfigurationChangedResponse : IGrpcResponseCommon
{
    /// <summary>
    /// Only ResponseCommon is filled in; every other field of the message keeps its default value.
    /// </summary>
    public static ServerConfigurationChangedResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class ServerStatusChangedResponse : IGrpcResponseCommon
{
    /// <summary>
    /// The same shape as the other factories, so any failed reply can be built with a single
    /// optional argument.
    /// </summary>
    public static ServerStatusChangedResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class UiConfigurationChangedResponse : IGrpcResponseCommon
{
    /// <summary>
    /// Each call creates a new message and a new RpcResponseCommon; replies share nothing.
    /// </summary>
    public static UiConfigurationChangedResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class ExecuteUserAlertResponse : IGrpcResponseCommon
{
    /// <summary>
    /// The argument is optional, so CreateInstance() and CreateInstance(null) build the same reply
    /// except for its Id.
    /// </summary>
    public static ExecuteUserAlertResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class VpnAutoConnectResponse : IGrpcResponseCommon
{
    /// <summary>
    /// ResponseCommon belongs to the generated part of this message; this part only assigns it.
    /// </summary>
    public static VpnAutoConnectResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class AuthenticationStatusChangedResponse : IGrpcResponseCommon
{
    /// <summary>
    /// The Id is the Guid in its default string form: 36 characters, hyphens included.
    /// </summary>
    public static AuthenticationStatusChangedResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class IsUiGrpcServerActiveResponse : IGrpcResponseCommon
{
    /// <summary>
    /// The Id is made on the replying side, so it never repeats an identifier from the request.
    /// </summary>
    public static IsUiGrpcServerActiveResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class UiLoggerChangedResponse : IGrpcResponseCommon
{
    /// <summary>
    /// The factory is static, so no existing instance is needed to build a reply.
    /// </summary>
    public static UiLoggerChangedResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class VpnAuthenticationPerformedResponse : IGrpcResponseCommon
{
    /// <summary>
    /// All thirteen factories follow one pattern, so changing the fields set in one means changing
    /// them all.
    /// </summary>
    public static VpnAuthenticationPerformedResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}

public sealed partial class VpnServerChosenResponse : IGrpcResponseCommon
{
    /// <summary>
    /// A response added to IUiGrpcClient gets its own partial and a factory in this same form.
    /// </summary>
    public static VpnServerChosenResponse CreateInstance(string errorMessage = null) => new()
    {
        ResponseCommon = new RpcResponseCommon { Id = Guid.NewGuid().ToString(), ErrorMessage = errorMessage ?? string.Empty }
    };
}
