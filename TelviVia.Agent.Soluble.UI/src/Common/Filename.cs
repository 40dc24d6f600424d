namespace TelviVia.Agent.Soluble.Common;

/// <summary>
/// What the executable's file name carries: the server, the tag and whether WireGuard is used.
/// </summary>
public interface IFilename
{
    string TelrevoTag { get; set; }
    string ServerIp { get; set; }
    bool UseWireGuard { get; set; }
    bool IsValid();
}

public class Filename : IFilename
{
    public string TelrevoTag { get; set; }
    public string ServerIp { get; set; }
    public bool UseWireGuard { get; set; }

    /// <summary>
    /// A name in the agent's format always carries a server.
    /// </summary>
    public bool IsValid() => !string.IsNullOrEmpty(ServerIp);
}
