/*
 * Holds the command-line parameters as a settable string array behind the provider interface.
 */
namespace TelviVia.Agent.Core.Common
{
    public class CommandLineProvider : ICommandLineProvider
    {
        public string[] Parameters { get; set; }
    }
}
