/*
 * A configuration that returns a section by its type.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
    public interface IBaseConfiguration
    {
        TEntity Get<TEntity>();
    }
}
