/*
 * Builds the command and parameters that open a URL, optionally for a named logged-on user.
 */
namespace TelviVia.Agent.Core.Services
{
    public interface IBrowserManager
    {
        (string command, string parameters) GetBrowserCommandAndParameters(string url, string loggedOnUserName = null);
    }
}
