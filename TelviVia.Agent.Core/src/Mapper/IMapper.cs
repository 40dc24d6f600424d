/*
 * Converts between a source and a target entity type, with sync and async forward mapping and a
 * sync reverse mapping through To.
 */
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Mapper
{
    public interface IMapper<TSourceEntity, TTargetEntity>
    {
        TTargetEntity From(TSourceEntity entity);
        Task<TTargetEntity> FromAsync(TSourceEntity entity);
        TSourceEntity To(TTargetEntity entity);
    }
}
