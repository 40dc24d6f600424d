/*
 * Declares impersonation of the logged-on user: Configure takes a config naming a control process,
 * ImpersonateLoggedOnUser returns an ImpersonationResult, and the impersonator is disposable.
 */
using System;

namespace TelviVia.Agent.Core.Impersonation
{
    public interface IIdentityImpersonator : IDisposable
    {
        void Configure(IIdentityImpersonatorConfig identityImpersonatorConfig);
        ImpersonationResult ImpersonateLoggedOnUser();
    }

    public interface IIdentityImpersonatorConfig
    {
        string ControlProcessName { get; set; }
    }
}
