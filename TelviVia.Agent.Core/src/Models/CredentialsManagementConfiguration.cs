/*
 * Holds the settings for a macOS password command: the command name, plus argument strings for
 * deleting, reading and adding a password.
 */
namespace TelviVia.Agent.Core.Models
{
    public class CredentialsManagementConfiguration : ICredentialsManagementConfiguration
    {
        public string OsxPasswordCommandName { get; set; }
        public string OsxDeletePasswordCommandArgs { get; set; }
        public string OsxGetPasswordCommandArgs { get; set; }
        public string OsxAddPasswordCommandArgs { get; set; }
    }
}
