/*
 * Resolves services from the shared provider, so Build must run first; unregistered services
 * throw.
 */
using TelviVia.Agent.Core.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace TelviVia.Agent.Core.DependencyInjection;

public static class Di
{
    public static TService Get<TService>()
    {
        return DependencyInjector.ServiceProvider.GetRequiredService<TService>();
    }
}
