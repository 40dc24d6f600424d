/*
 * Declares filling nulls with defaults and two ways of comparing setup values.
 */
namespace TelviVia.Agent.Core.Services.LocalProxy
{
    public interface ILocalProxySetup
    {
        void SetNullsToDefaults();
        bool StringsEquals(ILocalProxySetup value);
        bool Equals(ILocalProxySetup value);
    }
}
