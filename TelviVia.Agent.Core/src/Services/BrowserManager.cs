/*
 * Chooses the shell command that opens a URL for the current platform and returns it paired with
 * the URL as its argument.
 */
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Core.Services
{
    public class BrowserManager : IBrowserManager
    {
        private readonly IPlatformManager _platformManager;

        public BrowserManager(IPlatformManager platformManager)
        {
            _platformManager = platformManager;
        }

        public (string,string) GetBrowserCommandAndParameters(string url, string? loggedOnUserName = null)
        {
            string command = null;

            if (_platformManager.IsLinux())
            {
                command = "xdg-open";
            }

            // Off Linux and macOS the command stays null. If both checks held, macOS would win
            // because it is checked last.
            if (_platformManager.IsMacOs())
            {
                command = "open";
            }
        
            return new (command,url);
        }
    }   
}
