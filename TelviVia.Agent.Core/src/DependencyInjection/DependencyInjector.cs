/*
 * Holds one process-wide service collection and provider. Init must run before any registrations,
 * and Build must run after them, because Build reads the collection that Init created.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace TelviVia.Agent.Core.DependencyInjection;

public static class DependencyInjector
{
    public static IServiceCollection ServiceCollection { get; set; }
    public static IServiceProvider ServiceProvider { get; set; }

    public static void Init()
    {
        ServiceCollection = new ServiceCollection();
    }

    public static void Build()
    {
        ServiceProvider = ServiceCollection.BuildServiceProvider();
    }
}
