/*
 * Declares the notification module values as a protobuf enum; each member's OriginalName attribute
 * keeps its .proto name, so protobuf reflection and JSON formatting use those exact names.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace TelviVia.Agent.Grpc.UI {

  /// <summary>
  /// Module enum type
  /// </summary>
  public enum NotificationModuleEnum {
    /// <summary>
    /// Vpn is zero, so in proto3 an unset or defaulted module field reads as Vpn.
    /// </summary>
    [pbr::OriginalName("Vpn")] Vpn = 0,
    [pbr::OriginalName("Update")] Update = 1,
    [pbr::OriginalName("TermsAndConditions")] TermsAndConditions = 2,
    [pbr::OriginalName("Payload")] Payload = 3,
    [pbr::OriginalName("Dependency")] Dependency = 4,
    [pbr::OriginalName("Initialization")] Initialization = 5,
    [pbr::OriginalName("Policy")] Policy = 6,
    [pbr::OriginalName("Service")] Service = 7,
  }

}

#endregion Designer generated code
