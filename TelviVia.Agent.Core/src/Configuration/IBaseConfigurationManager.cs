/*
 * Contract for configuration: Configure prepares it, Get and GetAll return typed sections, and
 * ReloadConfiguration reads it again.
 */
using TelviVia.Agent.Core.Configuration.Models;

namespace TelviVia.Agent.Core.Configuration
{
    public interface IBaseConfigurationManager
    {
        void Configure(bool supportBackupConfigurationFile = true);
        TEntity Get<TEntity>();
        TEntity GetAll<TEntity>();
        void ReloadConfiguration();
    }
}
