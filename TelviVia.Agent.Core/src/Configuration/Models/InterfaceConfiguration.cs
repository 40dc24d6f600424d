/*
 * Root settings object for the UI side, grouping the gRPC, UI, script executor, credentials,
 * memory watchdog and KeycloakConfiguration sections. The configuration manager below loads the UI
 * settings file into this type and edits its UI and KeycloakConfiguration sections when a UI
 * configuration notification arrives.
 */
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Configuration.Models;

public class InterfaceConfiguration : BaseConfiguration
{
    public GrpcServerConfiguration GrpcServerConfiguration { get; set; }
    public GrpcClientConfiguration GrpcClientConfiguration { get; set; }
    public GrpcWatchDogConfiguration GrpcWatchDogConfiguration { get; set; }
    public UiConfiguration UiConfiguration { get; set; }
    public ScriptExecutorConfiguration ScriptExecutorConfiguration { get; set; }
    public CredentialsManagementConfiguration CredentialsManagementConfiguration { get; set; }
    public MemoryWatchDogConfiguration MemoryWatchDogConfiguration { get; set; }
    public KeycloakConfiguration KeycloakConfiguration { get; set; }
}
