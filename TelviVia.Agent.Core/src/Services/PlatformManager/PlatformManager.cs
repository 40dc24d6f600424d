using System.Runtime.InteropServices;

namespace TelviVia.Agent.Core.Services.PlatformManager
{
    /// <summary>
    /// Answers from the runtime's view of the operating system.
    /// </summary>
    public class PlatformManager : IPlatformManager
    {
        /// <summary>
        /// LINUX, WINDOWS or OSX, as OSPlatform names them.
        /// </summary>
        public string GetPlatformName() =>
            (IsWindows() ? OSPlatform.Windows : IsMacOs() ? OSPlatform.OSX : OSPlatform.Linux).ToString();

        public bool IsWindows() => IsOsPlatform(OSPlatform.Windows);

        public bool IsMacOs() => IsOsPlatform(OSPlatform.OSX);

        public bool IsLinux() => IsOsPlatform(OSPlatform.Linux);

        public string GetOsQueryInteractiveRelativeExecutablePath() => IsWindows() ? "osqueryd.exe" : "osqueryd";

        public string GetExecutableFilePath() => Environment.ProcessPath;

        public bool IsOsPlatform(OSPlatform oSPlatform) => RuntimeInformation.IsOSPlatform(oSPlatform);
    }
}
