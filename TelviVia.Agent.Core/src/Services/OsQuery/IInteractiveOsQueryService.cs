/*
 * Extends IOsQueryService with a user token setter and an executable path lookup.
 */
namespace TelviVia.Agent.Core.Services.OsQuery
{
    public interface IInteractiveOsQueryService : IOsQueryService
    {
        void SetUserToken(IntPtr userToken);
        string GetOsQueryExecutable();
    }
}
