/*
 * Lists port probe outcomes, with Undefined as value 0 and the default.
 */
namespace TelviVia.Agent.Core.Services.NetworkScanner
{
    public enum PortPackageStatus
    {
        Undefined,
        Open,
        Close,
        Timeout
    }
}
