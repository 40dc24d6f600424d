/*
 * Holds the macOS password command name and its argument strings for getting, adding and deleting
 * a stored password.
 */
namespace TelviVia.Agent.Core.Models
{
    public interface ICredentialsManagementConfiguration
    {
        string OsxPasswordCommandName { get; set;}
        string OsxDeletePasswordCommandArgs { get; set;}
        string OsxGetPasswordCommandArgs { get; set;}
        string OsxAddPasswordCommandArgs { get; set; }
    }
}
