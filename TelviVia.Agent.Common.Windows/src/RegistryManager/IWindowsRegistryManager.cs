/*
 * Contract for registering a URL protocol, switching proxy settings and reading or writing
 * registry values, by full key path or in a named user's hive.
 */
using System.Collections.Generic;

namespace TelviVia.Agent.Common.Windows.RegistryManager
{
    public interface IWindowsRegistryManager
    {
        public void SetWindowsRegistryToWorkWithUrlScheme();
        /// <summary>
        /// The implementation gives the last two parameters defaults, but calls through this
        /// interface must pass all four.
        /// </summary>
        public void SetRequiredRegistryToWorkWithManualProxy(string proxyIpAddress, int port, List<string> proxyServerExceptAddresses,
            bool notUseProxyServerForLocalAddresses);
        void CleanRequiredRegistryToWorkWithManualProxy();
        void SetRequiredRegistryToWorkWithAutomaticProxy(string scriptAddress);
        void CleanRequiredRegistryToWorkWithAutomaticProxy();
        void SetRegistryValues(WindowsRegistryManager.RegistryKeyNameValue[] registryKeyNameValues);

        public void SetRegistryValues(WindowsRegistryManager.RegistryKeyNameValue[] registryKeyNameValues, string userName);
        public object GetRegistryValue(string keyName, string valueName, string userName);

    }
}
