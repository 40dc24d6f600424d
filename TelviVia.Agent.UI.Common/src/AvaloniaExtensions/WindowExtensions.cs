using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace TelviVia.Agent.UI.Common.AvaloniaExtensions;

public static class WindowExtensions
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Activates the window and brings it to the front. On Windows, Activate alone can leave a
    /// window opened from a background thread behind the others, so the native handle is also
    /// made the foreground window.
    /// </summary>
    public static void ActivateWorkaround(this Window window)
    {
        window.Activate();

        if (OperatingSystem.IsWindows() && window.TryGetPlatformHandle() is { } handle)
        {
            SetForegroundWindow(handle.Handle);
        }
    }
}
