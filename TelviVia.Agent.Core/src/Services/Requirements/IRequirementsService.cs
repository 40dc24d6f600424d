/*
 * Declares an asynchronous requirements check and a per-requirement status that may be null.
 */
namespace TelviVia.Agent.Core.Services.Requirements
{
    public interface IRequirementsService
    {
        Task CheckRequirements();
        bool? GetStatus(RequirementEnum requirement);
    }
}
