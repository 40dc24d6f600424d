/*
 * Script runner limits: a timeout in milliseconds and a retry cap for impersonation.
 */
namespace TelviVia.Agent.Core.Models
{
    public class ScriptExecutorConfiguration
    {
        public int TimeoutInMilliseconds { get; set; }
        public int ImpersonationMaxRetries { get; set; }
    }
}
