/*
 * Holds command-line parameters in an array any holder can read or replace.
 */
namespace TelviVia.Agent.Core.Common
{
    public interface ICommandLineProvider
    {
        string[] Parameters { get; set; }
    }
}
