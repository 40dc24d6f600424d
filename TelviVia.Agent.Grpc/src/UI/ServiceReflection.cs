#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace TelviVia.Agent.Grpc.UI {

  #region Protobuf Messages

  /// <summary>Holder for reflection information generated from service.proto</summary>
  public static class ServiceReflection {
    #region Descriptor
    /// <summary>
    /// Written only by the static constructor below, and by nothing else in this class, so after
    /// type initialization it always holds the same instance for the life of the process.
    /// </summary>
    static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The first read of this property triggers the static constructor, which the runtime runs once
    /// and finishes before any caller sees the value, so no extra locking is needed. If
    /// construction throws, for example on a malformed Base64 block or a failed dependency, every
    /// later access rethrows as a TypeInitializationException instead of returning null.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the cached field directly; repeated calls do no decoding or allocation and hand
      // every caller the same shared descriptor object.
      get => descriptor;
    }

    /// <summary>
    /// Runs the whole build in one step: decode the text, parse the descriptor bytes, link
    /// dependencies, then attach CLR type information. Reading CommonReflection.Descriptor inside
    /// this constructor forces that type to initialize first, so the dependency is always complete
    /// before this descriptor is linked against it.
    /// </summary>
    static ServiceReflection() {
      descriptor = pbr::FileDescriptor.FromGeneratedCode(global::System.Convert.FromBase64String(
          string.Concat(
            "Cg1zZXJ2aWNlLnByb3RvGhNDb21tb24vY29tbW9uLnByb3RvIosBCh5WcG5D",
            "b25maWd1cmF0aW9uQ2hhbmdlZFJlcXVlc3QSFwoPUmVxdWVzdFVzZXJOYW1l",
            "GAEgASgJEhkKB1ZwblR5cGUYAiABKA4yCC5WcG5UeXBlEhoKEkV4aXN0aW5n",
            "Q29uZmlnTmFtZRgDIAMoCRIZChFDaGFuZ2VkQ29uZmlnTmFtZRgEIAMoCSJn",
            "Ch9WcG5Db25maWd1cmF0aW9uQ2hhbmdlZFJlc3BvbnNlEioKDlJlc3BvbnNl",
            "Q29tbW9uGAEgASgLMhIuUnBjUmVzcG9uc2VDb21tb24SGAoQUmVzcG9uc2VV",
            "c2VyTmFtZRgCIAEoCSJBChZWcG5TZXJ2ZXJDaG9zZW5SZXF1ZXN0EhcKD1Jl",
            "cXVlc3RVc2VyTmFtZRgBIAEoCRIOCgZTZXJ2ZXIYAiABKAkiXwoXVnBuU2Vy",
            "dmVyQ2hvc2VuUmVzcG9uc2USKgoOUmVzcG9uc2VDb21tb24YASABKAsyEi5S",
            "cGNSZXNwb25zZUNvbW1vbhIYChBSZXNwb25zZVVzZXJOYW1lGAIgASgJIksK",
            "FVZwbkF1dG9Db25uZWN0UmVxdWVzdBIXCg9SZXF1ZXN0VXNlck5hbWUYASAB",
            "KAkSGQoHVnBuVHlwZRgCIAEoDjIILlZwblR5cGUiXgoWVnBuQXV0b0Nvbm5l",
            "Y3RSZXNwb25zZRIqCg5SZXNwb25zZUNvbW1vbhgBIAEoCzISLlJwY1Jlc3Bv",
            "bnNlQ29tbW9uEhgKEFJlc3BvbnNlVXNlck5hbWUYAiABKAkiPwoUUG9saWN5",
            "Q2hhbmdlZFJlcXVlc3QSFwoPUmVxdWVzdFVzZXJOYW1lGAEgASgJEg4KBlBv",
            "bGljeRgCIAEoCSJdChVQb2xpY3lDaGFuZ2VkUmVzcG9uc2USKgoOUmVzcG9u",
            "c2VDb21tb24YASABKAsyEi5ScGNSZXNwb25zZUNvbW1vbhIYChBSZXNwb25z",
            "ZVVzZXJOYW1lGAIgASgJIlYKHUxhc3RQYXlsb2FkVGltZUNoYW5nZWRSZXF1",
            "ZXN0EhcKD1JlcXVlc3RVc2VyTmFtZRgBIAEoCRIMCgRUaW1lGAIgASgJEg4K",
            "BlBvbGljeRgDIAEoCSJmCh5MYXN0UGF5bG9hZFRpbWVDaGFuZ2VkUmVzcG9u",
            "c2USKgoOUmVzcG9uc2VDb21tb24YASABKAsyEi5ScGNSZXNwb25zZUNvbW1v",
            "bhIYChBSZXNwb25zZVVzZXJOYW1lGAIgASgJIlwKIVNlcnZlckNvbmZpZ3Vy",
            "YXRpb25DaGFuZ2VkUmVxdWVzdBIXCg9SZXF1ZXN0VXNlck5hbWUYASABKAkS",
            "DgoGU2VydmVyGAIgASgJEg4KBlN0YXRlcxgDIAMoCCJqCiJTZXJ2ZXJDb25m",
            "aWd1cmF0aW9uQ2hhbmdlZFJlc3BvbnNlEioKDlJlc3BvbnNlQ29tbW9uGAEg",
            "ASgLMhIuUnBjUmVzcG9uc2VDb21tb24SGAoQUmVzcG9uc2VVc2VyTmFtZRgC",
            "IAEoCSJVChpTZXJ2ZXJTdGF0dXNDaGFuZ2VkUmVxdWVzdBIXCg9SZXF1ZXN0",
            "VXNlck5hbWUYASABKAkSDgoGU2VydmVyGAIgASgJEg4KBlN0YXRlcxgDIAMo",
            "CCJjChtTZXJ2ZXJTdGF0dXNDaGFuZ2VkUmVzcG9uc2USKgoOUmVzcG9uc2VD",
            "b21tb24YASABKAsyEi5ScGNSZXNwb25zZUNvbW1vbhIYChBSZXNwb25zZVVz",
            "ZXJOYW1lGAIgASgJInUKF0V4ZWN1dGVVc2VyQWxlcnRSZXF1ZXN0EhcKD1Jl",
            "cXVlc3RVc2VyTmFtZRgBIAEoCRIzChJOb3RpZmljYXRpb25Nb2R1bGUYAiAB",
            "KA4yFy5Ob3RpZmljYXRpb25Nb2R1bGVFbnVtEgwKBEJvZHkYAyABKAkiYAoY",
            "RXhlY3V0ZVVzZXJBbGVydFJlc3BvbnNlEioKDlJlc3BvbnNlQ29tbW9uGAEg",
            "ASgLMhIuUnBjUmVzcG9uc2VDb21tb24SGAoQUmVzcG9uc2VVc2VyTmFtZRgC",
            "IAEoCSJZCiJBdXRoZW50aWNhdGlvblN0YXR1c0NoYW5nZWRSZXF1ZXN0EhcK",
            "D1JlcXVlc3RVc2VyTmFtZRgBIAEoCRIKCgJJZBgCIAEoCRIOCgZTdGF0dXMY",
            "AyABKAgiawojQXV0aGVudGljYXRpb25TdGF0dXNDaGFuZ2VkUmVzcG9uc2US",
            "KgoOUmVzcG9uc2VDb21tb24YASABKAsyEi5ScGNSZXNwb25zZUNvbW1vbhIY",
            "ChBSZXNwb25zZVVzZXJOYW1lGAIgASgJIkQKHVVpQ29uZmlndXJhdGlvbkNo",
            "YW5nZWRSZXF1ZXN0EhcKD1JlcXVlc3RVc2VyTmFtZRgBIAEoCRIKCgJJZBgC",
            "IAEoCSJmCh5VaUNvbmZpZ3VyYXRpb25DaGFuZ2VkUmVzcG9uc2USKgoOUmVz",
            "cG9uc2VDb21tb24YASABKAsyEi5ScGNSZXNwb25zZUNvbW1vbhIYChBSZXNw",
            "b25zZVVzZXJOYW1lGAIgASgJIkIKG0lzVWlHcnBjU2VydmVyQWN0aXZlUmVx",
            "dWVzdBIKCgJJZBgBIAEoCRIXCg9SZXF1ZXN0VXNlck5hbWUYAiABKAkiZAoc",
            "SXNVaUdycGNTZXJ2ZXJBY3RpdmVSZXNwb25zZRIqCg5SZXNwb25zZUNvbW1v",
            "bhgBIAEoCzISLlJwY1Jlc3BvbnNlQ29tbW9uEhgKEFJlc3BvbnNlVXNlck5h",
            "bWUYAiABKAkiPQoWVWlMb2dnZXJDaGFuZ2VkUmVxdWVzdBIKCgJJZBgBIAEo",
            "CRIXCg9SZXF1ZXN0VXNlck5hbWUYAiABKAkiXwoXVWlMb2dnZXJDaGFuZ2Vk",
            "UmVzcG9uc2USKgoOUmVzcG9uc2VDb21tb24YASABKAsyEi5ScGNSZXNwb25z",
            "ZUNvbW1vbhIYChBSZXNwb25zZVVzZXJOYW1lGAIgASgJIkgKIVZwbkF1dGhl",
            "bnRpY2F0aW9uUGVyZm9ybWVkUmVxdWVzdBIKCgJJZBgBIAEoCRIXCg9SZXF1",
            "ZXN0VXNlck5hbWUYAiABKAkiagoiVnBuQXV0aGVudGljYXRpb25QZXJmb3Jt",
            "ZWRSZXNwb25zZRIqCg5SZXNwb25zZUNvbW1vbhgBIAEoCzISLlJwY1Jlc3Bv",
            "bnNlQ29tbW9uEhgKEFJlc3BvbnNlVXNlck5hbWUYAiABKAkqjwEKFk5vdGlm",
            "aWNhdGlvbk1vZHVsZUVudW0SBwoDVnBuEAASCgoGVXBkYXRlEAESFgoSVGVy",
            "bXNBbmRDb25kaXRpb25zEAISCwoHUGF5bG9hZBADEg4KCkRlcGVuZGVuY3kQ",
            "BBISCg5Jbml0aWFsaXphdGlvbhAFEgoKBlBvbGljeRAGEgsKB1NlcnZpY2UQ",
            "BzLjCAoWT3BlbkNsb3VkQWdlbnRSZW1vdGVVaRJcChdWcG5Db25maWd1cmF0",
            "aW9uQ2hhbmdlZBIfLlZwbkNvbmZpZ3VyYXRpb25DaGFuZ2VkUmVxdWVzdBog",
            "LlZwbkNvbmZpZ3VyYXRpb25DaGFuZ2VkUmVzcG9uc2USPgoNUG9saWN5Q2hh",
            "bmdlZBIVLlBvbGljeUNoYW5nZWRSZXF1ZXN0GhYuUG9saWN5Q2hhbmdlZFJl",
            "c3BvbnNlElkKFkxhc3RQYXlsb2FkVGltZUNoYW5nZWQSHi5MYXN0UGF5bG9h",
            "ZFRpbWVDaGFuZ2VkUmVxdWVzdBofLkxhc3RQYXlsb2FkVGltZUNoYW5nZWRS",
            "ZXNwb25zZRJlChpTZXJ2ZXJDb25maWd1cmF0aW9uQ2hhbmdlZBIiLlNlcnZl",
            "ckNvbmZpZ3VyYXRpb25DaGFuZ2VkUmVxdWVzdBojLlNlcnZlckNvbmZpZ3Vy",
            "YXRpb25DaGFuZ2VkUmVzcG9uc2USUAoTU2VydmVyU3RhdHVzQ2hhbmdlZBIb",
            "LlNlcnZlclN0YXR1c0NoYW5nZWRSZXF1ZXN0GhwuU2VydmVyU3RhdHVzQ2hh",
            "bmdlZFJlc3BvbnNlEkcKEEV4ZWN1dGVVc2VyQWxlcnQSGC5FeGVjdXRlVXNl",
            "ckFsZXJ0UmVxdWVzdBoZLkV4ZWN1dGVVc2VyQWxlcnRSZXNwb25zZRJBCg5W",
            "cG5BdXRvQ29ubmVjdBIWLlZwbkF1dG9Db25uZWN0UmVxdWVzdBoXLlZwbkF1",
            "dG9Db25uZWN0UmVzcG9uc2USaAobQXV0aGVudGljYXRpb25TdGF0dXNDaGFu",
            "Z2VkEiMuQXV0aGVudGljYXRpb25TdGF0dXNDaGFuZ2VkUmVxdWVzdBokLkF1",
            "dGhlbnRpY2F0aW9uU3RhdHVzQ2hhbmdlZFJlc3BvbnNlElkKFlVpQ29uZmln",
            "dXJhdGlvbkNoYW5nZWQSHi5VaUNvbmZpZ3VyYXRpb25DaGFuZ2VkUmVxdWVz",
            "dBofLlVpQ29uZmlndXJhdGlvbkNoYW5nZWRSZXNwb25zZRJTChRJc1VpR3Jw",
            "Y1NlcnZlckFjdGl2ZRIcLklzVWlHcnBjU2VydmVyQWN0aXZlUmVxdWVzdBod",
            "LklzVWlHcnBjU2VydmVyQWN0aXZlUmVzcG9uc2USRAoPVWlMb2dnZXJDaGFu",
            "Z2VkEhcuVWlMb2dnZXJDaGFuZ2VkUmVxdWVzdBoYLlVpTG9nZ2VyQ2hhbmdl",
            "ZFJlc3BvbnNlEmUKGlZwbkF1dGhlbnRpY2F0aW9uUGVyZm9ybWVkEiIuVnBu",
            "QXV0aGVudGljYXRpb25QZXJmb3JtZWRSZXF1ZXN0GiMuVnBuQXV0aGVudGlj",
            "YXRpb25QZXJmb3JtZWRSZXNwb25zZRJECg9WcG5TZXJ2ZXJDaG9zZW4SFy5W",
            "cG5TZXJ2ZXJDaG9zZW5SZXF1ZXN0GhguVnBuU2VydmVyQ2hvc2VuUmVzcG9u",
            "c2VCIaoCHk9wZW5DbG91ZEZhY3RvcnkuQWdlbnQuR3JwYy5VSWIGcHJvdG8z")),
          new pbr::FileDescriptor[] {
          global::TelviVia.Agent.Grpc.Common.CommonReflection.Descriptor,
          }, new pbr::GeneratedClrTypeInfo(new[] {typeof(global::TelviVia.Agent.Grpc.UI.NotificationModuleEnum), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.VpnConfigurationChangedRequest), global::TelviVia.Agent.Grpc.UI.VpnConfigurationChangedRequest.Parser, new[]{ "RequestUserName", "VpnType", "ExistingConfigName", "ChangedConfigName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.VpnConfigurationChangedResponse), global::TelviVia.Agent.Grpc.UI.VpnConfigurationChangedResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.VpnServerChosenRequest), global::TelviVia.Agent.Grpc.UI.VpnServerChosenRequest.Parser, new[]{ "RequestUserName", "Server" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.VpnServerChosenResponse), global::TelviVia.Agent.Grpc.UI.VpnServerChosenResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.VpnAutoConnectRequest), global::TelviVia.Agent.Grpc.UI.VpnAutoConnectRequest.Parser, new[]{ "RequestUserName", "VpnType" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.VpnAutoConnectResponse), global::TelviVia.Agent.Grpc.UI.VpnAutoConnectResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.PolicyChangedRequest), global::TelviVia.Agent.Grpc.UI.PolicyChangedRequest.Parser, new[]{ "RequestUserName", "Policy" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.PolicyChangedResponse), global::TelviVia.Agent.Grpc.UI.PolicyChangedResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.LastPayloadTimeChangedRequest), global::TelviVia.Agent.Grpc.UI.LastPayloadTimeChangedRequest.Parser, new[]{ "RequestUserName", "Time", "Policy" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.LastPayloadTimeChangedResponse), global::TelviVia.Agent.Grpc.UI.LastPayloadTimeChangedResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.ServerConfigurationChangedRequest), global::TelviVia.Agent.Grpc.UI.ServerConfigurationChangedRequest.Parser, new[]{ "RequestUserName", "Server", "States" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.ServerConfigurationChangedResponse), global::TelviVia.Agent.Grpc.UI.ServerConfigurationChangedResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.ServerStatusChangedRequest), global::TelviVia.Agent.Grpc.UI.ServerStatusChangedRequest.Parser, new[]{ "RequestUserName", "Server", "States" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.ServerStatusChangedResponse), global::TelviVia.Agent.Grpc.UI.ServerStatusChangedResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.ExecuteUserAlertRequest), global::TelviVia.Agent.Grpc.UI.ExecuteUserAlertRequest.Parser, new[]{ "RequestUserName", "NotificationModule", "Body" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.ExecuteUserAlertResponse), global::TelviVia.Agent.Grpc.UI.ExecuteUserAlertResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.AuthenticationStatusChangedRequest), global::TelviVia.Agent.Grpc.UI.AuthenticationStatusChangedRequest.Parser, new[]{ "RequestUserName", "Id", "Status" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.AuthenticationStatusChangedResponse), global::TelviVia.Agent.Grpc.UI.AuthenticationStatusChangedResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.UiConfigurationChangedRequest), global::TelviVia.Agent.Grpc.UI.UiConfigurationChangedRequest.Parser, new[]{ "RequestUserName", "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.UiConfigurationChangedResponse), global::TelviVia.Agent.Grpc.UI.UiConfigurationChangedResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.IsUiGrpcServerActiveRequest), global::TelviVia.Agent.Grpc.UI.IsUiGrpcServerActiveRequest.Parser, new[]{ "Id", "RequestUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.IsUiGrpcServerActiveResponse), global::TelviVia.Agent.Grpc.UI.IsUiGrpcServerActiveResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.UiLoggerChangedRequest), global::TelviVia.Agent.Grpc.UI.UiLoggerChangedRequest.Parser, new[]{ "Id", "RequestUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.UiLoggerChangedResponse), global::TelviVia.Agent.Grpc.UI.UiLoggerChangedResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.VpnAuthenticationPerformedRequest), global::TelviVia.Agent.Grpc.UI.VpnAuthenticationPerformedRequest.Parser, new[]{ "Id", "RequestUserName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelviVia.Agent.Grpc.UI.VpnAuthenticationPerformedResponse), global::TelviVia.Agent.Grpc.UI.VpnAuthenticationPerformedResponse.Parser, new[]{ "ResponseCommon", "ResponseUserName" }, null, null, null, null)
          }));
    }
    #endregion
  }
  #endregion
}

#endregion Designer generated code
