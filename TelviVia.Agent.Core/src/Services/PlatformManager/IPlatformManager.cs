/*
 * Declares platform checks (by name, Windows, macOS, Linux, or any OSPlatform) and two lookups of
 * executable paths.
 */
using System.Runtime.InteropServices;

namespace TelviVia.Agent.Core.Services.PlatformManager
{
    public interface IPlatformManager
    {
        string GetPlatformName();
        bool IsWindows();
        bool IsMacOs();
        bool IsLinux();
        string GetOsQueryInteractiveRelativeExecutablePath();
        string GetExecutableFilePath();
        bool IsOsPlatform(OSPlatform oSPlatform);
    }
}
