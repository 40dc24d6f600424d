/*
 * Holds the agent's enumerations: network adapter kind, OS session transitions, the processor that
 * triggered a gather or ingestion, pause modes and transport protocol numbers.
 */
namespace TelviVia.Agent.Core.Models
{
    public enum NetworkTypeEnum
    {
        /// <summary>
        /// Unknown is 0, so an unset NetworkTypeEnum reads as Unknown.
        /// </summary>
        Unknown = 0,
        Physical = 1,
        Virtual = 2,
    }

    public enum OsSessionEnum
    {
        Login = 0,
        Logout = 1,
        Lock = 2,
        Unlock = 3,   
    }

    public enum AvailableProcessorEnum
    {
        /// <summary>
        /// Undefined is 0 and is therefore the value of an unassigned AvailableProcessorEnum.
        /// </summary>
        Undefined = 0,
        Pipe = 1,
        Service = 2,
        Full = 3,
        Product = 4,
        Firewall = 5,
        SecurityCenter = 6,
        Network = 7,
        SessionChanged = 8,
        StopAgentService = 9,
        UninstallAgentService = 10,
        Recover = 11,
        NetworkScan = 12,
        INTERACTIVE_ADD_TO_DATABASE = 13,
        PowerShellBackgroundAsSystem = 14,
        PowerShellBackgroundAsUser = 15,
        Macos = 16,
        Powershell = 17,
        GpoGeneration = 18,
        /// <summary>
        /// GetUserAndDomain sits at 100, apart from the processor triggers numbered 0 to 18.
        /// </summary>
        GetUserAndDomain = 100
    }

    public enum PauseModeEnum
    {
        /// <summary>
        /// None (0) is the default and differs from NotPause (1), so an unset mode can be told
        /// apart from an explicit choice not to pause.
        /// </summary>
        None = 0,
        NotPause = 1,
        ManualPause = 2,
        AutoPauseVpnDown = 3,
    }
}

namespace TelviVia.Agent.Core.Models
{
    /// <summary>
    /// IANA protocol numbers, as osquery's socket tables report them.
    /// </summary>
    public enum NetProtocol
    {
        Tcp = 6,
        Udp = 17
    }
}
