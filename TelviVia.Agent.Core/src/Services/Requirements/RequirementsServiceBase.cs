/*
 * Implements the requirements service without running any checks: checking completes at once, and
 * every requirement's status is unknown (null).
 */
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Services.Requirements;

public class RequirementsServiceBase : IRequirementsService
{
    public Task CheckRequirements()
    {
        return Task.CompletedTask;
    }

    public bool? GetStatus(RequirementEnum requirement)
    {
        return null;
    }
}
