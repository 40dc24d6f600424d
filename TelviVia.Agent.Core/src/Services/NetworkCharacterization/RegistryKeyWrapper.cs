/*
 * Passes registry reads through to a RegistryKey set after construction, so callers depend on an
 * interface rather than the key.
 */
using Microsoft.Win32;

namespace TelviVia.Agent.Core.Services.NetworkCharacterization
{
    public class RegistryKeyWrapper : IRegistryKeyWrapper
    {
        private RegistryKey _registryKey;
        /// <summary>
        /// Must be called before any other member, since the field stays null until then.
        /// </summary>
        public void SetRegistryKeyWrapper(RegistryKey registryKey)
        {
            _registryKey = registryKey;
        }
        public string[] GetSubKeyNames()
        {
            return _registryKey.GetSubKeyNames();
        }
        public RegistryKey OpenSubKey(string name)
        {
            // Returns null when the subkey does not exist, as RegistryKey.OpenSubKey does.
            return _registryKey.OpenSubKey(name);
        }
        public object GetValue(string name)
        {
            return _registryKey.GetValue(name);
        }
        public void Close()
        {
            _registryKey.Close();
        }

    }
}
