/*
 * Lists checkable requirements; PowerShell is the only member and has value 0.
 */
namespace TelviVia.Agent.Core.Services.Requirements
{
    public enum RequirementEnum
    {
        PowerShell
    }
}
